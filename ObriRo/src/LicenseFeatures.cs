/*
 * Bit flags stored in a ushort that combine with |. All sets all 16 bits, including the eight that
 * have no name.
 */
using System;

namespace ObriRo
{
    [Flags]
    public enum LicenseFeatures : ushort
    {
        None = 0,
        OneToMany = 1 << 0,
        PublicCloud = 1 << 1,
        ZCM = 1 << 2,
        CrossReplication = 1 << 3,
        VCD = 1 << 4,
        LTR = 1 << 5,
        OfflineAllowed = 1 << 6,
        VSS = 1 << 7,
        All = ushort.MaxValue,
    }
}
