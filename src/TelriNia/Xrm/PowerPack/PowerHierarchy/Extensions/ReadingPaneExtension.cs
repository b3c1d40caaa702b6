/*
 * Handles a reading-pane request that arrives as a JSON string. The string is deserialized into a
 * ReadingPaneQuery, and its id and entity configuration are passed to ReadingPaneService. The
 * service's RetrieveRecordResponse is then serialized back to JSON. Failures during parsing or
 * retrieval are caught and written into the response's ErrorMessage, so they come back as JSON
 * instead of escaping as exceptions.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.Text;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.PowerPack.ReadingPane;
using TelriNia.Xrm.PowerPack.Registration;
using TelriNia.Xrm.Common;
 
namespace TelriNia.Xrm.PowerPack.PowerHierarchy.Extensions
{
    public class ReadingPaneExtension : POExtension
    {
        public ReadingPaneExtension()
        {

        }

        public override string Execute(string readingPaneQueryJsonString, IServiceProvider pvdr, IOrganizationService svc)
        {
            var response = new RetrieveRecordResponse();
            // Success starts false so that any path ending in a catch block reports failure; a
            // successful retrieval replaces this object with the service's response.
            response.Success = false;
            try
            {
                var query = ConvertJsonStringToReadingPaneQuery(readingPaneQueryJsonString);
                var service = new ReadingPaneService(svc);
                // A malformed EntityId makes the Guid constructor throw, and a null query makes
                // this line throw; both fall to the general catch below.
                response = service.RetrieveRecord(new Guid(query.EntityId), query.ConfigEntity);
            }
            catch(NoCurrentRegistrationException nex)
            {
                response.ErrorMessage = nex.Message;
            }
            catch(FaultException<OrganizationServiceFault> ex)
            {
                response.ErrorMessage = ex.Message;
                // Service faults can carry a second message in Detail, which is appended after ".
                // ", so "A" and "B" become "A. B".
                if (ex.Detail != null && !String.IsNullOrWhiteSpace(ex.Detail.Message))
                {
                    response.ErrorMessage = response.ErrorMessage + ". " + ex.Detail.Message;
                }
            }
            catch(Exception ex)
            {
                response.ErrorMessage = ex.Message;
            }
            return ConvertReadingPaneResponseToJsonString(response);
        }

        private ReadingPaneQuery ConvertJsonStringToReadingPaneQuery(string readingPaneQueryJsonString)
        {
            ReadingPaneQuery rpq = null;
            // The bytes are UTF-16 (Encoding.Unicode), which the JSON reader detects; a null input
            // string throws here and is reported through Execute's general catch.
            using (MemoryStream ms = new MemoryStream(Encoding.Unicode.GetBytes(readingPaneQueryJsonString)))
            {
                var serializer = new DataContractJsonSerializer(typeof(ReadingPaneQuery));
                rpq = serializer.ReadObject(ms) as ReadingPaneQuery;
            }
            return rpq;
        }

        private static string ConvertReadingPaneResponseToJsonString(object obj)
        {
            var ms = new MemoryStream();
            // The serializer is built from the runtime type, so the contract of whatever response
            // object was returned is written.
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(obj.GetType());
            serializer.WriteObject(ms, obj);
            // The stream is rewound because writing left the position at the end, and the reader
            // would otherwise read nothing.
            ms.Position = 0;
            var reader = new StreamReader(ms);
            return reader.ReadToEnd();
        }
    }

    /// <summary>
    /// This is the expected request shape: a JSON object with EntityId as a Guid string and a
    /// nested ConfigEntity object.
    /// </summary>
    [System.Runtime.Serialization.DataContract()]
    public class ReadingPaneQuery
    {
        [System.Runtime.Serialization.DataMember()]
        public string EntityId { get; set; }
        [System.Runtime.Serialization.DataMember()]
        public ConfigEntity ConfigEntity { get; set; }
    }
}
