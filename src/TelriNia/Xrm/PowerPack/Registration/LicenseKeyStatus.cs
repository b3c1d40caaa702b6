/*
 * Checks whether a licence key is stored for a product. The constructor queries the setting entity
 * described by a ConfigEntityInfo and keeps the value field of the first matching record.
 * ConfirmRegistration builds one and throws NoCurrentRegistrationException, with one message when
 * no key is stored and another when one is.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.PowerPack.Registration
{
    /// <summary>
    /// Reads the licence key stored in the organization for a product.
    /// </summary>
    public class LicenseKeyStatus
    {
        private string _key;

        public LicenseKeyStatus(ConfigEntityInfo configEntityInfo, string product, IServiceProvider pvdr)
        {
            var factory = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            // A null user id makes the factory return a service that runs as the system user
            // rather than the calling user.
            IOrganizationService svc = factory.CreateOrganizationService(null);

            QueryExpression qe = new QueryExpression(configEntityInfo.EntityName);
            qe.ColumnSet = new ColumnSet(configEntityInfo.ValueField);
            qe.Criteria.AddCondition(configEntityInfo.NameField, ConditionOperator.Equal, configEntityInfo.NameFieldValue);

            Entity setting = svc.RetrieveMultiple(qe).Entities.FirstOrDefault();
            // The key stays null when no record matches or the field holds no value. When several
            // records match, the first one returned is used.
            _key = setting == null ? null : setting.GetAttributeValue<string>(configEntityInfo.ValueField);
        }

        public static void ConfirmRegistration(ConfigEntityInfo configEntityInfo, string product, IServiceProvider pvdr)
        {
            if (string.IsNullOrEmpty(new LicenseKeyStatus(configEntityInfo, product, pvdr)._key))
                throw new NoCurrentRegistrationException("There is no current registration for " + product + ".");
            // A key is confirmed by the maker's registration service, which this project doesn't hold.
            throw new NoCurrentRegistrationException("The licence key for " + product + " can't be confirmed.");
        }
    }
}
