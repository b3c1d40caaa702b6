/*
 * Handles a hierarchy request for the web page. Execute checks registration against a settings
 * record; when the parameter string has the PowerHierarchy prefix, it splits the rest on '|' and
 * stores the tree that PowerHierarchyGenerator returns. Outcome flags and errorMsg live in private
 * fields that Execute writes, and the properties expose them for serialization. Because every
 * exception is caught, the caller always gets the serialized object back.
 */
using System;
using Microsoft.Xrm.Sdk;
using System.Runtime.Serialization;
using System.ServiceModel;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.Registration;

namespace TelriNia.Xrm.PowerPack.PowerHierarchy.Extensions
{
    //------------------------------------------------------------------------------------------------------------------
    // This is the main class for the extension, which serves as the entry point. It extends POExtension.
    // Its data members are serialized and returned to the web page.
    //------------------------------------------------------------------------------------------------------------------
    public class Hierarchy : POExtension
    {
        // Data returned to the web page.
        private bool success = false;
        /// <summary>
        /// The defaults describe a failed run with an empty message; only reaching the end of the
        /// try block in Execute sets success.
        /// </summary>
        private bool regError = false;
        private bool sizeError = false;
        private string errorMsg = "";

        public Hierarchy()
        {
        }

        [DataMember()]
        public bool Success
        {
            get { return success; }
            // The empty setter discards any assigned value, so only Execute changes what is
            // serialized here; the other status properties follow the same pattern.
            set { }
        }

        [DataMember()]
        public bool RegError
        {
            get { return regError; }
            set { }
        }

        [DataMember()]
        public bool SizeError
        {
            get { return sizeError; }
            set { }
        }

        [DataMember()]
        public string ErrorMsg
        {
            get { return errorMsg; }
            set { }
        }

        [DataMember()]
        public PowerHierarchy powerHierarchy { get; set; }

        [DataMember()]
        public string account { get; set; }

        [DataMember()]
        public string contact { get; set; }

        //--------------------------------------------------------------------------------------------------------------
        // This is the main entry point for the extension. It confirms registration, generates the hierarchy and
        // returns the result as a JSON string.
        //--------------------------------------------------------------------------------------------------------------
        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            try
            {
                // Describes the settings record given to the registration check: its entity, the
                // field holding the setting name, the field holding the value, and the name to
                // match.
                var configEntityInfo = new ConfigEntityInfo();

                configEntityInfo.EntityName = "poregsettings";
                configEntityInfo.NameField = "poregsettingname";
                configEntityInfo.ValueField = "poregsettingdefaultvalue";
                configEntityInfo.NameFieldValue = "licensekey";

                // Runs before the generator is built, so if the check throws, no hierarchy is
                // generated and the matching catch below sets errorMsg.
                LicenseKeyStatus.ConfirmRegistration(
                        configEntityInfo,
                        "PowerHierarchy",
                        pvdr
                        );

                PowerHierarchyGenerator pwr_hierarchy = new PowerHierarchyGenerator(svc);

                // The prefix test is case-sensitive. Parameters without the prefix skip generation
                // but still set success, leaving powerHierarchy unchanged. A null strParams throws
                // here and ends in the general catch.
                if (strParams.StartsWith("PowerHierarchy"))
                {
                    // Every catch below assigns errorMsg rather than appending to it, so this text
                    // remains only when the run succeeds.
                    errorMsg += "PowerHierarchy ";

                    // For example, "PowerHierarchyabc|account" gives ["abc", "account"]. Input
                    // without a '|' throws IndexOutOfRangeException below and ends in the general
                    // catch.
                    string[] strParamsArray = strParams.Substring("PowerHierarchy".Length).Split('|');

                    // Only the first two segments are used; for "PowerHierarchyabc|account|x" the
                    // trailing "x" is ignored.
                    powerHierarchy = pwr_hierarchy.GeneratePowerHierarchy(strParamsArray[0], strParamsArray[1]);
                }

                success = true;
                regError = true;
            }
            catch (NoCurrentRegistrationException nre)
            {
                errorMsg = nre.Message;
            }
            catch (FaultException<OrganizationServiceFault> fault)
            {
                errorMsg = fault.Message;

                // The fault detail is appended only when it is present and not blank, for example
                // "Access denied Detail Message: Missing privilege".
                if (fault.Detail != null && !String.IsNullOrWhiteSpace(fault.Detail.Message))
                {
                    errorMsg += " Detail Message: " + fault.Detail.Message;
                }
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
            }

            // Reached on every path, since each exception is caught above, so the caller receives
            // the serialized flags and message instead of an exception.
            return ToJSONString();
        }

        //--------------------------------------------------------------------------------------------------------------
        // Gets the license Status. This method is called to confirm registration for the current extension.
        //--------------------------------------------------------------------------------------------------------------
        private LicenseKeyStatus GetLicenseStatus(IServiceProvider iServProvider)
        {
            try
            {
                // Uses the same settings description as Execute; if these names change in only one
                // of the two places, the two checks will differ.
                var configEntityInfo = new ConfigEntityInfo();

                configEntityInfo.EntityName = "poregsettings";
                configEntityInfo.NameField = "poregsettingname";
                configEntityInfo.ValueField = "poregsettingdefaultvalue";
                configEntityInfo.NameFieldValue = "licensekey";

                LicenseKeyStatus.ConfirmRegistration(
                        configEntityInfo,
                        "PowerHierarchy",
                        iServProvider
                        );

                return new LicenseKeyStatus(
                        configEntityInfo,
                        "PowerHierarchy",
                        iServProvider
                        );
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        //--------------------------------------------------------------------------------------------------------------------------------
        // Error message details.
        //--------------------------------------------------------------------------------------------------------------------------------
        private string GetExMessage(Exception ex, string strMsg)
        {
            // Starts with the caller's text followed by fixed labels; one of the branches below
            // appends the exception's own message after the last label.
            string strExMsg = @"Error: " + strMsg + @" Exception Message: " + Environment.NewLine +
                              @" The Exception Data Message: " + Environment.NewLine;
            
            // This compares exact types rather than using "is", so a subclass of this fault type
            // or of TimeoutException goes to the general branch, which still reports Message and
            // InnerException.
            if (ex.GetType().Equals(typeof(FaultException<OrganizationServiceFault>)))
            {
                FaultException<OrganizationServiceFault> faultEx = (FaultException<OrganizationServiceFault>)ex;
                // For service faults, the detail's message is used instead of the exception's
                // Message, and the inner fault's message is added when one exists.
                strExMsg += @" Message: " + faultEx.Detail.Message;

                if (faultEx.Detail.InnerFault != null)
                    strExMsg += @" The Exception Inner Message: " + faultEx.Detail.InnerFault.Message;
            }
            else if (ex.GetType().Equals(typeof(System.TimeoutException)))
            {
                System.TimeoutException timeoutEx = (System.TimeoutException)ex;
                strExMsg += @" Message: " + timeoutEx.Message;

                if (timeoutEx.InnerException != null)
                    strExMsg += @" The Exception Inner Message: " + timeoutEx.InnerException.Message;
            }
            else
            {
                strExMsg += ex.Message;

                if (ex.InnerException != null)
                    strExMsg += @" The Exception Inner Message: " + ex.InnerException.Message;
            }
            return strExMsg;
        }
    }
}
