/*
 * Data contract types exchanged with the reading pane client. Record holds one item's subject,
 * body, regarding link, labels and notes. Its strings start out empty and its collections and
 * Regarding start out as new objects, so a fresh Record serializes without nulls.
 * RetrieveConfigResponse and RetrieveRecordResponse wrap a result with a Success flag and an
 * ErrorMessage. Their setters are internal, so only code in this assembly fills them.
 */
using System;
using System.Collections.Generic;

namespace TelriNia.Xrm.PowerPack.ReadingPane
{
    /// <summary>
    /// A fresh instance starts with empty strings, empty lists and a new Regarding, so readers need
    /// no null checks unless a caller assigns null.
    /// </summary>
    [System.Runtime.Serialization.DataContract()]
    public class Record
    {
        public Record()
        {
        }
        #region Fields

        private Guid _ObjectId = default(Guid);
        private string _EntityName = "";
        private string _Subject = "";
        /// <summary>
        /// A new Regarding is created rather than null, so Record.Regarding can be read directly.
        /// Its own strings are still null.
        /// </summary>
        private Regarding _Regarding = new Regarding();
        /// <summary>
        /// Label and note lists start out empty. Callers add to them or replace them through the
        /// setters.
        /// </summary>
        private System.Collections.Generic.List<LabelItem> _Labels = new List<LabelItem>();
        private string _Body = "";
        private List<NoteItem> _Notes = new List<NoteItem>();
        #endregion
        #region Properties

        [System.Runtime.Serialization.DataMemberAttribute()]
        public Guid ObjectId
        {
            get
            {
                return _ObjectId;
            }
            set
            {
                _ObjectId = value;
            }
        }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string EntityName
        {
            get
            {
                return _EntityName;
            }
            set
            {
                _EntityName = value;
            }
        }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Subject
        {
            get
            {
                return _Subject;
            }
            set
            {
                _Subject = value;
            }
        }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public Regarding Regarding
        {
            get
            {
                return _Regarding;
            }
            set
            {
                _Regarding = value;
            }
        }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Collections.Generic.List<LabelItem> Labels
        {
            get
            {
                return _Labels;
            }
            set
            {
                _Labels = value;
            }
        }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Body
        {
            get
            {
                return _Body;
            }
            set
            {
                _Body = value;
            }
        }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public List<NoteItem> Notes
        {
            get
            {
                return _Notes;
            }
            set
            {
                _Notes = value;
            }
        }
        #endregion
    }
    /// <summary>
    /// Unlike Record, the string fields here default to null and Type defaults to 0, so an unset
    /// Regarding serializes with null names.
    /// </summary>
    [System.Runtime.Serialization.DataContract()]
    public class Regarding
    {
        public Regarding()
        {
        }
        #region Fields

        private Guid _ID = default(Guid);
        private int _Type = 0;
        private string _TypeName = null;
        private string _Name = null;
        #endregion
        #region Properties

        [System.Runtime.Serialization.DataMemberAttribute()]
        public Guid ID
        {
            get { return _ID; }
            set { _ID = value; }
        }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int Type
        {
            get { return _Type; }
            set { _Type = value; }
        }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string TypeName
        {
            get { return _TypeName; }
            set { _TypeName = value; }
        }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }
        #endregion
    }
    /// <summary>
    /// Success starts false. EntityConfigList has no initializer, so it serializes as null unless
    /// code in this assembly assigns a list.
    /// </summary>
    [System.Runtime.Serialization.DataContract()]
    public class RetrieveConfigResponse
    {
        public RetrieveConfigResponse()
        {
        }
        #region Request Fields
        #endregion
        #region Response Fields

        private bool _Success = false;
        //If error occurred, this will be filled.
        private string _ErrorMessage = null;
        //If no error occurred, this will be filled in.
        private List<ConfigEntity> _EntityConfigList;
        #endregion
        #region Request Properties
        #endregion
        #region Response Properties

        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool Success
        {
            get { return _Success; }
            // The internal setter lets external callers read the flag but only code in this
            // assembly set it.
            internal set { _Success = value; }
        }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ErrorMessage
        {
            get { return _ErrorMessage; }
            internal set { _ErrorMessage = value; }
        }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public List<ConfigEntity> EntityConfigList
        {
            get { return _EntityConfigList; }
            internal set { _EntityConfigList = value; }
        }
        #endregion
    }
    /// <summary>
    /// Success starts false and Record starts null, so a response that is never filled reads as a
    /// failure with no record.
    /// </summary>
    [System.Runtime.Serialization.DataContract()]
    public class RetrieveRecordResponse
    {
        public RetrieveRecordResponse()
        {
        }
        #region Request Fields
        #endregion
        #region Response Fields

        private bool _Success = false;
        //If error occurred, this will be filled.
        private string _ErrorMessage = null;
        //If no error occurred, this will be filled in.
        private Record _Record;
        /// <summary>
        /// The notes fields default to null, zero and false, so a response that never sets them
        /// carries no notes information.
        /// </summary>
        private string _NotesMessage = null;
        private int _NotesRetrieveCount = 0;
        private int _NotesTotalRecordCount = 0;
        private bool _NotesTotalRecordCountLimitExceeded = false;
        #endregion
        #region Request Properties
        #endregion
        #region Response Properties

        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool Success
        {
            get { return _Success; }
            internal set { _Success = value; }
        }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ErrorMessage
        {
            get { return _ErrorMessage; }
            internal set { _ErrorMessage = value; }
        }
        /// <summary>
        /// Null until assigned, even though a new Record would itself have non-null defaults.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public Record Record
        {
            get { return _Record; }
            internal set { _Record = value; }
        }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string NotesMessage
        {
            get { return _NotesMessage; }
            internal set { _NotesMessage = value; }
        }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int NotesRetrieveCount
        {
            get { return _NotesRetrieveCount; }
            internal set { _NotesRetrieveCount = value; }
        }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int NotesTotalRecordCount
        {
            get { return _NotesTotalRecordCount; }
            internal set { _NotesTotalRecordCount = value; }
        }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool NotesTotalRecordCountLimitExceeded
        {
            get { return _NotesTotalRecordCountLimitExceeded; }
            internal set { _NotesTotalRecordCountLimitExceeded = value; }
        }
        #endregion
    }
}
