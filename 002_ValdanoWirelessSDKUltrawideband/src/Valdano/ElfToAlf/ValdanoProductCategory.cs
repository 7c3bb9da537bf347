/*
 * Byte-sized product category codes, with zero reserved for an unknown category.
 */
namespace Valdano.ElfToAlf
{
    public enum ValdanoProductCategory : byte
    {
        UNKNOWN = 0,
        BRIDGE_MSD = 1,
        BRIDGE = 2,
        DWA = 3,
        WHCI = 4,
        HWA = 5,
        RET = 6,
        DUALROLE = 7,
        WLP = 8,
        WLP_E2E = 9,
    }
}
