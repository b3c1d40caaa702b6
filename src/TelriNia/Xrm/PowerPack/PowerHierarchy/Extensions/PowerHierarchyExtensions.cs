/*
 * Checks whether named plug-in assemblies and web resources exist in the organization, deletes
 * them when asked, and returns the result as JSON. Execute creates a system-user service and one
 * SolutionComponentManager per component type. When strParams is "Delete" it calls DeleteAll on
 * both managers, then serializes the extension, whose AnyExist getter runs the existence checks.
 * Each manager fills its search results from a single RetrieveMultiple on first use, keeps them,
 * and clears them after deleting. Plug-in assemblies have their message processing steps deleted
 * before the assembly itself.
 */
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.Common;

namespace TelriNia.Xrm.PowerPack.PowerHierarchy.Extensions
{
    //Must have serializable attribute on extension class
    [System.Runtime.Serialization.DataContract()]
    public abstract class CleanupExtensionBase : TelriNia.Xrm.Common.POExtension
    {
        //plug-in/webresource manager
        protected string[] m_astrPlugins = null;
        /// <summary>
        /// The managers stay null until Execute assigns them, so AnyExist can only be read after
        /// Execute has run.
        /// </summary>
        protected SolutionComponentManager m_mgrPlugins = null;
        protected string[] m_astrWebResources = null;
        protected SolutionComponentManager m_mgrWebResources = null;

        /// <summary>
        /// Only stores the name lists; no query runs until a manager check is made during Execute.
        /// </summary>
        public CleanupExtensionBase(string[] astrPlugins, string[] astrWebResources) : base()
        {
            m_astrPlugins = astrPlugins;
            m_astrWebResources = astrWebResources;
        }

        /// <summary>
        /// The getter runs the manager queries when the serializer reads it, so serializing
        /// triggers the lookups. The empty setter lets the data contract include the member; any
        /// value assigned to it is discarded.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool AnyExist
        {
            get
            {
                return (m_mgrPlugins.AnyExist() || m_mgrWebResources.AnyExist());
            }
            set { }
        }

        /// <summary>
        /// Always reports true, because a failure surfaces as an exception from Execute rather than
        /// through this flag. Values assigned to it are discarded.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool Success
        {
            get
            {
                return true;
            }
            set { }
        }

        private string _ErrorMessage;
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ErrorMessage
        {
            get { return _ErrorMessage; }
            set { _ErrorMessage = value; }
        }

        /// <summary>
        /// Only the exact, case-sensitive string "Delete" deletes components. Any other value,
        /// including null, just reports what exists.
        /// </summary>
        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            //Create a new org service running as the system user (full power).
            IOrganizationServiceFactory svcFac = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService svcFullPower = svcFac.CreateOrganizationService(null);

            //Create manager objects for each check we perform.
            m_mgrPlugins = new SolutionComponentManager("pluginassembly", "name", m_astrPlugins, svcFullPower);
            // Both managers match records on their "name" attribute.
            m_mgrWebResources = new SolutionComponentManager("webresource", "name", m_astrWebResources, svcFullPower);

            if (strParams == "Delete")
            {
                m_mgrPlugins.DeleteAll();
                m_mgrWebResources.DeleteAll();
            }
            //Report success flag. Exceptions will surface to the client.
            Success = true;
            // The JSON is built after any delete, so AnyExist reflects what remains afterwards.
            return this.ToJSONString();
        }
    }

    //Must have serializable attribute on extension class
    [System.Runtime.Serialization.DataContract()]
    public class PowerHierarchyCleanupExtension : CleanupExtensionBase
    {
        /// <summary>
        /// These arrays are passed to the base constructor as the plug-in assembly and web resource
        /// names this extension checks and deletes.
        /// </summary>
        static readonly string[] strPlugins = { "POHierarchySupportPlugins" };
        static readonly string[] strWebResources = { "new_POHierarchySolution.js", "new_POHierarchySolution.png" };

        public PowerHierarchyCleanupExtension() : base(strPlugins, strWebResources)
        {
        }
    }

    /// <summary>
    /// Looks up a fixed list of names on one entity type and can delete the records it finds. The
    /// results of the first lookup are cached, and any check or DeleteAll reuses them until
    /// DeleteAll clears them.
    /// </summary>
    public class SolutionComponentManager
    {
        protected string m_strEntityName = null;
        protected string m_strNameField = null;
        protected string[] m_astrNames = null;
        protected IOrganizationService m_svc = null;

        /// <summary>
        /// Null means the names have not been queried yet. Otherwise the array holds one entry per
        /// name in m_astrNames, in the same order.
        /// </summary>
        protected SearchResult[] m_asrComponents = null;

        public SolutionComponentManager(string strEntityName, string strNameField, string[] astrNames, IOrganizationService svc)
        {
            m_strEntityName = strEntityName;
            m_strNameField = strNameField;
            m_astrNames = astrNames;
            m_svc = svc;
        }

        //allExist
        public bool AllExist()
        {
            // With an empty name list the loop never runs and the method returns true.
            if (m_asrComponents == null)
            {
                m_asrComponents = CheckForComponents();
            }
            for (int i = 0; i < m_asrComponents.Length; ++i)
            {
                SearchResult sr = m_asrComponents[i];
                if(!sr.Found) return false;
            }

            return true;
        }

        //anyExist
        public bool AnyExist()
        {
            // Returns true as soon as one name is found. For example, with names {a, b} and only b
            // present, the loop returns true at b. An empty list returns false.
            if (m_asrComponents == null)
            {
                m_asrComponents = CheckForComponents();
            }
            for (int i = 0; i < m_asrComponents.Length; ++i)
            {
                SearchResult sr = m_asrComponents[i];
                if (sr.Found) return true;
            }

            return false;
        }

        //allExist
        public bool AllExist(string[] astrName)
        {
            // Each requested name must also be in the manager's own list, otherwise
            // ArgumentException is thrown. Checks stop at the first problem, so for {x, y}, where
            // x exists but was not found and y is not managed, the method returns false without
            // throwing.
            if (m_asrComponents == null)
            {
                m_asrComponents = CheckForComponents();
            }
            for (int i = 0; i < astrName.Length; ++i)
            {
                string strName = astrName[i];
                bool bFound = false;
                foreach (SearchResult sr in m_asrComponents)
                {
                    if (sr.Name == strName)
                    {
                        if (!sr.Found) return false;
                        bFound = true;
                        break;
                    }
                }

                if (!bFound) throw new ArgumentException("The '" + strName + "' name referenced was not found.");
            }

            return true;
        }

        //DeleteAll - deletes all values specified in this manager
        public void DeleteAll()
        {
            // Works from the cached results, so records created after the first check are not
            // deleted.
            if (m_asrComponents == null)
            {
                m_asrComponents = CheckForComponents();
            }
            for (int i = 0; i < m_asrComponents.Length; ++i)
            {
                SearchResult sr = m_asrComponents[i];
                // Names that were not found are skipped, and so are their default Ids.
                if (!sr.Found)
                {
                    continue;
                }
                else if(m_strEntityName.Equals("pluginassembly", StringComparison.InvariantCultureIgnoreCase))
                {
                    //Deleting a plugin requires extra treatment
                    DeletePluginAssembly(sr.Name, sr.Id);
                }
                else
                {
                    // Other entity types need no preparation and are deleted directly by the Id
                    // found during the search.
                    m_svc.Delete(m_strEntityName, sr.Id);
                }
            }
            // The next check searches again, so it reports what is left after the deletes.
            m_asrComponents = null;
        }

        //CheckForComponents
        //Returns an array of search result class instances that describe the existance of
        //particular names on plug-ins and web resources. 
        protected SearchResult[] CheckForComponents()
        {
            // A single query with an In condition fetches every matching record, returning only
            // the name column plus the record Id.
            QueryExpression qe = new QueryExpression(m_strEntityName);
            qe.ColumnSet = new ColumnSet(new string[] { m_strNameField });
            qe.Criteria.AddCondition(new ConditionExpression(m_strNameField, ConditionOperator.In, m_astrNames));
            EntityCollection recs = m_svc.RetrieveMultiple(qe);

            // Results are indexed by position in m_astrNames. A duplicate name produces two
            // entries that both match the same record.
            SearchResult[] rgsr = new SearchResult[m_astrNames.Length];
            for (int i = 0; i < m_astrNames.Length; ++i)
            {
                rgsr[i] = new SearchResult(m_astrNames[i]);
                foreach (Entity ent in recs.Entities)
                {
                    // Matching uses exact, case-sensitive string equality on the returned "name"
                    // attribute, so a record whose name differs only in case leaves that entry not
                    // found.
                    if (ent.GetAttributeValue<string>("name") == m_astrNames[i])
                    {
                        // The first matching record wins, and its Id is what DeleteAll later
                        // deletes.
                        rgsr[i].Found = true;
                        rgsr[i].Id = ent.Id;
                        break;
                    }
                }
            }

            return rgsr;
        }

        /// <summary>
        /// Finds the assembly's steps through the plug-in types, deletes each step, then deletes
        /// the assembly. The query selects the assembly by name, while the final delete uses the Id
        /// passed in.
        /// </summary>
        protected void DeletePluginAssembly(string strPluginAssemblyName, Guid idPlugInAssembly)
        {
            //First query the message processing steps of the plug-in types in the identified plug-in assembly.
            QueryExpression qe = new QueryExpression("pluginassembly");
            qe.ColumnSet = new ColumnSet(new string[] { "pluginassemblyid" });
            qe.Criteria.AddCondition(new ConditionExpression("name", ConditionOperator.Equal, strPluginAssemblyName));
            // Both joins are inner joins, so an assembly with no plug-in types or no steps returns
            // no rows. In that case only the assembly delete runs.
            LinkEntity le = new LinkEntity("pluginassembly", "plugintype", "pluginassemblyid", "pluginassemblyid", JoinOperator.Inner);
            qe.LinkEntities.Add(le);
            LinkEntity leSteps = new LinkEntity("plugintype", "sdkmessageprocessingstep", "plugintypeid", "plugintypeid", JoinOperator.Inner);
            leSteps.Columns = new ColumnSet(new string[] { "sdkmessageprocessingstepid" });
            leSteps.EntityAlias = "steps";
            le.LinkEntities.Add(leSteps);
            EntityCollection ec = m_svc.RetrieveMultiple(qe);
            //Iterate through message processing steps and delete them
            foreach (Entity entStep in ec.Entities)
            {
                //skip rows that do not have a step association
                if (!entStep.Attributes.ContainsKey("steps.sdkmessageprocessingstepid")) continue;
                // Step Ids come back as an AliasedValue under the "steps" alias prefix, so the raw
                // Value is cast to Guid.
                Guid idStep = (Guid)entStep.GetAttributeValue<AliasedValue>("steps.sdkmessageprocessingstepid").Value;
                m_svc.Delete("sdkmessageprocessingstep", idStep);
            }
            //delete the plug-in assembly itself
            m_svc.Delete("pluginassembly", idPlugInAssembly);
        }

        /// <summary>
        /// Found is false until a matching record is seen, and Id is only meaningful when Found is
        /// true.
        /// </summary>
        protected class SearchResult
        {
            public SearchResult(string strName)
            {
                Name = strName;
                Found = false;
            }
            private string _Name = null;
            private bool _Found = false;
            private Guid _Id = new Guid();

            public string Name
            {
                get
                {
                    return _Name;
                }
                set
                {
                    _Name = value;
                }
            }

            public bool Found
            {
                get
                {
                    return _Found;
                }
                set
                {
                    _Found = value;
                }
            }

            public Guid Id
            {
                get
                {
                    return _Id;
                }
                set
                {
                    _Id = value;
                }
            }
        }
    }
}
