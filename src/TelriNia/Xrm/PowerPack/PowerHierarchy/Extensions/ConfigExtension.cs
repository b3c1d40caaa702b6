/*
 * Handles one configuration request for a hierarchy/reading-pane feature. A prefixed command
 * string picks which handler reads or writes po_setting records or queries entity metadata through
 * the organization service. Each handler fills private fields and sets _success. Execute then
 * serializes the whole object, so one response carries the result, the success flag and any error
 * text. Stored settings are the name/value rows ReadingPaneConfig, DisplayServiceOnTop and
 * ServiceFirst. Several handlers delete and then recreate rows so that one current row remains for
 * each name.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Metadata.Query;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.ReadingPane;
using TelriNia.Xrm.PowerPack.Registration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Text;

namespace TelriNia.Xrm.PowerPack.PowerHierarchy.Extensions
{
    /// <summary>
    /// Exposed as a data contract, so the DataMember properties below make up the response that
    /// Execute returns.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public class ConfigExtension : POExtension
    {
        /// <summary>
        /// Filled only by GetReadingPaneConfig, from the stored ReadingPaneConfig XML. It stays
        /// null for commands that do not read the reading pane.
        /// </summary>
        List<ConfigEntity> _readingPaneEntityList;
        /// <summary>
        /// Trimmed entity metadata from GetEntities. Each item holds just a logical name and, when
        /// localized, a display name.
        /// </summary>
        List<EntityMetadata> _entities;
        /// <summary>
        /// Trimmed attribute metadata for one entity, set only when GetAttributes finds that
        /// entity.
        /// </summary>
        List<AttributeMetadata> _attributes;
        /// <summary>
        /// Stays false unless a handler reaches its end. A caught exception or a rejected toggle
        /// value leaves it false.
        /// </summary>
        bool _success = false;
        /// <summary>
        /// Holds the last failure text. Execute's catch blocks and the toggle check overwrite it,
        /// and GetAttributes sets it when no entity matches.
        /// </summary>
        string _errorMessage = "";
        /// <summary>
        /// Defaults to true, so the toolbar counts as shown until a stored "NO" is read.
        /// </summary>
        bool _showToolbar = true;

        public ConfigExtension()
        { 
        }

        [DataMember]
        public bool Success
        {
            // Read-only in practice: every setter here ignores its value, so state changes only
            // through the private fields.
            get { return _success; }
            set { }
        }

        [DataMember]
        public string ErrorMessage
        {
            get { return _errorMessage; }
            set { }
        }

        [DataMember]
        public List<ConfigEntity> ReadingPaneEntityList
        {
            get { return _readingPaneEntityList; }
            set { }
        }

        [DataMember]
        public List<EntityMetadata> Entities
        {
            get { return _entities; }
            set { }
        }

        [DataMember]
        public List<AttributeMetadata> Attributes
        {
            get { return _attributes; }
            set { }
        }

        [DataMember]
        public bool ShowToolbar
        {
            get { return _showToolbar; }
            set { }
        }


        /// <summary>
        /// Picks a handler by the prefix of strParams; the text after some prefixes is that
        /// handler's argument. Every exception is caught and turned into _errorMessage, and the
        /// result always returns through ToJSONString. A caller should check Success and
        /// ErrorMessage rather than wait for a throw. A null strParams fails at the first
        /// StartsWith, and that failure is also caught by the generic handler.
        /// </summary>
        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            try
            {
                if (strParams.StartsWith("EXPDISTXXX"))
                {
                    // Loads the reading-pane settings first, then the entity list, so one response
                    // carries both.
                    GetReadingPaneConfig(pvdr);
                    GetEntities(pvdr);

                }
                else if (strParams.StartsWith("GETENTITIESXXX"))
                {
                    GetEntities(pvdr);
                }
                else if (strParams.StartsWith("REGISTER"))
                {
                    // Describes where the registration key is stored: the po_setting row whose
                    // po_name is HierarchyGridKey, with its value in po_value.
                    ConfigEntityInfo ce = new ConfigEntityInfo();
                    ce.EntityName = "po_setting";
                    ce.NameField = "po_name";
                    ce.ValueField = "po_value";

                    ce.NameFieldValue = "HierarchyGridKey";

                    // Registration is confirmed before the configuration is returned. If it fails
                    // and throws NoCurrentRegistrationException, the reading-pane load below is
                    // skipped and the exception's message becomes ErrorMessage.
                    LicenseKeyStatus.ConfirmRegistration(ce, "MI2K-P0V3-RHC3LEG7", pvdr);

                    GetReadingPaneConfig(pvdr);
                }
                else if (strParams.StartsWith("EXPRPCXXX"))
                {
                    GetToolbarSetting(pvdr);
                }
                else if (strParams.StartsWith("SAVECONFIGGGG"))
                {
                    CreateDefaultSettings(pvdr);
                }
                else if (strParams.StartsWith("GETATTRIBUTESXX"))
                {
                    // The entity logical name follows the prefix directly, e.g.
                    // "GETATTRIBUTESXXaccount" gives "account".
                    string entity = strParams.Substring("GETATTRIBUTESXX".Length);

                    // An empty name is rejected here, before any metadata query runs.
                    if (string.Compare(entity, "") == 0)
                        throw new ArgumentNullException("entity");

                    GetAttributes(pvdr, entity);
                }
                else if (strParams.StartsWith("SAVEVIEWRCK"))
                {
                    // The text after the prefix is a JSON payload, which SaveView deserializes
                    // into ConfigSave.
                    string xmlImport = strParams.Substring("SAVEVIEWRCK".Length);

                    if (string.Compare(xmlImport, "") == 0)
                        throw new ArgumentNullException("xmlImport");

                    SaveView(pvdr, xmlImport);

                }
                else if (strParams.StartsWith("TOGGLETOOLBARRR"))
                {
                    // The compare is exact and case-sensitive. "TOGGLETOOLBARRRSHOW" maps to "YES"
                    // and "TOGGLETOOLBARRRHIDE" maps to "NO".
                    string strToggle = strParams.Substring("TOGGLETOOLBARRR".Length);
                    string value = "";
                    if (string.Compare(strToggle, "SHOW") == 0)
                    {
                        value = "YES";
                    }
                    else if (string.Compare(strToggle, "HIDE") == 0)
                    {
                        value = "NO";
                    }

                    // Any other suffix, e.g. "show", writes nothing and reports "VALUE: show",
                    // with Success left false.
                    if (string.Compare(value, "") != 0)
                        ToggleToolbar(pvdr, value);
                    else
                        _errorMessage = "VALUE: " + strToggle;

                }
                else
                    throw new ArgumentException("Unknown parameter string: ");
            }
            catch (NoCurrentRegistrationException ncre)
            {
                // Registration failures are reported as plain text, not as a generic error.
                _errorMessage = ncre.Message;
            }
            catch (FaultException<OrganizationServiceFault> crmEx)
            {
                // Appends the service fault detail when it has text, e.g. "outer message: detail
                // message".
                _errorMessage = crmEx.Message;
                if (crmEx.Detail != null && !string.IsNullOrWhiteSpace(crmEx.Detail.Message))
                {
                    _errorMessage += ": " + crmEx.Detail.Message;
                }
            }
            catch (Exception ex)
            {
                _errorMessage = ex.Message;
            }

            // Reached on success and on every caught failure, so the caller always gets a
            // serialized object.
            return ToJSONString();
        }

        /// <summary>
        /// Seeds missing settings without touching rows that already exist, so running it twice
        /// creates nothing new. ReadingPaneConfig gets the sample XML and DisplayServiceOnTop gets
        /// "YES".
        /// </summary>
        private void CreateDefaultSettings(IServiceProvider prov)
        {
            IOrganizationServiceFactory f = (IOrganizationServiceFactory)prov.GetService(typeof(IOrganizationServiceFactory));
            // Passing null asks the factory for a service in the context of the system user.
            IOrganizationService orgService = f.CreateOrganizationService(null);

            QueryExpression qe = new QueryExpression
            {
                EntityName = "po_setting",
                ColumnSet = new ColumnSet("po_name"),
                Criteria = new FilterExpression
                {
                    FilterOperator = LogicalOperator.Or,
                    Conditions =
                    {
                        new ConditionExpression("po_name", ConditionOperator.In,"ServiceFirst", "ReadingPaneConfig", "DisplayServiceOnTop")
                    }
                },
                Orders =
                {
                    new OrderExpression("createdon", OrderType.Ascending)
                },
                 NoLock = true
            };

            // Returns only rows whose po_name is one of the three setting names.
            var settings = orgService.RetrieveMultiple(qe);

            if (settings != null)
            {
                bool hasReadingPaneConfig = false;
                bool hasServiceFirst = false;
                bool hasDisplayServiceOnTop = false;

                if (settings.Entities.Count != 0)
                {
                    foreach (var setting in settings.Entities)
                    {
                        // Marks which setting names already have at least one row. Duplicates just
                        // set the same flag again.
                        string settingName = setting.GetAttributeValue<string>("po_name");

                        if (settingName == "ServiceFirst")
                        {
                            hasServiceFirst = true;
                        }
                        else if (settingName == "ReadingPaneConfig")
                        {
                            hasReadingPaneConfig = true;
                        }
                        else if (settingName == "DisplayServiceOnTop")
                        {
                            hasDisplayServiceOnTop = true;
                        }
                    }
                }

                if (!hasReadingPaneConfig)
                {
                    Entity e = new Entity("po_setting");
                    e["po_name"] = "ReadingPaneConfig";
                    e["po_value"] = GetConfigSampleString();
                    // Created only when no ReadingPaneConfig row exists.
                    orgService.Create(e);
                }
                if (!hasDisplayServiceOnTop)
                {
                    Entity e = new Entity("po_setting");
                    e["po_name"] = "DisplayServiceOnTop";
                    e["po_value"] = "YES";
                    // Created only when no DisplayServiceOnTop row exists; "YES" means the toolbar
                    // is shown.
                    orgService.Create(e);
                }

                _success = true;
            }

        }

        /// <summary>
        /// Reads the stored ReadingPaneConfig XML and the toolbar flag in one query. It then parses
        /// the XML into _readingPaneEntityList.
        /// </summary>
        private void GetReadingPaneConfig(IServiceProvider prov)
        {
            IOrganizationServiceFactory f = (IOrganizationServiceFactory)prov.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService orgService = f.CreateOrganizationService(null);

            QueryExpression qe = new QueryExpression
            {
                EntityName = "po_setting",
                ColumnSet = new ColumnSet("po_name", "po_value"),
                Criteria = new FilterExpression
                {
                    FilterOperator = LogicalOperator.Or,
                    Conditions =
                    {
                        new ConditionExpression("po_name", ConditionOperator.In,
                            "ServiceFirst", "ReadingPaneConfig", "DisplayServiceOnTop")
                    }
                },
                Orders =
                {
                    new OrderExpression("createdon", OrderType.Ascending)
                },
                NoLock = true
            };
            
            // Stays empty when no ReadingPaneConfig row exists, and that empty string is what gets
            // parsed.
            string readingPaneEntityConfig = "";

            var settings = orgService.RetrieveMultiple(qe);

            if (settings != null)
            {

                if (settings.Entities.Count != 0)
                {
                    // Rows come oldest first, so when a name has duplicates the newest row wins.
                    foreach (var setting in settings.Entities)
                    {
                        string settingName = setting.GetAttributeValue<string>("po_name");

                        if (settingName == "ReadingPaneConfig")
                        {
                            readingPaneEntityConfig = setting.GetAttributeValue<string>("po_value");
                        }
                        else if (settingName == "DisplayServiceOnTop")
                        {
                            // Any value other than exactly "NO", including null, leaves the
                            // toolbar shown.
                            _showToolbar = !(setting.GetAttributeValue<string>("po_value") == "NO");
                        }
                    }
                }

                // Parsed even when the query found nothing, so the list reflects whatever
                // ParseConfig returns for an empty string.
                _readingPaneEntityList = ReadingPaneService.ParseConfig(readingPaneEntityConfig);

                _success = true;
            }
        }

        /// <summary>
        /// Builds the default reading-pane XML stored by CreateDefaultSettings. It has one element
        /// per entity, each with subject, regarding and body attribute names, a notes flag and
        /// labelled extra attributes.
        /// </summary>
        private string GetConfigSampleString()
        {
            string str = "<Entities>"
                +   "<account><SubjectAttribute>name</SubjectAttribute><RegardingAttribute>regardingobjectid</RegardingAttribute><BodyAttribute>description</BodyAttribute><IncludeNotes>true</IncludeNotes><Attributes><Attribute Label=\"Main Phone\">telephone1</Attribute><Attribute Label=\"Email\">emailaddress1</Attribute></Attributes></account>"
                +   "<activitypointer><SubjectAttribute>subject</SubjectAttribute><RegardingAttribute>regardingobjectid</RegardingAttribute><BodyAttribute>description</BodyAttribute><IncludeNotes>false</IncludeNotes><Attributes><Attribute Label=\"Today\">actualstart</Attribute><Attribute Label=\"Stooge\">createdby</Attribute></Attributes></activitypointer>"
                +   "<knowledgearticle><SubjectAttribute>title</SubjectAttribute><RegardingAttribute>regardingobjectid</RegardingAttribute><BodyAttribute>content</BodyAttribute><IncludeNotes>false</IncludeNotes><Attributes><Attribute Label=\"Today\">actualstart</Attribute><Attribute Label=\"Stooge\">createdby</Attribute></Attributes></knowledgearticle>"
                +   "</Entities>";

            return str;
        }

        /// <summary>
        /// Lists entities that are valid for Advanced Find. Only DisplayName, LogicalName and
        /// PrimaryNameAttribute are requested, which keeps the metadata payload small.
        /// </summary>
        private void GetEntities(IServiceProvider prov)
        {
            IOrganizationServiceFactory f = (IOrganizationServiceFactory)prov.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService orgService = f.CreateOrganizationService(null);

            List<EntityMetadata> entityMetadataList = new List<EntityMetadata>();
            MetadataFilterExpression entityFilter = new MetadataFilterExpression(LogicalOperator.And);
            // This condition excludes entities that are not valid for Advanced Find.
            entityFilter.Conditions.Add(new MetadataConditionExpression("IsValidForAdvancedFind", MetadataConditionOperator.Equals, true));
            MetadataPropertiesExpression entityProperties = new MetadataPropertiesExpression
            {
                AllProperties = false
            };
            entityProperties.PropertyNames.AddRange(new string[] { "DisplayName", "LogicalName", "PrimaryNameAttribute" });

            EntityQueryExpression entityQueryExpression = new EntityQueryExpression()
            {
                Criteria = entityFilter,
                Properties = entityProperties
            };

            RetrieveMetadataChangesRequest retrieveMetadataChangesRequest = new RetrieveMetadataChangesRequest();
            retrieveMetadataChangesRequest.Query = entityQueryExpression;
            RetrieveMetadataChangesResponse response =
                (RetrieveMetadataChangesResponse)orgService.Execute(retrieveMetadataChangesRequest);

            // Each entity is copied into a fresh EntityMetadata that carries only the display name
            // and logical name. PrimaryNameAttribute is fetched but not copied.
            foreach (var emd in response.EntityMetadata)
            {
                EntityMetadata em = new EntityMetadata();
                // The display name is kept only when it has a label in the user's language;
                // otherwise it stays unset.
                if (emd.DisplayName.UserLocalizedLabel != null)
                    em.DisplayName = emd.DisplayName;
                em.LogicalName = emd.LogicalName;

                entityMetadataList.Add(em);
            }
            _entities = entityMetadataList;
            _success = true;
        }

        /// <summary>
        /// Returns the Advanced Find-capable attributes of one entity, found by exact logical name.
        /// Only the logical name and display name of each attribute are carried over.
        /// </summary>
        private void GetAttributes(IServiceProvider prov, string strEntity)
        {
            IOrganizationServiceFactory f = (IOrganizationServiceFactory)prov.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService orgService = f.CreateOrganizationService(null);

            MetadataFilterExpression entityFilter = new MetadataFilterExpression(LogicalOperator.And);
            entityFilter.Conditions.Add(new MetadataConditionExpression("LogicalName", MetadataConditionOperator.Equals, strEntity));

            MetadataPropertiesExpression entityProperties = new MetadataPropertiesExpression { AllProperties = false };
            // Attributes must be listed among the entity properties, or the attribute query
            // returns no attribute list.
            entityProperties.PropertyNames.AddRange(new string[] { "LogicalName", "DisplayName", "Attributes", "IsValidForAdvancedFind" });

            MetadataPropertiesExpression attProperties = new MetadataPropertiesExpression { AllProperties = false };
            attProperties.PropertyNames.AddRange(new string[] { "LogicalName", "DisplayName", "IsValidForAdvancedFind" });

            AttributeQueryExpression attQuery = new AttributeQueryExpression() { Properties = attProperties };

            EntityQueryExpression entityQueryExpression = new EntityQueryExpression()
            {
                Criteria = entityFilter,
                Properties = entityProperties,
                AttributeQuery = attQuery
            };

            RetrieveMetadataChangesRequest retrieveMetadataChangesRequest = new RetrieveMetadataChangesRequest();
            retrieveMetadataChangesRequest.Query = entityQueryExpression;
            RetrieveMetadataChangesResponse response =
                (RetrieveMetadataChangesResponse)orgService.Execute(retrieveMetadataChangesRequest);
            List<AttributeMetadata> attMetadataList = new List<AttributeMetadata>();

            // An unknown logical name yields no metadata, which is reported as an error with
            // Success left false.
            if (response.EntityMetadata.Count <= 0)
                _errorMessage = "Unable to put datafrom " + strEntity + ". Please ensure the entity _exists.";
            else
            {
                //always use index 0, we are only getting one entity metadata back
                var atMetadata = response.EntityMetadata[0].Attributes;
                foreach (var atMD in atMetadata)
                {
                    // Attributes that are not valid for Advanced Find are skipped.
                    if (!atMD.IsValidForAdvancedFind.Value)
                        continue;

                    AttributeMetadata am = new AttributeMetadata();
                    // Same rule as for entities: the display name is copied only when a
                    // user-localized label exists.
                    if (atMD.DisplayName.UserLocalizedLabel != null)
                        am.DisplayName = atMD.DisplayName;
                    am.LogicalName = atMD.LogicalName;

                    attMetadataList.Add(am);
                }
                _attributes = attMetadataList;
                _success = true;
            }

        }

        /// <summary>
        /// Replaces the stored reading-pane configuration with one built from a JSON payload.
        /// Parsing runs first, so malformed JSON throws before any row is deleted.
        /// </summary>
        private void SaveView(IServiceProvider prov, string xmlImport)
        {
            IOrganizationServiceFactory f = (IOrganizationServiceFactory)prov.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService orgService = f.CreateOrganizationService(null);

            ConfigSave saveConfig = ParseConfig(xmlImport);

            //First, need to clear out all existing config
            QueryExpression qe = new QueryExpression
            {
                EntityName = "po_setting",
                ColumnSet = new ColumnSet("po_name")
            };

            // Fetches every po_setting row and filters by name in memory, because this query has
            // no criteria.
            var result = orgService.RetrieveMultiple(qe).Entities;
            foreach (var entity in result)
            {
                if (string.Compare(entity["po_name"].ToString(), "ServiceFirst") == 0 || string.Compare(entity["po_name"].ToString(), "ReadingPaneConfig") == 0)
                {
                    // ServiceFirst and ReadingPaneConfig rows are both removed. Afterwards exactly
                    // one new ReadingPaneConfig row exists, and no ServiceFirst row.
                    orgService.Delete("po_setting", entity.Id);
                }
            }

            Entity newRPSetting = new Entity("po_setting");
            newRPSetting["po_name"] = "ReadingPaneConfig";
            // The parsed pane settings are turned back into the stored string form by
            // ReadingPaneService.
            newRPSetting["po_value"] = ReadingPaneService.StringifyConfig(saveConfig.Pane);
            orgService.Create(newRPSetting);

            _success = true;
        }

        /// <summary>
        /// Stores the toolbar flag as the only DisplayServiceOnTop row. It deletes every existing
        /// row with that name, then creates one with the given "YES" or "NO".
        /// </summary>
        private void ToggleToolbar(IServiceProvider prov, string show)
        {
            IOrganizationServiceFactory f = (IOrganizationServiceFactory)prov.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService orgService = f.CreateOrganizationService(null);

            QueryExpression qe = new QueryExpression
            {
                EntityName = "po_setting",
                ColumnSet = new ColumnSet("po_name")
            };

            var result = orgService.RetrieveMultiple(qe).Entities;
            foreach (var entity in result)
            {
                if (string.Compare(entity["po_name"].ToString(), "DisplayServiceOnTop") == 0)
                {
                    orgService.Delete("po_setting", entity.Id);
                }
            }

            Entity newRPSetting = new Entity("po_setting");
            newRPSetting["po_name"] = "DisplayServiceOnTop";
            newRPSetting["po_value"] = show;
            orgService.Create(newRPSetting);

            _success = true;
        }

        /// <summary>
        /// Reads the toolbar flag and repairs the stored rows. The newest row holding "YES" or "NO"
        /// decides the flag, and newer rows with other values are deleted along the way. When no
        /// valid row remains, a "YES" row is created.
        /// </summary>
        private void GetToolbarSetting(IServiceProvider prov)
        {
            IOrganizationServiceFactory f = (IOrganizationServiceFactory)prov.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService orgService = f.CreateOrganizationService(null);

            QueryExpression qe = new QueryExpression
            {
                EntityName = "po_setting",
                ColumnSet = new ColumnSet("po_name", "po_value"),
                Orders =
                {
                    new OrderExpression("createdon", OrderType.Descending)
                }
            };

            // Rows come newest first. Example: the newest DisplayServiceOnTop row holds "maybe"
            // and an older one holds "NO". The "maybe" row is deleted and the loop returns with
            // the toolbar hidden.
            var result = orgService.RetrieveMultiple(qe).Entities;
            foreach (var entity in result)
            {
                if (string.Compare(entity["po_name"].ToString(), "DisplayServiceOnTop") == 0)
                {
                    if (string.Compare(entity["po_value"].ToString(), "YES") == 0)
                    {
                        _showToolbar = true;
                        _success = true;
                        return;
                    }
                    else if (string.Compare(entity["po_value"].ToString(), "NO") == 0)
                    {
                        _showToolbar = false;
                        _success = true;
                        return;
                    }

                    // Reached only for a DisplayServiceOnTop row whose value is neither "YES" nor
                    // "NO".
                    orgService.Delete("po_setting", entity.Id);
                }
            }

            // Reached when no valid DisplayServiceOnTop row was found, so the default "shown"
            // state is saved for later reads.
            Entity newRPSetting = new Entity("po_setting");
            newRPSetting["po_name"] = "DisplayServiceOnTop";
            newRPSetting["po_value"] = "YES";
            orgService.Create(newRPSetting);

            _showToolbar = true;
            _success = true;

        }

        /// <summary>
        /// Deserializes the SAVEVIEWRCK payload as JSON into ConfigSave. It returns null when the
        /// result is not a ConfigSave.
        /// </summary>
        private ConfigSave ParseConfig(string xmlImport)
        {
            ConfigSave saveConfig = null;

            // The payload is encoded as UTF-16 bytes. The JSON reader detects that encoding on its
            // own.
            using (var ms = new MemoryStream(Encoding.Unicode.GetBytes(xmlImport)))
            {
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(ConfigSave));
                saveConfig = ser.ReadObject(ms) as ConfigSave;
            }


            return saveConfig;
        }

        /// <summary>
        /// Builds an XML string from config entities: one entity element per item, with escaped
        /// attribute values, and nested attribute elements for its labelled fields. Each value goes
        /// through SecurityElement.Escape, so a name like "a&amp;b" is written as "a&amp;amp;b" and
        /// stays well-formed.
        /// </summary>
        private string getViewConfigList(List<ConfigEntity> configEntities)
        {
            string cfgValue = "";

            cfgValue += "<configuration>";

            foreach (ConfigEntity entity in configEntities)
            {
                cfgValue += $"<entity name=\"{SecurityElement.Escape(entity.EntityName)}\"";
                cfgValue += $" subjectAttribute=\"{SecurityElement.Escape(entity.SubjectAttribute)}\"";
                cfgValue += $" regardingAttribute=\"{SecurityElement.Escape(entity.RegardingAttribute)}\"";
                cfgValue += $" bodyAttribute=\"{SecurityElement.Escape(entity.BodyAttribute)}\"";

                // The notes flag is written as the literal "true" or "false" and closes the entity
                // start tag.
                if (entity.IncludeNotes)
                {
                    cfgValue += " includeNotes=\"true\">";
                }
                else
                    cfgValue += " includeNotes=\"false\">";

                // An entity with no listed attributes gets an empty "<attributes />" element, so
                // every entity element contains an attributes node.
                if (entity.Attributes.Count != 0)
                {
                    cfgValue += "<attributes>";
                    foreach (ConfigAttribute atMeta in entity.Attributes)
                    {
                        cfgValue += $"<attribute label=\"{SecurityElement.Escape(atMeta.Label)}\"";
                        cfgValue += $" name=\"{SecurityElement.Escape(atMeta.Name)}\" />";
                    }
                    cfgValue += "</attributes>";
                }
                else
                    cfgValue += "<attributes />";

                cfgValue += "</entity>";
            }

            // Closes the root element opened before the loop. An empty input list gives just an
            // empty configuration element.
            cfgValue += "</configuration>";

            return cfgValue;
        }
    }
}
