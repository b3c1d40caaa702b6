using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using Microsoft.Xrm.Sdk;

namespace TelriNia.Xrm.Common
{
    /// <summary>
    /// Base of every extension. CRM calls it as a plug-in: the input parameter "Params" goes to
    /// Execute, and the JSON it returns goes back in the output parameter "Result".
    /// </summary>
    [DataContract]
    public abstract class POExtension : IPlugin
    {
        public abstract string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc);

        public void Execute(IServiceProvider serviceProvider)
        {
            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            var factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService svc = factory.CreateOrganizationService(context.UserId);
            context.OutputParameters["Result"] = Execute((string)context.InputParameters["Params"], serviceProvider, svc);
        }

        public string ToJSONString()
        {
            var ms = new MemoryStream();
            new DataContractJsonSerializer(GetType()).WriteObject(ms, this);
            return Encoding.UTF8.GetString(ms.ToArray());
        }
    }
}
