/*
 * Lists VRA binary version numbers as long constants in ascending order and decides whether
 * another VRA's version is compatible. Compatibility checks only a lower bound, the oldest
 * compatible version, and can be switched off entirely through a Tweaks flag.
 */
namespace ObriRo.Common;

public class VraVersionsConsts
{
    //
    // Official builds
    //
    public const long VraBinVersion_Xeme = 0x100050000;
    /// <summary>
    /// Each entry is numerically greater than the one before, so comparing values also compares
    /// release order.
    /// </summary>
    public const long VraBinVersion_Yak = 0x100060000;
    public const long VraBinVersion_Zebra = 0x100070000;
    public const long VraBinVersion_Amber = 0x100080000;
    public const long VraBinVersion_Corkite = 0x100090000;
    public const long VraBinVersion_Diamond = 0x1000a0000;
	
    public const long VraBinVersion_Halite = 0x1000b0000;
    public const long VraBinVersion_Lapis = 0x1000c0000;
    public const long VraBinVersion_PearlU5 = 0x1000c0005;
	public const long VraBinVersion_Xenotime = 0x1000d0000;
    public const long VraBinVersion_Athena = 0x1000e0000;

    public const long VraBinVersion_Balvenie = 0x1000f0000;
	public const long VraBinVersion_BalvenieU1 = 0x1000f0001;

    public const long VraBinVersion_Cardhu = 0x100100000;
    public const long VraBinVersion_Dalmore = 0x100110000;
	public const long VraBinVersion_DalmoreU3 = 0x100110003;
    public const long VraBinVersion_Eaglerare = 0x100120000;
    public const long VraBinVersion_EaglerareU1 = 0x100120001;
    public const long VraBinVersion_Finlaggan = 0x100130000;

	public const long VraBinVersion_Glenlivet = 0x100140000;
    public const long VraBinVersion_Hibiki = 0x100150000;
	public const long VraBinVersion_HibikiU1 = 0x100150001;
	public const long VraBinVersion_Islay = 0x100160000;
	public const long VraBinVersion_IslayU1 = 0x100160001;
	public const long VraBinVersion_IslayU2 = 0x100160002;
	
	public const long VraBinVersion_Jameson = 0x100170000;
	
	public const long VraBinVersion_Knobcreek = 0x100180000;
	
	public const long VraBinVersion_Lagavulin = 0x100190000;


    //
    // Boundaries
    //
	public static long VraBinVersion_OldestCompatible = VraBinVersion_Knobcreek;
    /// <summary>
    /// Static fields rather than constants, so IsCompatible compares against whatever value they
    /// hold when it runs; LatestVersion is not used by IsCompatible.
    /// </summary>
    public static long VraBinVersion_LatestVersion = VraBinVersion_Lagavulin;

    public static bool IsCompatible(long otherVraBinVersion)
    {
        if (Tweaks.SkipVraCompatibilityValidation)
        {
            return true;
        }

        // Only the lower bound is checked: Jameson (0x100170000) is below Knobcreek (0x100180000)
        // and fails, while Lagavulin and any higher value pass.
        if (otherVraBinVersion < VraBinVersion_OldestCompatible)
        {
            return false;
        }

        return true;
    }

}
