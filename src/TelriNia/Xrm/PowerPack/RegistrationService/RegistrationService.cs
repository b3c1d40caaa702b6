namespace TelriNia.Xrm.PowerPack.RegistrationService
{
    // The types of the registration service contract in IRegister.cs. That server is the maker's
    // and is not part of this project; nothing here calls IRegister, so the types carry no members.
    public class RetrieveResults { }
    public enum ErrorCode { }
    public class OrgFeatureInfo { }
    public class VersionInfo { }
    public class SubmitResults { }
    public class RegFormValues { }
    public class Status { }
}
