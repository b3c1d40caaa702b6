/*
 * Plain data holder pairing a contact's Guid identifier with a full name; each property reads and
 * writes its private backing field directly, with no validation.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.ComponentModel.Design;
using System.Security.Principal;

namespace AlneTix.Model

{
internal class ContactBE
    {
        public ContactBE()
        {
        }
        private System.Guid _contactid;
        private string _fullname;

        public System.Guid contactid
        {
            get { return this._contactid; }
            set { this._contactid = value; }
        }

        /// <summary>
        /// Null until assigned, because the constructor sets nothing.
        /// </summary>
        public string fullname
        {
            get { return this._fullname; }
            set { this._fullname = value; }
        }
    }
}
