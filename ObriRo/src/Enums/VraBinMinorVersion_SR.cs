/*
 * Minor version values: the current one is 25 (LAGAVULIN), the oldest compatible is 24
 * (KNOBCREEK), and the first is 5 (XEME). Named releases run from 5 to 25, and UNKNOWN is 0.
 */
namespace ObriRo.Enums;

public enum VraBinMinorVersion_SR
{
    VER_MINOR = 25,
    UNKNOWN = 0,
    FIRST = 5,
    OLDEST_COMPATIBLE = 24,
    XEME = 5,
    YAK = 6,
    ZEBRA = 7,
    AMBER = 8,
    CORKITE = 9,
    DIAMOND = 10,
    HALITE = 11,
    LAPIS = 12,
    QUARTZ = 13,
    ATHENA = 14,
    BALVENIE = 15,
    CARDHU = 16,
    DALMORE = 17,
    EAGLERARE = 18,
    FINLAGGAN = 19,
    GLENLIVET = 20,
    HIBIKI = 21,
    ISLAY = 22,
    JAMESON = 23,
    KNOBCREEK = 24,
    LAGAVULIN = 25
}
