/*
 * Major version values; current, first and oldest compatible all equal 1.
 */
namespace ObriRo.Enums;

public enum VraBinMajorVersion_SR
{
    VER_MAJOR = 1,
    FIRST_VERSION = 1,
    OLDEST_COMPATIBLE = 1
}
