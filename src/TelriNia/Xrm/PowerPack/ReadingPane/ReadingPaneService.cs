/*
 * Reads one record through the Xrm organization service for a reading pane, along with its newest
 * notes when configured, and converts a per-entity XML configuration to and from a list of
 * ConfigEntity objects. RetrieveRecord builds a column set from a ConfigEntity and puts a
 * RetrieveRequest into one ExecuteMultipleRequest. AddRequestForNotes may add a notes query to the
 * same batch. GetValue and GetValueRegardingObjectType map the first response onto a Record, and
 * SetNotesInResponse reads the second. That second read depends on the notes request being added
 * after the record request, under the same IncludeNotes flag. ParseConfig and StringifyConfig are
 * static and share only an XML layout: one root element with one child per entity, named by its
 * logical name.
 */
using TelriNia.Xrm.PowerPack.ReadingPane;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace TelriNia.Xrm.PowerPack.ReadingPane
{
    /// <summary>
    /// Its only state is the organization service given to the constructor. Every record read goes
    /// through that service.
    /// </summary>
    public class ReadingPaneService
    {
        #region Fields
        IOrganizationService _service;
        /// <summary>
        /// Page size of the notes query. It is also reported to callers as NotesRetrieveCount.
        /// </summary>
        public const int NOTES_RETRIEVE_COUNT = 10;
        #endregion
        #region Constructor

        public ReadingPaneService(IOrganizationService service)
        {
            _service = service;
        }
        #endregion
        #region Methods

        /// <summary>
        /// Returns Success false with ErrorMessage set when the batch result cannot be read or the
        /// record retrieve faulted. A fault in the notes query still gives Success true and is
        /// reported in NotesMessage. entityConfig must not be null.
        /// </summary>
        public RetrieveRecordResponse RetrieveRecord(Guid entityId, ConfigEntity entityConfig)
        {
            // The record is created before any call, so the early error returns still carry the
            // requested id.
            var record = new Record
            {
                ObjectId = entityId,

            };

            var response = new RetrieveRecordResponse
            {
                NotesRetrieveCount = NOTES_RETRIEVE_COUNT,
                Success = false,
                Record = record
            };

            // ContinueOnError false stops the batch at the first fault, so a failed record
            // retrieve also skips the notes query. ReturnResponses true is required because both
            // results are read back from Responses by position.
            var request = new ExecuteMultipleRequest();
            {
                request.Settings = new ExecuteMultipleSettings
                {
                    ContinueOnError = false,
                    ReturnResponses = true
                };
                request.Requests = new OrganizationRequestCollection();
            }

            // Only configured columns are requested. With no configured names the retrieve returns
            // no data attributes.
            var columnSet = new ColumnSet();

            if (!string.IsNullOrWhiteSpace(entityConfig.SubjectAttribute))
                columnSet.Columns.Add(entityConfig.SubjectAttribute);

            if (!string.IsNullOrWhiteSpace(entityConfig.RegardingAttribute))
                columnSet.Columns.Add(entityConfig.RegardingAttribute);

            if (!string.IsNullOrWhiteSpace(entityConfig.BodyAttribute))
                columnSet.Columns.Add(entityConfig.BodyAttribute);

            if (entityConfig.Attributes != null)
            {
                foreach (var attribute in entityConfig.Attributes)
                {

                    if (!string.IsNullOrWhiteSpace(attribute.Name))
                        columnSet.Columns.Add(attribute.Name);
                }
            }

            RetrieveRequest retrieveRequest = new RetrieveRequest
            {
                ColumnSet = columnSet,
                Target = new EntityReference
                {
                    Id = entityId,
                    LogicalName = entityConfig.EntityName
                }
            };
            // The record request must be the first in the batch: index 0 is read as the record and
            // index 1 as the notes.
            request.Requests.Add(retrieveRequest);

            // query the most recent notes
            AddRequestForNotes(entityId, entityConfig, request);

            // The as cast yields null for an unexpected response type, which the next check turns
            // into an error response.
            var executeMultipleResponse = _service.Execute(request) as ExecuteMultipleResponse;
            if (executeMultipleResponse == null || executeMultipleResponse.Responses == null || executeMultipleResponse.Responses.Count == 0 || executeMultipleResponse.Responses[0] == null)
            {
                response.ErrorMessage = "Unable to process response from CRM.Please check if your instance has been deployed with Solution: RalroTec.";
                return response;
            }

            var responseItem = executeMultipleResponse.Responses[0];
            // The fault message is passed through. Success stays false and no notes are read.
            if (responseItem.Fault != null)
            {
                response.ErrorMessage = responseItem.Fault.Message;
                return response;
            }

            var retrieveResponse = (RetrieveResponse)responseItem.Response;
            var entity = retrieveResponse.Entity;
            // Each field is filled only when the attribute is present in the returned entity. A
            // configured attribute that is absent leaves the field null.
            if (!string.IsNullOrWhiteSpace(entityConfig.SubjectAttribute) && entity.Contains(entityConfig.SubjectAttribute))
            {
                record.Subject = GetValue(entity[entityConfig.SubjectAttribute], entityConfig.SubjectAttribute, entity);
            }

            if (!string.IsNullOrWhiteSpace(entityConfig.RegardingAttribute) && entity.Contains(entityConfig.RegardingAttribute))
            {
                // The regarding value gets its own mapping so that a lookup keeps its id and
                // logical name, not just its display text.
                record.Regarding = GetValueRegardingObjectType(entity[entityConfig.RegardingAttribute], entityConfig.RegardingAttribute, entity);
            }

            if (!string.IsNullOrWhiteSpace(entityConfig.BodyAttribute) && entity.Contains(entityConfig.BodyAttribute))
            {
                record.Body = GetValue(entity[entityConfig.BodyAttribute], entityConfig.BodyAttribute, entity);
            }

            // LINQ OrderBy is a stable sort, so attributes with equal DisplayOrder keep their
            // configured order. A null attribute list is treated as empty.
            foreach (var attribute in (entityConfig.Attributes ?? new List<ConfigAttribute>()).OrderBy(c => c.DisplayOrder))
            {
                if (!string.IsNullOrWhiteSpace(attribute.Name) && entity.Contains(attribute.Name))
                {
                    record.Labels.Add(new LabelItem { Name = attribute.Label, Value = GetValue(entity[attribute.Name], attribute.Name, entity) });
                }
            }

            // Success is set before the notes are read, so a notes fault does not undo it.
            response.Success = true;
            SetNotesInResponse(entityConfig, executeMultipleResponse, response);
            return response;
        }

        /// <summary>
        /// Index 1 is valid only because AddRequestForNotes added the notes request second under
        /// this same IncludeNotes flag. The flag must not change between the two calls.
        /// </summary>
        private void SetNotesInResponse(ConfigEntity entityConfig, ExecuteMultipleResponse response, RetrieveRecordResponse recordResponse)
        {
            if (entityConfig.IncludeNotes)
            {
                var responseItem = response.Responses[1];
                if (responseItem.Fault != null)
                {
                    recordResponse.NotesMessage = responseItem.Fault.Message;
                }
                else
                {
                    var r = (RetrieveMultipleResponse)responseItem.Response;
                    var entityCollection = r.EntityCollection;
                    // An empty note page leaves Notes empty and the total-count fields at their
                    // defaults.
                    if (entityCollection != null && entityCollection.Entities.Count > 0)
                    {
                        foreach (var entity in entityCollection.Entities)
                        {
                            // Dates and file size come from FormattedValues, so they are the
                            // server's display text. FirstOrDefault on a missing key gives a
                            // default pair, so Value becomes null rather than throwing. A missing
                            // isdocument reads as false.
                            var note = new NoteItem
                            {
                                CreatedBy = entity.GetAttributeValue<EntityReference>("createdby").Name,
                                CreatedOn = entity.FormattedValues.Where(c => c.Key == "createdon").FirstOrDefault().Value,
                                ModifiedBy = entity.GetAttributeValue<EntityReference>("modifiedby").Name,
                                ModifiedOn = entity.FormattedValues.Where(c => c.Key == "modifiedon").FirstOrDefault().Value,
                                FileName = entity.GetAttributeValue<string>("filename"),
                                FileSizeText = entity.FormattedValues.Where(c => c.Key == "filesize").FirstOrDefault().Value,
                                Id = entity.Id,
                                IsAttachment = entity.GetAttributeValue<bool>("isdocument"),
                                Note = entity.GetAttributeValue<string>("notetext"),
                                Title = entity.GetAttributeValue<string>("subject")
                            };
                            recordResponse.Record.Notes.Add(note);
                        }
                        // The total is available because ReturnTotalRecordCount was requested.
                        // With 25 notes, 10 are listed and the total is 25, unless LimitExceeded
                        // reports that the count was capped.
                        recordResponse.NotesTotalRecordCount = entityCollection.TotalRecordCount;
                        recordResponse.NotesTotalRecordCountLimitExceeded = entityCollection.TotalRecordCountLimitExceeded;
                    }
                }
            }
        }

        /// <summary>
        /// Appends a notes query to the batch only when IncludeNotes is set. With notes off, the
        /// batch holds just the record request.
        /// </summary>
        private void AddRequestForNotes(Guid id, ConfigEntity entityConfig, ExecuteMultipleRequest collectionRequest)
        {
            if (entityConfig.IncludeNotes)
            {
                var noteQuery = new QueryByAttribute
                {
                    EntityName = "annotation",
                    ColumnSet = new ColumnSet
                    {
                        AllColumns = false,
                        Columns = {"subject", "notetext", "isdocument", "filename", "filesize", "createdon", "createdby", "modifiedon"
                        , "modifiedby"}
                    }
                };
                // Notes are matched to the record by id alone through objectid. The entity's
                // logical name plays no part.
                noteQuery.Attributes.Add("objectid");
                noteQuery.Values.Add(id);
                // Descending createdon order plus page 1 of size 10 means the page holds the ten
                // newest notes.
                noteQuery.Orders.Add(new OrderExpression { AttributeName = "createdon", OrderType = OrderType.Descending });
                noteQuery.PageInfo.Count = NOTES_RETRIEVE_COUNT;
                noteQuery.PageInfo.PageNumber = 1;
                noteQuery.PageInfo.ReturnTotalRecordCount = true;

                var req = new RetrieveMultipleRequest
                {
                    Query = noteQuery
                };
                collectionRequest.Requests.Add(req);
            }
        }

        /// <summary>
        /// Only a value whose exact runtime type is EntityReference is read as a lookup, giving its
        /// id, logical name and name. Any other value keeps Guid.Empty and a null TypeName, and its
        /// Name comes from GetValue.
        /// </summary>
        private Regarding GetValueRegardingObjectType(object value, string attributeName, Entity entity)
        {
            Guid id = Guid.Empty;
            string name = null;
            int type = 0;
            string typeName = null;
            if (value != null && value.GetType() == typeof(EntityReference))//is a regardingobjecttype value
            {
                var reg = ((EntityReference)value);
                id = reg.Id;
                typeName = reg.LogicalName;
                name = reg.Name;
            }
            else
            {
                name = GetValue(value, attributeName, entity);
            }
            return new Regarding { ID = id, Name = name, Type = type, TypeName = typeName };
        }

        /// <summary>
        /// The order of preference is the server-formatted value, then the text of a primitive,
        /// then a lookup's name, a Money amount or an option's integer, then ToString. A null value
        /// returns null even if formatted text exists. For example, OptionSetValue 3 with formatted
        /// text "Active" gives "Active", and without that text it gives "3".
        /// </summary>
        private string GetValue(object value, string attributeName, Entity entity)
        {
            string returnValue = null;
            if (value != null)
            {
                if (entity.FormattedValues.ContainsKey(attributeName))
                    returnValue = entity.FormattedValues[attributeName];

                if (returnValue == null)
                {
                    // Convert.GetTypeCode returns Object for values that are not IConvertible,
                    // such as Guid. Those values fall through to the type checks and end in
                    // ToString. Numbers and dates are converted with the current culture.
                    var typeCode = Convert.GetTypeCode(value);
                    if (typeCode != TypeCode.Object)
                        returnValue = Convert.ToString(value);
                    else
                    {
                        var type = value.GetType();
                        if (type == typeof(EntityReference))
                            returnValue = ((EntityReference)value).Name;
                        else if (type == typeof(Money))
                            returnValue = Convert.ToString(((Money)value).Value);
                        else if (type == typeof(OptionSetValue))
                            returnValue = Convert.ToString(((OptionSetValue)value).Value);
                        else
                            returnValue = value.ToString();
                    }
                }
            }
            return returnValue;
        }

        /// <summary>
        /// A null or empty string gives an empty list, and malformed XML throws from
        /// XDocument.Parse. Each child of the root becomes one entity, named by the child's local
        /// name.
        /// </summary>
        public static List<ConfigEntity> ParseConfig(string configXml)
        {
            var list = new List<ConfigEntity>();
            if (!string.IsNullOrEmpty(configXml))
            {
                var xDoc = XDocument.Parse(configXml);
                foreach (var entityElement in xDoc.Root.Elements())
                {
                    var entityName = entityElement.Name.LocalName;
                    var entity = new ConfigEntity { EntityName = entityName, Attributes = new List<ConfigAttribute>() };

                    var sA = entityElement.Element("SubjectAttribute");
                    // Empty elements are ignored, so the property stays null. This is how the
                    // empty strings written by StringifyConfig read back as null.
                    if (sA != null && !string.IsNullOrEmpty(sA.Value))
                    {
                        entity.SubjectAttribute = sA.Value;
                    }
                    var rA = entityElement.Element("RegardingAttribute");
                    if (rA != null && !string.IsNullOrEmpty(rA.Value))
                    {
                        entity.RegardingAttribute = rA.Value;
                    }
                    var bA = entityElement.Element("BodyAttribute");
                    if (bA != null && !string.IsNullOrEmpty(bA.Value))
                    {
                        entity.BodyAttribute = bA.Value;
                    }
                    var iN = entityElement.Element("IncludeNotes");
                    if (iN != null && !string.IsNullOrEmpty(iN.Value))
                    {
                        // The comparison ignores case, so "True" and "true" both enable notes. Any
                        // other text gives false. A missing element leaves the ConfigEntity
                        // default in place.
                        entity.IncludeNotes = iN.Value.ToLower() == "true";
                    }
                    var aE = entityElement.Element("Attributes");
                    if (aE != null)
                    {
                        // Descendants also finds Attribute elements nested deeper than direct
                        // children. Each one must carry a Label attribute, because Value on a
                        // missing attribute throws NullReferenceException.
                        foreach (var attribute in aE.Descendants("Attribute"))
                        {
                            entity.Attributes.Add(new ConfigAttribute { Name = attribute.Value, Label = attribute.Attribute("Label").Value });
                        }
                    }
                    list.Add(entity);
                }
            }
            return list;
        }

        /// <summary>
        /// Writes the layout that ParseConfig reads. Null fields are written as empty elements, and
        /// IncludeNotes is written as "true" or "false". Each EntityName becomes an element name,
        /// so it must be a valid XML name or XmlWriter throws.
        /// </summary>
        public static string StringifyConfig(List<ConfigEntity> configList)
        {
            StringBuilder sb = new StringBuilder();

            XmlWriterSettings settings = new XmlWriterSettings();
            // Fragment conformance with no declaration yields a bare element string that can be
            // stored and later parsed by XDocument.Parse.
            settings.ConformanceLevel = ConformanceLevel.Fragment;

            settings.OmitXmlDeclaration = true;

            using (XmlWriter writer = XmlWriter.Create(sb, settings))
            {
                writer.WriteStartElement("Entities");
                foreach (var configEntity in configList)
                {
                    var subject = configEntity.SubjectAttribute ?? "";
                    var regarding = configEntity.RegardingAttribute ?? "";
                    var body = configEntity.BodyAttribute ?? "";
                    var includeNotes = configEntity.IncludeNotes;
                    writer.WriteStartElement(configEntity.EntityName);
                    {
                        writer.WriteStartElement("SubjectAttribute");
                        writer.WriteString(subject);
                        writer.WriteEndElement();

                        writer.WriteStartElement("RegardingAttribute");
                        writer.WriteString(regarding);
                        writer.WriteEndElement();

                        writer.WriteStartElement("BodyAttribute");
                        writer.WriteString(body);
                        writer.WriteEndElement();

                        writer.WriteStartElement("IncludeNotes");
                        writer.WriteValue(includeNotes);
                        writer.WriteEndElement();

                        if (configEntity.Attributes != null)
                        {
                            // The Attributes element is omitted when the list is null or empty.
                            // ParseConfig then gives an empty list, so a null list reads back as
                            // empty.
                            if (configEntity.Attributes.Count > 0)
                            {
                                writer.WriteStartElement("Attributes");
                                {

                                    foreach (var attribute in configEntity.Attributes)
                                    {
                                        writer.WriteStartElement("Attribute");
                                        {
                                            // The label is written as an attribute and the logical
                                            // name as text content, matching how ParseConfig reads
                                            // each Attribute element.
                                            writer.WriteAttributeString("Label", attribute.Label);
                                            writer.WriteString(attribute.Name);
                                        }
                                        writer.WriteEndElement();
                                    }
                                }
                                writer.WriteEndElement();
                            }
                        }

                    }
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
                // Flush pushes any buffered output into the StringBuilder before its text is read.
                writer.Flush();
            }
            return sb.ToString();
        }
        #endregion
    }
}
