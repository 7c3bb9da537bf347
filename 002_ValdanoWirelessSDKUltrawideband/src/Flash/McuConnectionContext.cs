/*
 * Byte-packed records for connection contexts read from an MCU: the F326 form holds one CHID, CDID
 * and CK set plus a flags word, and the F340 form holds two sets. Pack = 1 removes padding, so
 * each SizeOf is exactly the sum of its field sizes. McuHelper sets a limit of eight contexts.
 */
using System;
using System.Runtime.InteropServices;
using Valdano.Wireless.API.Ultrawideband;

namespace Valdano.Wireless.SDK.Ultrawideband.Flash {
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  struct McuConnectionContextF326 {
    public WusbRadioId CHID;
    public WusbRadioId CDID;
    public WusbRadioId CK;

    public uint Flags;

    public static readonly int SizeOf = Marshal.SizeOf(typeof(McuConnectionContextF326));
  }

  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  struct McuConnectionContextF340 {
    public WusbRadioId CHID0;
    public WusbRadioId CDID0;
    public WusbRadioId CK0;

    public WusbRadioId CHID1;
    public WusbRadioId CDID1;
    public WusbRadioId CK1;

    public uint Flags;

    public static readonly int SizeOf = Marshal.SizeOf(typeof(McuConnectionContextF340));
  }

  public static class McuHelper {
    public static readonly int MaximumNumberOfConnectionContexts = 8;
  }
}
