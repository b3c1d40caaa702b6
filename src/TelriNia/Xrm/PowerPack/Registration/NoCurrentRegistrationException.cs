/*
 * Thrown by LicenseKeyStatus.ConfirmRegistration when a product's licence key is missing or
 * unconfirmed.
 */
using System;

namespace TelriNia.Xrm.PowerPack.Registration
{
    public class NoCurrentRegistrationException : Exception
    {
        public NoCurrentRegistrationException(string message) : base(message)
        {
        }
    }
}
