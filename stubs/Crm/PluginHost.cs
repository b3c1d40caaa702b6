// Stands in for the Dynamics CRM plug-in host: creates an extension class and runs it as CRM runs
// a plug-in step, with "Params" as input parameter and "Result" as output parameter.
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.Common;

namespace Crm
{
    public class PluginHost : IServiceProvider, IOrganizationServiceFactory
    {
        readonly IOrganizationService _organization;
        RemoteExecutionContext _context;

        public PluginHost(IOrganizationService organization)
        {
            _organization = organization;
        }

        /// <summary>The extension class of that name, or null.</summary>
        public static Type Find(string className)
        {
            return typeof(POExtension).Assembly.GetTypes().FirstOrDefault(t =>
                t.Name == className && !t.IsAbstract && typeof(POExtension).IsAssignableFrom(t));
        }

        public string Run(Type extension, string parameters)
        {
            var plugin = (IPlugin)Activator.CreateInstance(extension);
            _context = new RemoteExecutionContext { UserId = Guid.NewGuid(), MessageName = "Execute" };
            _context.InputParameters["Params"] = parameters;
            plugin.Execute(this);
            return (string)_context.OutputParameters["Result"];
        }

        public object GetService(Type serviceType)
        {
            if (serviceType == typeof(IPluginExecutionContext))
                return _context;
            return serviceType == typeof(IOrganizationServiceFactory) ? this : null;
        }

        public IOrganizationService CreateOrganizationService(Guid? userId)
        {
            return _organization;
        }
    }
}
