/*
 * Holds a linked resource's identifier, mapped to the member name "identifier".
 */
using System.Runtime.Serialization;

namespace ObriRo.Worker.ZvmRestApi.DataContracts
{
    [DataContract]
    public class ResourceLink
    {
        [DataMember(Name = "identifier")]
        public string? Identifier { get; set; }
    }
}
