/*
 * Describes the fixed binary records exchanged with a boot loader. The requests write or read
 * memory, run code at a vector with four arguments, or write, read or erase flash. The
 * confirmations carry an event context and a cause code. Each struct computes its marshaled byte
 * size once with Marshal.SizeOf and keeps it in a static SizeOf field.
 */
using System.Runtime.InteropServices;
using Valdano.Utility.Log;
using Valdano.Wireless.API.Ultrawideband;
using Valdano.Wireless.API.Ultrawideband.Classes;
using Valdano.ElfToAlf;

namespace Valdano.Wireless.SDK.Ultrawideband.Flash {
  /// <summary>
  /// Every request struct starts with a context byte and three reserved bytes. Under C#'s default
  /// sequential struct layout, its 32-bit fields therefore begin at offset 4, and address plus size
  /// make this a 12-byte record.
  /// </summary>
  struct DC_Boot_Write_Req {
    public byte command_context;
    public byte reserved_1;
    public ushort reserved_2;
    public uint address;
    public uint size;

    public static readonly int SizeOf = Marshal.SizeOf(typeof(DC_Boot_Write_Req));
  }

  struct DC_Boot_Read_Req {
    public byte command_context;
    public byte reserved_1;
    public ushort reserved_2;
    public uint address;
    public uint size;

    public static readonly int SizeOf = Marshal.SizeOf(typeof(DC_Boot_Read_Req));
  }

  /// <summary>
  /// The vector word and four argument words follow the 4-byte prefix, so this request is 24 bytes.
  /// </summary>
  struct DC_Boot_Run_Req {
    public byte command_context;
    public byte reserved_1;
    public ushort reserved_2;
    public uint vector;
    public uint arg0;
    public uint arg1;
    public uint arg2;
    public uint arg3;

    public static readonly int SizeOf = Marshal.SizeOf(typeof(DC_Boot_Run_Req));
  }

  struct DC_Boot_Write_Flash_Req {
    public byte command_context;
    public byte reserved_1;
    public ushort reserved_2;
    public uint offset;
    public uint size;

    public static readonly int SizeOf = Marshal.SizeOf(typeof(DC_Boot_Write_Flash_Req));
  }

  struct DC_Boot_Read_Flash_Req {
    public byte command_context;
    public byte reserved_1;
    public ushort reserved_2;
    public uint offset;
    public uint size;

    public static readonly int SizeOf = Marshal.SizeOf(typeof(DC_Boot_Read_Flash_Req));
  }

  /// <summary>
  /// After the 4-byte prefix only a sector number follows, so this record is 8 bytes.
  /// </summary>
  struct DC_Boot_Erase_Flash_Req {
    public byte command_context;
    public byte reserved_1;
    public ushort reserved_2;
    public uint sector;

    public static readonly int SizeOf = Marshal.SizeOf(typeof(DC_Boot_Erase_Flash_Req));
  }

  struct DC_Boot_Write_Cfm {
    public byte event_context;
    public CauseCodes cause;
    public ushort reserved_1;

    public static readonly int SizeOf = Marshal.SizeOf(typeof(DC_Boot_Write_Cfm));
  }

  struct DC_Boot_Read_Flash_Cfm {
    public byte event_context;
    public CauseCodes cause;
    public ushort reserved_1;
    public uint size;

    public static readonly int SizeOf = Marshal.SizeOf(typeof(DC_Boot_Read_Flash_Cfm));
  }

}
