namespace ObriRo
{
    /// <summary>
    /// Hypervisor types supported by ZENRITO.
    /// </summary>
    public enum PlatformType
    {
        /// <summary>
        /// Explicit values, since a stored number maps back to the platform.
        /// </summary>
        VCenter = 0,
        Azure = 1,
        AWS = 2,
        HyperV = 3,
        ESXi = 4
    }
}
