// Stands in for the Dynamics CRM server: an organization service that keeps the records and the
// metadata of one organization in memory, loaded from an XML file (see sample-org.xml).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Metadata.Query;
using Microsoft.Xrm.Sdk.Query;

namespace Crm
{
    public partial class Organization : IOrganizationService
    {
        static readonly CultureInfo EnUs = CultureInfo.GetCultureInfo("en-US");
        readonly Dictionary<string, List<Entity>> _records = new Dictionary<string, List<Entity>>();
        readonly List<XElement> _metadata;

        public Organization(XElement organization)
        {
            foreach (var record in organization.Elements("record"))
            {
                var entity = new Entity((string)record.Attribute("entity"), (Guid)record.Attribute("id"));
                foreach (var attribute in record.Elements())
                    entity[attribute.Name.LocalName] = ReadValue(attribute);
                Create(entity);
            }
            _metadata = organization.Elements("metadata").ToList();
        }

        static object ReadValue(XElement e)
        {
            string v = e.Value.Trim();
            switch ((string)e.Attribute("type"))
            {
                case "lookup": return new EntityReference((string)e.Attribute("entity"), new Guid(v)) { Name = (string)e.Attribute("name") };
                case "int": return int.Parse(v, CultureInfo.InvariantCulture);
                case "bool": return bool.Parse(v);
                case "datetime": return DateTime.Parse(v, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                case "money": return new Money(decimal.Parse(v, CultureInfo.InvariantCulture));
                case "option": return new OptionSetValue(int.Parse(v, CultureInfo.InvariantCulture));
                default: return e.Value;
            }
        }

        List<Entity> Records(string entityName)
        {
            if (!_records.TryGetValue(entityName, out var list))
                _records[entityName] = list = new List<Entity>();
            return list;
        }

        Entity Find(string entityName, Guid id)
        {
            var record = Records(entityName).FirstOrDefault(r => r.Id == id);
            if (record != null)
                return record;
            throw Fault(entityName + " With Id = " + id + " Does Not Exist", unchecked((int)0x80040217));
        }

        static FaultException<OrganizationServiceFault> Fault(string message, int errorCode = 0)
        {
            return new FaultException<OrganizationServiceFault>(
                new OrganizationServiceFault { ErrorCode = errorCode, Message = message }, new FaultReason(message));
        }

        public Guid Create(Entity entity)
        {
            // A record whose id is already in the list is added again as a second record here,
            // while CRM refuses to create a record whose id already exists.
            var record = new Entity(entity.LogicalName, entity.Id == Guid.Empty ? Guid.NewGuid() : entity.Id);
            record.Attributes.AddRange(entity.Attributes);
            record[record.LogicalName + "id"] = record.Id;
            var now = DateTime.UtcNow;
            if (!record.Contains("createdon"))
                record["createdon"] = now;
            if (!record.Contains("modifiedon"))
                record["modifiedon"] = now;
            Records(record.LogicalName).Add(record);
            return record.Id;
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            if (columnSet.Columns.Contains(""))
                throw Fault(entityName + " has no attribute with an empty name");
            return Project(Find(entityName, id), columnSet);
        }

        public void Delete(string entityName, Guid id)
        {
            Records(entityName).Remove(Find(entityName, id));
        }

        /// <summary>The asked columns of a record and its id, with the values formatted for an en-US user.</summary>
        static Entity Project(Entity record, ColumnSet columnSet)
        {
            var result = new Entity(record.LogicalName, record.Id);
            result[record.LogicalName + "id"] = record.Id;
            foreach (var attribute in record.Attributes)
                if (columnSet.AllColumns || columnSet.Columns.Contains(attribute.Key))
                    Add(result, attribute.Key, attribute.Value);
            return result;
        }

        static void Add(Entity result, string name, object value)
        {
            result[name] = value;
            object plain = value is AliasedValue aliased ? aliased.Value : value;
            // Only dates, money and whole numbers get formatted values here, always in en-US
            // formats, while CRM also formats option sets, booleans and lookups and follows the
            // user's own settings.
            if (plain is DateTime date)
                result.FormattedValues[name] = date.ToString("M/d/yyyy h:mm tt", EnUs);
            else if (plain is Money money)
                result.FormattedValues[name] = money.Value.ToString("C", EnUs);
            else if (plain is int number)
                result.FormattedValues[name] = number.ToString("N0", EnUs);
        }

        /// <summary>
        /// Only these four request types are handled, and any other request throws
        /// NotSupportedException here, while CRM runs every message it supports, such as
        /// CreateRequest or UpdateRequest.
        /// </summary>
        public OrganizationResponse Execute(OrganizationRequest request)
        {
            OrganizationResponse response;
            if (request is ExecuteMultipleRequest multiple)
                return ExecuteMultiple(multiple);
            else if (request is RetrieveRequest retrieve)
                (response = new RetrieveResponse()).Results["Entity"] = Retrieve(retrieve.Target.LogicalName, retrieve.Target.Id, retrieve.ColumnSet);
            else if (request is RetrieveMultipleRequest query)
                (response = new RetrieveMultipleResponse()).Results["EntityCollection"] = RetrieveMultiple(query.Query);
            else if (request is RetrieveMetadataChangesRequest metadata)
                (response = new RetrieveMetadataChangesResponse()).Results["EntityMetadata"] = RetrieveMetadata(metadata.Query);
            else
                throw new NotSupportedException(request.RequestName);
            return response;
        }

        ExecuteMultipleResponse ExecuteMultiple(ExecuteMultipleRequest request)
        {
            var items = new ExecuteMultipleResponseItemCollection();
            bool faulted = false;
            for (int i = 0; i < request.Requests.Count; i++)
            {
                try
                {
                    var response = Execute(request.Requests[i]);
                    if (request.Settings.ReturnResponses)
                        items.Add(new ExecuteMultipleResponseItem { RequestIndex = i, Response = response });
                }
                catch (FaultException<OrganizationServiceFault> fault)
                {
                    faulted = true;
                    items.Add(new ExecuteMultipleResponseItem { RequestIndex = i, Fault = fault.Detail });
                    if (!request.Settings.ContinueOnError)
                        break;
                }
            }
            var result = new ExecuteMultipleResponse();
            result.Results["Responses"] = items;
            result.Results["IsFaulted"] = faulted;
            return result;
        }

        EntityMetadataCollection RetrieveMetadata(EntityQueryExpression query)
        {
            var result = new EntityMetadataCollection();
            foreach (var element in _metadata)
            {
                var entity = new EntityMetadata { LogicalName = (string)element.Attribute("entity"), DisplayName = ReadLabel(element) };
                SetProperty(entity, "IsValidForAdvancedFind", (bool?)element.Attribute("advancedfind") ?? false);
                if (query.AttributeQuery != null)
                    SetProperty(entity, "Attributes", element.Elements("attribute").Select(a => Select(new AttributeMetadata
                    {
                        LogicalName = (string)a.Attribute("name"),
                        DisplayName = ReadLabel(a),
                        IsValidForAdvancedFind = new BooleanManagedProperty((bool?)a.Attribute("advancedfind") ?? false)
                    }, query.AttributeQuery.Properties)).ToArray());
                if (query.Criteria == null || Matches(entity, query.Criteria))
                    result.Add(Select(entity, query.Properties));
            }
            return result;
        }

        /// <summary>Keeps only the asked properties; a name that the metadata type lacks is refused.</summary>
        static T Select<T>(T metadata, MetadataPropertiesExpression properties)
        {
            if (properties == null || properties.AllProperties)
                return metadata;
            string unknown = properties.PropertyNames.FirstOrDefault(name => typeof(T).GetProperty(name) == null);
            if (unknown != null)
                throw Fault("'" + unknown + "' is not a property of " + typeof(T).Name);
            foreach (string name in new[] { "LogicalName", "DisplayName", "IsValidForAdvancedFind", "Attributes" })
                if (!properties.PropertyNames.Contains(name))
                    typeof(T).GetProperty(name)?.SetValue(metadata, null);
            return metadata;
        }

        /// <summary>Metadata properties the server sets itself have no public setter.</summary>
        static void SetProperty(object target, string name, object value)
        {
            target.GetType().GetProperty(name).SetValue(target, value);
        }

        static Label ReadLabel(XElement element)
        {
            string text = (string)element.Attribute("label");
            if (text == null)
                return new Label();
            var label = new Label(text, 1033);
            label.UserLocalizedLabel = label.LocalizedLabels[0];
            return label;
        }

        static bool Matches(EntityMetadata entity, MetadataFilterExpression filter)
        {
            var results = filter.Conditions.Select(c =>
            {
                // Only the Equals operator is evaluated here, while CRM metadata queries also
                // accept NotEquals, In, NotIn, GreaterThan and LessThan.
                if (c.ConditionOperator != MetadataConditionOperator.Equals)
                    throw new NotSupportedException(c.ConditionOperator.ToString());
                object value = entity.GetType().GetProperty(c.PropertyName).GetValue(entity);
                return Same(value is BooleanManagedProperty managed ? managed.Value : value, c.Value);
            }).Concat(filter.Filters.Select(f => Matches(entity, f)));
            return Combine(filter.FilterOperator, results);
        }

        public void Update(Entity entity)
        {
            // Update always throws in this stub, while CRM writes the given attributes to the
            // record.
            throw new NotSupportedException();
        }

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            // Throws here, while CRM links the records through the named relationship.
            throw new NotSupportedException();
        }

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            // Throws here, while CRM removes such links.
            throw new NotSupportedException();
        }
    }
}
