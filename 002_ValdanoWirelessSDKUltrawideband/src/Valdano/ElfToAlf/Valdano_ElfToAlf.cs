/*
 * Defines enums for product models, radio chips, vendors, image format versions and MCU chips. The
 * product-model and radio-chip enums are bit flags, so several values can be OR-ed into one mask.
 * Display text for product models comes from each member's Description attribute rather than from
 * its name.
 */
using System;
using System.ComponentModel;
namespace Valdano.ElfToAlf
{
    /// <summary>
    /// Supported product models.
    /// </summary>
    [Flags]
    public enum ValdanoProductModel : ulong
    {
        /// <summary>
        /// Zero is the empty mask and the default value. Enum.HasFlag(INVALID) returns true for
        /// every value, so test for this member with equality instead.
        /// </summary>
        [Description("INVALID")]
        INVALID = 0x00000000,
        [Description("AL5604")]
        AL5604 = 0x00000001,
        [Description("AL5605")]
        AL5605 = 0x00000002,
        /// <summary>
        /// Description text uses hyphens where member names use underscores: AL5606_00.ToString()
        /// yields "AL5606_00", while its attribute holds "AL5606-00". Code that matches model text
        /// must read the attribute.
        /// </summary>
        [Description("AL5606-00")]
        AL5606_00 = 0x00000004,
        [Description("AL5606-01")]
        AL5606_01 = 0x00000008,
        [Description("AL5614-HWA")]
        AL5614_HWA = 0x00000010,
        [Description("AL5614-MSD")]
        AL5614_MSD = 0x00000020,
        [Description("AL5612")]
        AL5612 = 0x00000040,
        [Description("AL5620-GA")]
        AL5620_GA = 0x00000080,
        [Description("AL5621-00")]
        AL5621_00 = 0x00000100,
        [Description("AL5621-DWA")]
        AL5621_DWA = 0x00000200,
        [Description("AL5621-GA")]
        AL5621_GA = 0x00000400,
        [Description("AL5705")]
        AL5705 = 0x00000800,
        [Description("AL5708")]
        AL5708 = 0x00001000,
        [Description("AL5720-GA")]
        AL5720_GA = 0x00002000,
        [Description("AL5721-00")]
        AL5721_00 = 0x00004000,
        [Description("AL5721-DWA")]
        AL5721_DWA = 0x00008000,
        [Description("AL5721-GA")]
        AL5721_GA = 0x00010000,
        [Description("AL5722")]
        AL5722 = 0x00020000,
        [Description("AL6604")]
        AL6604 = 0x00040000,
        [Description("AL5621-MSD")]
        AL5721_MSD = 0x00080000,
        [Description("AL5614-DWA")]
        AL5614_DWA = 0x00100000,
        [Description("AL5616")]
        AL5616 = 0x00200000,
        [Description("AL5730")]
        AL5730 = 0x00400000,
        [Description("AL5731")]
        AL5731 = 0x00800000,
        [Description("AL5745")]
        AL5745 = 0x01000000,
        [Description("AL5750")]
        AL5750 = 0x02000000,
        [Description("AL5615_WLP")]
        AL5615_WLP = 0x04000000,
        [Description("AL5616_WLP")]
        AL5616_WLP = 0x08000000,
        [Description("AL5615_WLP_E2E")]
        AL5615_WLP_E2E = 0x10000000,
        [Description("AL5616_WLP_E2E")]
        AL5616_WLP_E2E = 0x20000000,
        /// <summary>
        /// This is bit 30, the highest bit in use; bits 31 to 63 of the ulong are free for new
        /// models.
        /// </summary>
        [Description("AL6301_WLP_E2E")]
        AL6301_WLP_E2E = 0x40000000,
    }
    /// <summary>
    /// Supported radio chips.
    /// </summary>
    [Flags]
    public enum ValdanoUltrawidebandChip : uint
    {
        Unknown = 0x00,
        Valdano5300 = 0x01,
        Valdano5301 = 0x02,
        /// <summary>
        /// 0x03 is Valdano5300 (0x01) OR Valdano5301 (0x02), so this value matches either chip in a
        /// flag test.
        /// </summary>
        Valdano530x = 0x03,
        Valdano5350 = 0x04,
        Valdano6301 = 0x08,
        Valdano7350 = 0x10,
    }
    /// <summary>
    /// Known vendors.
    /// </summary>
    public enum ValdanoVendors : int
    {
        Valdano = 0,
        Solvimex = 1,
        BelteNo = 2,
        Dell = 3,
        Peldatix = 4,
    }
    /// <summary>
    /// Image format versions.
    /// </summary>
    public enum AlfVersion : ushort
    {
        /// <summary>
        /// Zero makes Invalid the value of any AlfVersion field that is never assigned.
        /// </summary>
        Invalid = 0,
        AlfVersion1 = 1,
        AlfVersion2 = 2,
    }
    /// <summary>
    /// Supported MCU chips.
    /// </summary>
    public enum SilabsChip : int
    {
        /// <summary>
        /// Zero makes None the default for an unassigned field.
        /// </summary>
        None = 0,
        F326 = 1,
        F340 = 2,
    }
}
