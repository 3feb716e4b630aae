/*
 * Upgrade request body carrying the identifiers to upgrade, under member name VraIdentifiers.
 */
using System.Runtime.Serialization;

namespace ObriRo.Worker.ZvmRestApi.DataContracts
{
    [DataContract]
    class UpgradeVrasDataApi
    {
        [DataMember]
        public string[] VraIdentifiers { get; set; }
    }
}
