/*
 * Data contracts for the reading pane that cross the JSON boundary. ConfigEntity, with its list of
 * ConfigAttribute, arrives inside ReadingPaneQuery and tells the retrieval which entity and fields
 * to use. LabelItem is a name/value pair, and NoteItem describes a note or attachment.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.ReadingPane
{
    [DataContract]
    public class ConfigAttribute
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string Label { get; set; }
        [DataMember]
        public int DisplayOrder { get; set; }
    }
    
    [DataContract]
    public class ConfigEntity
    {
        [DataMember]
        public string EntityName { get; set; }
        [DataMember]
        public string SubjectAttribute { get; set; }
        [DataMember]
        public string RegardingAttribute { get; set; }
        [DataMember]
        public string BodyAttribute { get; set; }
        /// <summary>
        /// This deserializes to false when the JSON omits it.
        /// </summary>
        [DataMember]
        public bool IncludeNotes { get; set; }
        /// <summary>
        /// This stays null rather than an empty list when the JSON omits it.
        /// </summary>
        [DataMember]
        public List<ConfigAttribute> Attributes { get; set; }
    }
    
    [DataContract]
    public class LabelItem
    {
        [DataMember()]
        public string Name { get; set; }
        [DataMember()]
        public string Value { get; set; }
    }
    
    [DataContract]
    public class NoteItem
    {
        [DataMember]
        public Guid Id { get; set; }
        [DataMember]
        public string Title { get; set; }
        [DataMember]
        public string Note { get; set; }
        /// <summary>
        /// Dates and file size are carried as preformatted text, so they reach JSON consumers as
        /// given rather than in the serializer's DateTime encoding.
        /// </summary>
        [DataMember]
        public string CreatedOn { get; set; }
        [DataMember]
        public string CreatedBy { get; set; }
        [DataMember]
        public string ModifiedOn { get; set; }
        [DataMember]
        public string ModifiedBy { get; set; }
        [DataMember]
        public bool IsAttachment { get; set; }
        [DataMember]
        public string FileName { get; set; }
        [DataMember]
        public string FileSizeText { get; set; }
    }
}
