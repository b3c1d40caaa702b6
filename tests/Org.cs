/*
 * Builds an organization from an XML file and runs extensions against it through the plug-in host.
 * The host gets a proxy instead of the organization itself. The proxy forwards every call by
 * reflection and records each executed request in Requests, so tests can assert what was sent and
 * clear the list between runs. Run parses the host's JSON reply so tests can read its properties
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Xml.Linq;
using Crm;
using Microsoft.Xrm.Sdk;

namespace TelriNia.Xrm.PowerPack.Tests
{
    /// <summary>Runs extensions through the stand-in plug-in host, as CRM calls them.</summary>
    public class Org
    {
        public const string ChildCase = "6a3c0a8e-0000-0000-0000-000000000001";
        public const string RootCase = "6a3c0a8e-0000-0000-0000-000000000002";

        public readonly Organization Service;
        public readonly List<OrganizationRequest> Requests = new List<OrganizationRequest>();
        readonly PluginHost _host;

        public Org(XElement organization)
        {
            Service = new Organization(organization);
            // The proxy is typed as the interface, so it passes through object to reach Recorder;
            // its Org field must be set before the host makes any call.
            var recorder = DispatchProxy.Create<IOrganizationService, Recorder>();
            ((Recorder)(object)recorder).Org = this;
            _host = new PluginHost(recorder);
        }

        public static Org Sample()
        {
            return new Org(XElement.Load("sample-org.xml"));
        }

        public JsonElement Run(string extension, string parameters)
        {
            return JsonDocument.Parse(_host.Run(PluginHost.Find(extension), parameters)).RootElement;
        }

        public bool Exists(string entity, string id)
        {
            try
            {
                // An empty ColumnSet asks for no attributes. A missing record surfaces as an
                // OrganizationServiceFault and is read as false, while a malformed id still throws
                // FormatException from the Guid constructor.
                Service.Retrieve(entity, new Guid(id), new Microsoft.Xrm.Sdk.Query.ColumnSet());
                return true;
            }
            catch (System.ServiceModel.FaultException<OrganizationServiceFault>)
            {
                return false;
            }
        }

        /// <summary>Passes every call to the organization, keeping the requests it executes.</summary>
        public class Recorder : DispatchProxy
        {
            public Org Org;

            protected override object Invoke(MethodInfo method, object[] args)
            {
                // Only single-argument calls whose argument is an OrganizationRequest, such as
                // Execute, are recorded; Create and Retrieve pass through unrecorded.
                if (args.Length == 1 && args[0] is OrganizationRequest request)
                    Org.Requests.Add(request);
                try
                {
                    return method.Invoke(Org.Service, args);
                }
                catch (TargetInvocationException ex)
                {
                    // Rethrows the organization's own exception with its stack, so callers see the
                    // fault rather than TargetInvocationException; the throw after it never runs
                    // but lets the catch block end without a return.
                    ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                    throw;
                }
            }
        }
    }
}
