/*
 * Lists the VRA states exchanged with the REST API. Each member is serialized by its own name
 * because no value is given, so renaming a member changes what is sent on the wire.
 */
using System.Runtime.Serialization;

namespace ObriRo.Worker.ZvmRestApi.DataContracts
{
    [DataContract]
    public enum VraStatusApi
    {
        [EnumMember]
        Installed,
        [EnumMember]
        UnsupportedEsxVersion,
        [EnumMember]
        NotInstalled,
        [EnumMember]
        Installing,
        [EnumMember]
        Removing,
        [EnumMember]
        InstallationError,
        [EnumMember]
        HostPasswordChanged,
        [EnumMember]
        UpdatingIpSettings,
        [EnumMember]
        DuringChangeHost,
        [EnumMember]
        HostInMaintenanceMode,
        [EnumMember]
        HostEnteringMaintenanceMode
    }

}
