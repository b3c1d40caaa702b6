namespace TelriNia.Xrm.PowerPack.Registration
{
    /// <summary>
    /// Names the setting record that holds a value: the ValueField of the EntityName record whose
    /// NameField equals NameFieldValue.
    /// </summary>
    public class ConfigEntityInfo
    {
        public string EntityName { get; set; }
        public string NameField { get; set; }
        public string ValueField { get; set; }
        public string NameFieldValue { get; set; }
    }
}
