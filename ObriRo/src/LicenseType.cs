/*
 * License type codes; the value 3 is skipped, so they run 1, 2, 4, 5, 6, 7.
 */
namespace ObriRo
{
    public enum LicenseType
    {
        Trial = 1,
        VmLimit = 2,
        Cloud = 4,
        AutoTrial = 5,
        ZCA = 6,
        VssAgent = 7,
    }
}
