/*
 * Builds a tree of PowerHierarchy nodes around one incident or knowledge article, reading records
 * through an IOrganizationService. GeneratePowerHierarchy first climbs parent lookups from the
 * start record to the topmost record it can reach. It then loads a relationship list for the start
 * record's type and builds the top node, whose SubHierarchies are filled by
 * GetParentRecordDetails. That method merges groups from GetRelationshipHierarchies with the
 * relationship list, adds related article and incident rows found by FetchXML queries, and calls
 * itself for each such child. The start record ID, the relationship list and the public Counter
 * are shared across the whole recursion, and Counter stops further climbing and descending once it
 * passes 3000.
 */
namespace TelriNia.Xrm.PowerPack.PowerHierarchy.Extensions
{
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;
    using System.Collections;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using System;

    /// <summary>
    /// The class is marked DataContract, but no member carries DataMember, so
    /// DataContractSerializer writes none of its fields or properties.
    /// </summary>
    [DataContract]
    public class PowerHierarchyGenerator
    {
        /// <summary>
        /// Root node from the latest successful GeneratePowerHierarchy run. It is null on a fresh
        /// instance, and a later run with an empty id or type name leaves the earlier tree in
        /// place.
        /// </summary>
        private PowerHierarchy _hierarchy;
        /// <summary>
        /// Used for every Retrieve and RetrieveMultiple call in the class; it is set once, in the
        /// constructor.
        /// </summary>
        private IOrganizationService service;
        /// <summary>
        /// ID of the record the caller asked for. A node whose ID matches it gets IsStartPoint.
        /// Only while the record being expanded is this one does GetRelationshipHierarchies fill
        /// RemoveRelationEntityID, and only then does GetParentRecordDetails add relationship
        /// placeholders and relationship_ type names.
        /// </summary>
        private Guid hierarchyStartPointID = Guid.Empty;
        
        /// <summary>
        /// Each entry is a string[4] built by GenerateRelationArrayList: referenced record name,
        /// concatenated PrimaryAttribute values, SchemaName and referenced record ID. Every
        /// GetParentRecordDetails call in a run reads the same list.
        /// </summary>
        private ArrayList relationshipArrayList = new ArrayList();
        /// <summary>
        /// Shared step count. The parent climb, GetPowerHierarchy and each GetParentRecordDetails
        /// call each add one, and each recursive call is made only while the count is at most 3000.
        /// Nothing resets it between runs, so a reused instance starts from the count that earlier
        /// runs left.
        /// </summary>
        public int Counter = 0;

        /// <summary>
        /// Only stores the service. No query runs until GeneratePowerHierarchy is called.
        /// </summary>
        public PowerHierarchyGenerator(IOrganizationService svc)
        {
            try
            {
                this.service = svc;
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }
        /// <summary>
        /// Read-only access to the last built tree. It is the same object that
        /// GeneratePowerHierarchy returns.
        /// </summary>
        public PowerHierarchy Hierarchy
        {
            get
            {
                return this._hierarchy;
            }
        }

        /// <summary>
        /// Both arguments must be non-empty; otherwise nothing is queried and the current Hierarchy
        /// value comes back. id must be a GUID string, because new Guid throws FormatException on
        /// anything else. The steps must run in this order: the start ID must be stored before
        /// nodes are flagged, and the relationship list must exist before GetPowerHierarchy reaches
        /// GetParentRecordDetails.
        /// </summary>
        public PowerHierarchy GeneratePowerHierarchy(string id, string typeName)
        {
            try
            {
                if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(typeName))
                {
                    this.hierarchyStartPointID = new Guid(id);

                    // ap holds the top record's ID and logical name. For a type with no parent
                    // column, or a record with no parent value, this is the start record itself.
                    string[] ap = GetParentRecordIDAndType(id, typeName);
                    // The list is built from the start record's type, not from the top record's
                    // type, and it is used unchanged for every node below the top.
                    this.relationshipArrayList = GenerateRelationArrayList(typeName);
                    this._hierarchy = GetPowerHierarchy(ap[0], ap[1]);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return this._hierarchy;
        }

        /// <summary>
        /// Recursive Function which returns the parentrecordID and Type
        /// </summary>
        private string[] GetParentRecordIDAndType(string pid, string type)
        {
            // Each climb step counts toward the same 3000 limit used when the tree is built, so a
            // long parent chain leaves fewer steps for building the children.
            Counter++;
            // rt starts as the current record, so it is returned unchanged when the type has no
            // parent column or the record has no parent value.
            string[] rt = new string[2];
            rt[0] = pid;
            rt[1] = type;
            Entity parentEntity = new Entity();
            Microsoft.Xrm.Sdk.Query.ColumnSet parentcs = new Microsoft.Xrm.Sdk.Query.ColumnSet();
            // Only incident and knowledgearticle have a parent column here. Any other type has no
            // parent to climb to, so the record is its own top.
            string parent = string.Empty;
            // Get the Parent record of the record we just retrieved
            if (type == "incident") parent = "parentcaseid";
            else if (type == "knowledgearticle") parent = "parentarticlecontentid";
            else return rt;
            parentcs = new ColumnSet(parent);
            // Only the parent lookup column is fetched, because nothing else on the record is
            // needed to climb.
            parentEntity = service.Retrieve(type, new Guid(pid), parentcs);
            // Example: case A's parentcaseid points to case B, and B has no parent. The call for A
            // moves rt to B and recurses. The call for B finds no value and returns B's ID and
            // incident, and A's call passes that back up.
            if (parentEntity.Contains(parent))
            {
                EntityReference er = (EntityReference)parentEntity[parent];
                rt[0] = er.Id.ToString();
                // The reference's logical name decides the next step. A parent whose type is
                // neither incident nor knowledgearticle therefore ends the climb at that parent.
                rt[1] = er.LogicalName;
                // Once Counter passes 3000 the climb stops and returns the last parent it reached,
                // which may not be the real top.
                if (Counter <= 3000)
                    rt = GetParentRecordIDAndType(rt[0], rt[1]);
            }
            return rt;
        }
        /// <summary>
        /// Builds the hierarchy node of the top record and loads its sub hierarchies
        /// </summary>
        private PowerHierarchy GetPowerHierarchy(string recordid, string typename)
        {
            // Builds the node for the top record. For incident and knowledgearticle it reads the
            // title and sets ID, TypeName and the type code (1 for incident, 2 for article), flags
            // the start point, then loads the children. For a type name containing product, only
            // SubHierarchies is filled, so that node gets no ID or DisplayName here. Any other
            // type returns an empty node.
            PowerHierarchy result = new PowerHierarchy();
            Entity entity = new Entity();
            Microsoft.Xrm.Sdk.Query.ColumnSet mycs = new Microsoft.Xrm.Sdk.Query.ColumnSet();
            // Counts this node toward the shared limit before any children are loaded.
            Counter++;
            try
            {
                if (typename == "incident")
                {
                    Guid incidentguid = new System.Guid(recordid);
                    string[] incidentcolumns = new string[] { "incidentid", "title", "casetypecode" };
                    mycs = new Microsoft.Xrm.Sdk.Query.ColumnSet(incidentcolumns);
                    // casetypecode is fetched here but not read. GetParentRecordDetails retrieves
                    // it again for the same record.
                    entity = service.Retrieve("incident", incidentguid, mycs);
                    if (entity != null)
                    {
                        if (entity.Contains("title"))
                        {
                            result.DisplayName = entity["title"].ToString();
                        }
                        result.ID = recordid;
                        result.TypeName = "incident";
                        // A case with no title keeps the empty DisplayName it started with.
                        result.Type = 1;
                        // The check compares Guid values, so the letter case or brace format of
                        // the caller's ID string does not affect the match.
                        if (hierarchyStartPointID.Equals(incidentguid))
                        {
                            result.IsStartPoint = true;
                        }
                        // Children are loaded only while Counter is at most 3000. Past that, the
                        // assignment is skipped and the node keeps no loaded children.
                        if (Counter <= 3000)
                            result.SubHierarchies = GetParentRecordDetails(recordid, "incident");
                    }
                }
                else if (typename == "knowledgearticle")
                {

                    Guid knowledgearticleguid = new System.Guid(recordid);
                    string[] colums = new string[] { "knowledgearticleid", "title" };
                    mycs = new Microsoft.Xrm.Sdk.Query.ColumnSet(colums);
                    entity = service.Retrieve("knowledgearticle", knowledgearticleguid, mycs);
                    if (entity != null)
                    {
                        if (entity.Contains("title"))
                        {
                            result.DisplayName = entity["title"].ToString();
                        }
                        result.ID = recordid;
                        result.TypeName = "knowledgearticle";
                        result.Type = 2;
                        if (hierarchyStartPointID.Equals(knowledgearticleguid))
                        {
                            result.IsStartPoint = true;
                        }
                        if (Counter <= 3000)
                            result.SubHierarchies = GetParentRecordDetails(recordid, "knowledgearticle");
                    }
                }
                else if (typename.Contains("product"))
                {
                    // Passing product makes GetParentRecordDetails skip the case type lookup but
                    // still run its incident-only query, because that query runs for any type
                    // other than knowledgearticle.
                    if (Counter <= 3000)
                        result.SubHierarchies = GetParentRecordDetails(recordid, "product");
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            return result;
        }
        /// <summary>
        /// Generates the Relationship array list from the fetchXMl retrieved from the entity relationship
        /// </summary>
        private ArrayList GenerateRelationArrayList(string typename)
        {
            // Turns the feed rows for a type into one string[4] for each run of consecutive rows
            // that reference the same record name. The grouping depends only on row order, and the
            // query has no order element, so rows with the same name that are not adjacent become
            // separate entries.
            ArrayList relationlist = new ArrayList();
            string[] relationlistarray;
            string oldschemaname = "";
            string nextschemaname = "";
            string relationShipName = "";
            string primaryAttribute = "";
            string recordtype = "";
            string nexttype = "";
            string recordid = "";
            string nextid = "";


            // Every type other than knowledgearticle, including product, is read from
            // incidentfeeds.
            typename = typename.Equals("knowledgearticle") ? "knowledgearticlefeeds" : "incidentfeeds";
            string fetch =
                @"<fetch aggregate='false'> 
                          <entity name='" + typename + @"'>
                            <attribute name='PrimaryAttribute' />
                            <attribute name='SchemaName' />
                              <link-entity name='RelationShip' from='referencingattribute' to='PrimaryAttribute' alias='bb'>
                                <attribute name='referencedattribute' /> 
                                <filter type='and'> 
                                  <condition attribute='iscustomizable' operator='eq' value='1' /> 
                                </filter> 
                              </link-entity> 
                          </entity>
                        </fetch>";
            // The query has no order element, so the grouping below follows whatever row order the
            // service returns.
            EntityCollection results = service.RetrieveMultiple(new FetchExpression(fetch));

            // A null or empty result skips the loop and returns an empty list.
            if (results != null && results.Entities != null && results.Entities.Count > 0)
            {
                for (int i = 0; i < results.Entities.Count; i++)
                {
                    Entity entity = results.Entities[i];
                    // Each row gives a relationship name, a schema name and, through the bb link
                    // alias, the referenced record. Grouping keys on that referenced record's
                    // Name.
                    relationShipName = entity["PrimaryAttribute"].ToString();
                    recordtype = entity["SchemaName"].ToString();
                    EntityReference referenced = (EntityReference)((AliasedValue)entity["bb.referencedattribute"]).Value;
                    nextschemaname = referenced.Name;
                    recordid = referenced.Id.ToString();



                    // Example: rows (P1, S1, ref A), (P2, S2, ref A), (P3, S3, ref B). After row 1
                    // the open group is A with P1, S1 and A's ID. Row 2 appends, giving P1P2. Row
                    // 3 flushes [A, P1P2, S1, idA] and opens B. The last-row check then flushes
                    // [B, P3, S3, idB].
                    if (oldschemaname != nextschemaname)
                    {
                        // Nothing is flushed on the first row, because oldschemaname is still
                        // empty then.
                        if (oldschemaname.Length > 0)
                        {
                            relationlistarray = new String[] { oldschemaname, primaryAttribute, nexttype, nextid };
                            relationlist.Add(relationlistarray);
                        }

                        // The type and ID of a group come from its first row. Later rows with the
                        // same name only add to the concatenated relationship text.
                        oldschemaname = nextschemaname;
                        primaryAttribute = relationShipName;
                        nexttype = recordtype;
                        nextid = recordid;
                    }

                    // Mulitple relations in same primary entity
                    else
                    {
                        // Names are joined with no separator, so P1 and P2 become P1P2.
                        if (primaryAttribute.Length > 0)
                        {
                            primaryAttribute += relationShipName;
                        }
                        else
                        {
                            // This path starts a group when the name matches the current one but
                            // nothing has been collected yet, for example when the first rows
                            // carry an empty name.
                            primaryAttribute = relationShipName;
                            oldschemaname = nextschemaname;
                            nexttype = recordtype;
                            nextid = recordid;
                        }
                    }
                    // The last row always flushes the open group, so a result with one row still
                    // yields one entry.
                    if (i + 1 == results.Entities.Count)
                    {
                        relationlistarray = new String[] { oldschemaname, primaryAttribute, nexttype, nextid };
                        relationlist.Add(relationlistarray);
                    }
                }
            }

            // With an empty list, the loop in GetParentRecordDetails does not run, so that method
            // adds no relationship nodes.
            return relationlist;
        }
        /// <summary>
        /// Gets the relationship groups and their related records for the incident/knowledgearticle
        /// </summary>
        private List<PowerHierarchy> GetRelationshipHierarchies(string incidentid, string typeName)
        {
            // Runs two FetchXML queries filtered on the given record ID and groups their rows into
            // relationship nodes, each holding its matching child records in Relationships. Rows
            // are grouped by the Name of a lookup, so only consecutive rows with the same name
            // share a node. Groups found here are kept later only if GetParentRecordDetails
            // matches their ID to an entry of the relationship list.
            List<PowerHierarchy> hierarchylist = new List<PowerHierarchy>();
            Guid primaryrecordid = Guid.Empty;
            Guid relatedentityid = Guid.Empty;
            string currentname = "";
            string checkname = "";
            string checkType = "";
            // relationhierarchy and currentname carry over from the first query into the second.
            // If the second query's first group name equals the first query's last group name, its
            // rows go into that same node.
            PowerHierarchy relationhierarchy = null;

            // incidentid must be a GUID string. guid is compared with the start ID to decide
            // whether RemoveRelationEntityID is filled.
            Guid guid = new System.Guid(incidentid);

            try
            {
                // Get the Reference to the parent entity by getting references in the same entity
                string fetchentity =
                    @"<fetch>
                              <entity name='entityname'
                                      primary-id-attribute='primaryentityattribute'
                                      primary-type-code='entitytype'
                                      primary-name-attribute='primaryattributename'
                                      select='1' >
                                <attribute name='primaryentityattribute'/>
                                <attribute name='primaryattributename'/>
                                <attribute name='referencedattributename'/>
                                <attribute name='schemaname'/>
                                <order attribute='title' />
                               
                                <filter type='and' >
                                  <condition attribute='referencedattribute'
                                             operator='eq'
                                             value='" + incidentid.ToString() + @"' />
                                  <condition attribute='iscustomizable' operator='eq' value='1' />
                                </filter> 

                                <link-entity alias='AttributeName' 
                                             name='AttributeName'
                                             to='referencedentity'
                                             from='logicalname'
                                             link-type='inner'>
                                      <filter type='and' >
                                        <condition attribute='istitleattribute' operator='eq' value='1' />
                                      </filter> 
                                </link-entity> 
                              </entity>
                            </fetch>";
                // The first query is ordered by title. Rows without primaryattributename are
                // skipped entirely.
                EntityCollection results = service.RetrieveMultiple(new FetchExpression(fetchentity));

                if (results != null && results.Entities != null && results.Entities.Count > 0)
                {
                    for (int i = 0; i < results.Entities.Count; i++)
                    {
                        Entity entity = results.Entities[i];
                        // er is the child record that each row contributes under its group.
                        EntityReference er = (EntityReference)entity["primaryentityattribute"];

                        if (entity.Contains("primaryattributename"))
                        {
                            checkname = ((EntityReference)entity["primaryattributename"]).Name;

                            // A change of name closes the previous group. The i > 0 and null
                            // checks keep the first row from adding anything.
                            if (checkname != currentname && i > 0 && relationhierarchy != null)
                            {
                                hierarchylist.Add(relationhierarchy);
                            }

                            if (checkname != currentname)
                            {
                                relationhierarchy = new PowerHierarchy();
                                relationhierarchy.DisplayName = checkname;
                                relationhierarchy.ID = ((EntityReference)entity["primaryattributename"]).Id.ToString();
                                // checkType holds the same Name text as checkname, so a type code
                                // is set only when the group's name is exactly incident,
                                // knowledgearticle or contact. TypeName starts as product, and
                                // GetParentRecordDetails may rename it.
                                checkType = ((EntityReference)entity["primaryattributename"]).Name;
                                if (checkType == "incident")
                                {
                                    relationhierarchy.Type = 1;
                                }
                                if (checkType == "knowledgearticle")
                                {
                                    relationhierarchy.Type = 2;
                                }
                                if (checkType == "contact")
                                {
                                    relationhierarchy.Type = 3;
                                }
                                relationhierarchy.TypeName = "product";
                                currentname = checkname;
                            }
                            relationhierarchy.DisplayName = checkname;
                            PowerHierarchy newhierarchy = new PowerHierarchy();
                            // The row's own ID is kept as RemoveRelationEntityID only when the
                            // record being expanded is the start record.
                            if (hierarchyStartPointID.Equals(guid))
                            {
                                relatedentityid = entity.Id;
                                newhierarchy.RemoveRelationEntityID = relatedentityid.ToString();
                            }
                            // The child's name, ID and logical name all come from the
                            // primaryentityattribute reference. Its type code is set only for
                            // incident and knowledgearticle.
                            newhierarchy.DisplayName = er.Name;
                            newhierarchy.ID = er.Id.ToString();
                            newhierarchy.TypeName = er.LogicalName;
                            if (er.LogicalName == "incident")
                            {
                                newhierarchy.Type = 1;
                            }
                            if (er.LogicalName == "knowledgearticle")
                            {
                                newhierarchy.Type = 2;
                            }
                            if (hierarchyStartPointID.Equals(er.Id))
                            {
                                newhierarchy.IsStartPoint = true;
                            }
                            if (primaryrecordid != Guid.Empty && primaryrecordid.Equals(er.Id))
                            {
                                newhierarchy.IsPrimary = true;
                            }
                            if (relationhierarchy != null)
                            {
                                relationhierarchy.Relationships.Add(newhierarchy);
                                // currentname already equals checkname at this point, so in
                                // practice this adds the open group only on the last row. Earlier
                                // groups are added when the next row's name differs.
                                if ((checkname != currentname) || i + 1 == results.Entities.Count)
                                {
                                    hierarchylist.Add(relationhierarchy);
                                }
                            }
                        }
                    }
                }
            }
            catch (System.Exception execption)
            {
                throw execption;
            }
            try
            {
                // The second query groups rows by the referencing lookup's Name, takes each child
                // from referencedattribute, and is ordered by primaryentityattribute.
                string fetchrelation =
                    @"<fetch aggregate='false'> 
                          <entity name='entityname'> 
                            <attribute name='primaryentityattribute' /> 
                            <attribute name='referencingattribute' /> 
                            <attribute name='referencedattribute' /> 
                              <link-entity name='AttributeName' to='referencedentity' from='logicalname' alias='aa'> 
                                <attribute name='name' /> 

                                <filter type='and' > 
                                  <condition attribute='istitleattribute' operator='eq' value='1' /> 
                                </filter> 
                              </link-entity> 
                            <filter type='and' > 
                              <condition attribute='referencedattribute' operator='eq' value='" + incidentid.ToString() + @"' />  
                              <condition attribute='iscustomizable' operator='eq' value='1' /> 
                            </filter>
                            <order attribute='primaryentityattribute' /> 
                          </entity>
                        </fetch>";
                EntityCollection relationresults = service.RetrieveMultiple(new FetchExpression(fetchrelation));

                if (relationresults != null && relationresults.Entities != null && relationresults.Entities.Count > 0)
                {
                    for (int i = 0; i < relationresults.Entities.Count; i++)
                    {
                        Entity entity = relationresults.Entities[i];
                        EntityReference er = (EntityReference)entity["referencedattribute"];

                        if (entity.Contains("referencingattribute"))
                        {
                            // Rows without referencingattribute are skipped, just as rows without
                            // primaryattributename are in the first loop.
                            checkname = ((EntityReference)entity["referencingattribute"]).Name;

                            // The i > 0 check also keeps the group left open by the first loop
                            // from being added again on this loop's first row, because the first
                            // loop already adds that group on its last row.
                            if (checkname != currentname && i > 0 && relationhierarchy != null)
                            {
                                hierarchylist.Add(relationhierarchy);
                            }

                            if (checkname != currentname)
                            {
                                relationhierarchy = new PowerHierarchy();
                                relationhierarchy.DisplayName = checkname;
                                relationhierarchy.TypeName = "product";
                                relationhierarchy.ID = ((EntityReference)entity["referencingattribute"]).Id.ToString();
                                checkType = ((EntityReference)entity["referencingattribute"]).Name;
                                if (checkType == "incident")
                                {
                                    relationhierarchy.Type = 1;
                                }
                                if (checkType == "knowledgearticle")
                                {
                                    relationhierarchy.Type = 2;
                                }
                                if (checkType == "contact")
                                {
                                    relationhierarchy.Type = 3;
                                }
                                currentname = checkname;
                            }
                            relationhierarchy.DisplayName = checkname;
                            PowerHierarchy newhierarchy = new PowerHierarchy();
                            if (hierarchyStartPointID.Equals(guid))
                            {
                                relatedentityid = entity.Id;
                                newhierarchy.RemoveRelationEntityID = relatedentityid.ToString();
                            }
                            newhierarchy.DisplayName = er.Name;
                            newhierarchy.ID = er.Id.ToString();
                            newhierarchy.TypeName = er.LogicalName;
                            if (er.LogicalName == "incident")
                            {
                                newhierarchy.Type = 1;
                            }
                            if (er.LogicalName == "knowledgearticle")
                            {
                                newhierarchy.Type = 2;
                            }
                            // Unlike the first loop, this loop gives contact children type code 3.
                            if (er.LogicalName == "contact")
                            {
                                newhierarchy.Type = 3;
                            }
                            if (hierarchyStartPointID.Equals(er.Id))
                            {
                                newhierarchy.IsStartPoint = true;
                            }
                            if (primaryrecordid != Guid.Empty && primaryrecordid.Equals(er.Id))
                            {
                                newhierarchy.IsPrimary = true;
                            }
                            if (relationhierarchy != null)
                            {
                                relationhierarchy.Relationships.Add(newhierarchy);
                                // Only the last row adds the open group here. Earlier groups are
                                // added at each name change.
                                if (i + 1 == relationresults.Entities.Count)
                                {
                                    hierarchylist.Add(relationhierarchy);
                                }
                            }
                        }
                    }
                }
            }
            catch (System.Exception execption)
            {
                throw execption;
            }
            // The list holds groups from the first query, then groups from the second, each in row
            // order.
            return hierarchylist;
        }
        /// <summary>
        /// Gets the related and child records of the incident/knowledgearticle
        /// </summary>
        private List<PowerHierarchy> GetParentRecordDetails(string incidentid, string typeName)
        {
            // Builds the children of one record in four steps. First, relationship groups are
            // matched against relationshipArrayList. Second, the case type lookup is read for
            // incidents. Third, related rows are added as knowledge articles. Fourth, for
            // non-article types, related rows are added as incidents. Each article or incident
            // child is expanded by calling this method again, so the tree grows depth first and
            // its size is bounded only by Counter.
            List<PowerHierarchy> hierarchylist = new List<PowerHierarchy>();
            EntityCollection results = new EntityCollection();
            string[] relationarray;
            string primaryid = "";
            Guid primaryrecordid = Guid.Empty;
            string currentname = "";
            bool primaryfound = false;
            Microsoft.Xrm.Sdk.Query.ColumnSet mycs = new Microsoft.Xrm.Sdk.Query.ColumnSet();
            // Every expansion counts once, whether it is reached from the top node or from a
            // child.
            Counter++;
            List<PowerHierarchy> relationlist = new List<PowerHierarchy>();

            try
            {
                relationlist = GetRelationshipHierarchies(incidentid, "");
                Guid guid = new System.Guid(incidentid);
                bool found = false;
                // The loop follows the relationship list's order, so relationship nodes appear in
                // that order. A group that matches no entry is dropped.
                for (int m = 0; m < relationshipArrayList.Count; m++)
                {
                    PowerHierarchy relationhierarchy = new PowerHierarchy();
                    found = false;
                    // relationarray[0] is the name, [1] the relationship text, [2] the schema name
                    // and [3] the referenced record ID.
                    relationarray = (string[])relationshipArrayList[m];
                    foreach (PowerHierarchy existing in relationlist)
                    {
                        // A group is matched to an entry by ID alone, and the first match in
                        // relationlist wins.
                        if (existing.ID == relationarray[3])
                        {
                            // Under the start record a matched group is renamed relationship_ plus
                            // the entry's relationship text. Anywhere else it is set back to
                            // product.
                            if (hierarchyStartPointID.Equals(guid))
                            {
                                existing.TypeName = "relationship_" + relationarray[1];
                            }
                            else
                            {
                                existing.TypeName = "product";
                            }
                            relationhierarchy = existing;
                            found = true;
                            break;
                        }
                    }
                    if (found)
                    {
                        hierarchylist.Add(relationhierarchy);
                    }
                    else if (hierarchyStartPointID.Equals(guid))
                    {
                        // Only under the start record does an entry with no matching group become
                        // a placeholder, so the relationship still shows when it has no related
                        // records. Example: entry [X, Attr, contact, id] gives DisplayName X,
                        // TypeName relationship_Attr, Type 3 and that ID.
                        PowerHierarchy newhierarchy = new PowerHierarchy();
                        newhierarchy.DisplayName = relationarray[0];
                        newhierarchy.TypeName = "relationship_" + relationarray[1];
                        if (relationarray[2] == "incident")
                        {
                            newhierarchy.Type = 1;
                        }
                        if (relationarray[2] == "knowledgearticle")
                        {
                            newhierarchy.Type = 2;
                        }
                        if (relationarray[2] == "contact")
                        {
                            newhierarchy.Type = 3;
                        }
                        newhierarchy.ID = relationarray[3];
                        // A placeholder is skipped when any node already in the list has the same
                        // DisplayName, including matched groups added earlier.
                        bool exists = false;
                        for (int r = 0; r < hierarchylist.Count; r++)
                        {
                            if (hierarchylist[r].DisplayName == newhierarchy.DisplayName)
                            {
                                exists = true;
                                break;
                            }
                        }
                        if (!exists)
                        {
                            hierarchylist.Add(newhierarchy);
                        }
                    }
                }

                // casetypecode is read only for an incident, from the incident table.
                if (typeName == "incident")
                {
                    Entity incident = new Entity();
                    Guid incidentguid = new System.Guid(incidentid);
                    string[] incidentcolumns = new string[] { "casetypecode" };
                    mycs = new Microsoft.Xrm.Sdk.Query.ColumnSet(incidentcolumns);
                    incident = service.Retrieve("incident", incidentguid, mycs);
                    // The value read by GetPowerHierarchy is not passed down, so the record is
                    // retrieved again just for this column.
                    if (incident.Contains("casetypecode") && incident["casetypecode"] is EntityReference)
                    {
                        primaryid = ((EntityReference)incident["casetypecode"]).Id.ToString();
                        currentname = ((EntityReference)incident["casetypecode"]).Name;
                        // When set, this ID marks which child is the primary record. It stays
                        // Guid.Empty when the case type is empty or an option-set value, and then
                        // nothing is flagged primary.
                        primaryrecordid = new Guid(primaryid);
                    }
                }

                // Each row that references this record becomes a knowledge article child, with
                // Type 2 and TypeName knowledgearticle, without any check of the row's entity
                // type.
                string fetchaggregate =
                    @"<fetch aggregate='false'>
                        <entity name='entityname'>
                            <attribute name='primaryentityattribute'/>
                            <attribute name='primaryattributename' />
                            <attribute name='referencedattribute' />
                              <link-entity name='AttributeName' to='referencedentity' from='logicalname' alias='ai'>
                                <attribute name='title' />
                                    <link-entity name='entity_annotation' to='referencedentity' from='logicalblockid' alias='aj'>
                                      <attribute name='title' /> 
                                      <attribute name='subject' /> 
                                      <attribute name='articlepublicnumber' /> 
                                      <attribute name='transactioncurrencyid' /> 
                                      <attribute name='filename' /> 
                                      <attribute name='documentbody' /> 
                                      <attribute name='annotationid' /> 
                                      <filter type='and' >  
                                        <condition attribute='objecttypecode' operator='eq' value='1' />  
                                      </filter>  
                                    </link-entity> 
                                <filter type='and' >
                                  <condition attribute='istitleattribute' operator='eq' value='1' />
                                </filter> 
                              </link-entity> 
                          <filter type='and' >  
                            <condition attribute='referencedattribute' operator='eq' value='" + incidentid.ToString() + @"' />  
                            <condition attribute='iscustomizable' operator='eq' value='1' />  
                          </filter>
                        </entity>
                      </fetch>";
                results = service.RetrieveMultiple(new FetchExpression(fetchaggregate));
                if (results != null && results.Entities != null && results.Entities.Count > 0)
                {
                    for (int i = 0; i < results.Entities.Count; i++)
                    {
                        PowerHierarchy newhierarchy = new PowerHierarchy();
                        Entity entity = results.Entities[i];
                        // The child's ID is the row's own ID, while its name comes from the
                        // primaryentityattribute lookup.
                        Guid entityid = entity.Id;

                        // Get Display Name of the linked record
                        if (entity.Contains("primaryentityattribute"))
                        {
                            newhierarchy.DisplayName = ((EntityReference)entity["primaryentityattribute"]).Name;
                        }
                        newhierarchy.ID = entityid.ToString();
                        newhierarchy.Type = 2;
                        if (hierarchyStartPointID.Equals(entityid))
                        {
                            newhierarchy.IsStartPoint = true;
                        }
                        // primaryfound records that the case type record was among these rows, so
                        // it is not added a second time below.
                        if (primaryrecordid != Guid.Empty && primaryrecordid.Equals(entityid))
                        {
                            newhierarchy.IsPrimary = true;
                            primaryfound = true;
                        }

                        newhierarchy.TypeName = "knowledgearticle";
                        // Each article child is expanded while Counter is at most 3000. Because
                        // the counter is shared, an earlier deep branch can leave later siblings
                        // unexpanded.
                        if (Counter <= 3000)
                            newhierarchy.SubHierarchies = GetParentRecordDetails(entityid.ToString(), "knowledgearticle");
                        hierarchylist.Add(newhierarchy);
                    }

                }

                // When the case type points at a record that the query above did not return, it is
                // added as a primary article child, named from the lookup's Name and expanded the
                // same way.
                if (!primaryrecordid.Equals(Guid.Empty) && !primaryfound)
                {
                    PowerHierarchy newhierarchy = new PowerHierarchy();
                    newhierarchy.ID = primaryrecordid.ToString();
                    newhierarchy.DisplayName = currentname;
                    newhierarchy.Type = 2;
                    newhierarchy.TypeName = "knowledgearticle";
                    newhierarchy.IsPrimary = true;
                    newhierarchy.IsStartPoint = false;
                    // Uses the same 3000 limit as every other descent step.
                    if (Counter <= 3000)
                        newhierarchy.SubHierarchies = GetParentRecordDetails(primaryrecordid.ToString(), "knowledgearticle");
                    hierarchylist.Add(newhierarchy);
                }

                // For Incident only items
                if (typeName != "knowledgearticle")
                {
                    // This query runs for incident and product, that is for any type except
                    // knowledgearticle, so article nodes get no incident children from it.
                    string fetchol =
                        @"<fetch aggregate='false' > 
                              <entity name='entityname'>
                                <attribute name='primaryentityattribute'/> 
                                <attribute name='primaryattributename'/> 
                                <attribute name='referencedattribute'/> 
                                  <link-entity name='AttributeName' to='referencedentity' from='logicalname' alias='aa'> 
                                    <attribute name='name' /> 

                                    <filter type='and' > 
                                      <condition attribute='istitleattribute' operator='eq' value='1' /> 
                                    </filter> 
                                  </link-entity> 
                                <filter type='and' > 
                                  <condition attribute='referencedattribute' operator='eq' value='" + incidentid.ToString() + @"' /> 
                                  <condition attribute='iscustomizable' operator='eq' value='1' /> 
                                </filter>
                                <order attribute='primaryentityattribute' /> 
                              </entity>
                            </fetch>";
                    results = service.RetrieveMultiple(new FetchExpression(fetchol));
                    if (results != null && results.Entities != null && results.Entities.Count > 0)
                    {
                        for (int i = 0; i < results.Entities.Count; i++)
                        {
                            PowerHierarchy newhierarchy = new PowerHierarchy();
                            Entity entity = results.Entities[i];
                            // As with the article rows, the ID is the row's own ID and the name
                            // comes from the lookup.
                            Guid entityid = entity.Id;
                            // Get Display Name of the linked record
                            if (entity.Contains("primaryentityattribute"))
                            {
                                newhierarchy.DisplayName = ((EntityReference)entity["primaryentityattribute"]).Name;
                            }
                            newhierarchy.ID = entityid.ToString();

                            if (hierarchyStartPointID.Equals(entityid))
                            {
                                newhierarchy.IsStartPoint = true;
                            }
                            // These children are always incident nodes and are never flagged
                            // primary in this loop.
                            newhierarchy.Type = 1;

                            newhierarchy.TypeName = "incident";
                            // Each incident child is expanded as an incident, so it runs the case
                            // type lookup and both child queries again for its own ID.
                            if (Counter <= 3000)
                                newhierarchy.SubHierarchies = GetParentRecordDetails(entityid.ToString(), "incident");
                            hierarchylist.Add(newhierarchy);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            // The returned list holds relationship nodes first, then article children, then the
            // added primary article if there is one, then incident children.
            return hierarchylist;
        }
    }
}
