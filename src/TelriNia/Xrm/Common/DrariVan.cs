using System.Runtime.Serialization;

namespace TelriNia.Xrm.Common
{
    [DataContract]
    public abstract class DrariVan : POExtension
    {
    }
}
