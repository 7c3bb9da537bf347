using System.Runtime.InteropServices;

namespace Valdano.IPC
{
	/// <summary>
	/// A Control frame: the header followed by the control request, with no payload.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct IpcControlMessage
	{
		public IpcMessage BaseMessage;
		public IpcControlMessageType ControlMessage;
	}
}
