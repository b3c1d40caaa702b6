/*
 * Wraps a list of reading-pane configuration entities as the single serialized member of a data
 * contract.
 */
using TelriNia.Xrm.PowerPack.ReadingPane;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace TelriNia.Xrm.PowerPack.PowerHierarchy.Extensions
{
    [DataContract]
    public class ConfigSave
    {
        [DataMember]
        public List<ConfigEntity> Pane { get; set; }
    }
}
