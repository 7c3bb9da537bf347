using System;
using System.Runtime.InteropServices;

namespace Valdano.IPC
{
	/// <summary>
	/// Header at the start of every frame. MessageLength covers the whole frame, header included,
	/// so a reader cuts a byte stream into frames by it.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct IpcMessage
	{
		public static readonly int SizeOf = Marshal.SizeOf(typeof(IpcMessage));

		public int MessageLength;
		public IpcMessageType MessageType;
		public Guid OriginatingGuid;
		/// <summary>
		/// A synchronous response carries the id of the request it answers; other frames carry 0.
		/// </summary>
		public int MessageId;
	}
}
