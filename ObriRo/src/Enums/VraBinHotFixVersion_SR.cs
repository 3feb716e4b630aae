/*
 * Hot-fix version values; current, first and oldest compatible all equal 0.
 */
namespace ObriRo.Enums;

public enum VraBinHotFixVersion_SR
{
    VER_HOT_FIX = 0,
    FIRST_VERSION = 0,
    OLDEST_COMPATIBLE = 0
}
