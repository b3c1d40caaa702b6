/*
 * Holds one node of a record hierarchy: display text, identifiers, flags and markup, plus two
 * child lists, sub-hierarchies and relationships. A tree is built by nesting instances.
 */
using System.Collections.Generic;

namespace TelriNia.Xrm.PowerPack.PowerHierarchy.Extensions
{
    public class PowerHierarchy
    {
        /// <summary>
        /// The string fields start empty rather than null, and type starts at 0.
        /// </summary>
        private string displayName = "";
        private string id = "";
        private int type = 0;
        private string typeName = "";
        private string img = "";
        private bool isPrimary = false;
        private bool isStartPoint = false;

        /// <summary>
        /// Both child lists start empty, so callers can add to them without null checks; the
        /// setters can still replace them with any list, including null.
        /// </summary>
        private List<PowerHierarchy> subHerarchies = new List<PowerHierarchy>();
        private List<PowerHierarchy> relationships = new List<PowerHierarchy>();

        private string relationshipName = "";

        private string hierHTML = "";
        private string removeRelID = "";

        public string DisplayName
        {
            get { return displayName; }
            set { displayName = value; }
        }

        public string ID
        {
            get { return id; }
            set { id = value; }
        }

        public int Type
        {
            get { return type; }
            set { type = value; }
        }

        public string TypeName
        {
            get { return typeName; }
            set { typeName = value; }
        }

        public string Image
        {
            get { return img; }
            set { img = value; }
        }

        public bool IsPrimary
        {
            get { return isPrimary; }
            set { isPrimary = value; }
        }

        public bool IsStartPoint
        {
            get { return isStartPoint; }
            set { isStartPoint = value; }
        }

        public string RemoveRelationEntityID
        {
            get { return removeRelID; }
            set { removeRelID = value; }
        }

        public List<PowerHierarchy> SubHierarchies
        {
            get { return subHerarchies; }
            set { subHerarchies = value; }
        }

        public List<PowerHierarchy> Relationships
        {
            get { return relationships; }
            set { relationships = value; }
        }

        public string RelationshipName
        {
            get { return relationshipName; }
            set { relationshipName = value; }
        }

        /// <summary>
        /// There is no setter, and the getter always returns the same format text with a {0}
        /// placeholder; for example, String.Format(ItemOnClick, "42") gives
        /// PowerPopOut.Launch('42');
        /// </summary>
        public string ItemOnClick
        {
            get { return "PowerPopOut.Launch('{0}');"; }
        }

        /// <summary>
        /// Unlike the other properties, this one is named in lower camel case; it reads and writes
        /// hierHTML.
        /// </summary>
        public string hierarchyHTML
        {
            get { return hierHTML; }
            set { hierHTML = value; }
        }
    }
}
