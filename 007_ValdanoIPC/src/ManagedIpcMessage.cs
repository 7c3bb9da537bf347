using System;

namespace Valdano.IPC
{
	/// <summary>
	/// One received frame: a copy of its header and of the payload that follows the header.
	/// </summary>
	public class ManagedIpcMessage : IDisposable
	{
		private IpcMessage _ipcMessage;
		private byte[] _payload;

		/// <summary>
		/// The frame starts at offset in buffer and is header.MessageLength bytes long.
		/// </summary>
		public ManagedIpcMessage(ref IpcMessage header, int offset, ref byte[] buffer)
		{
			_ipcMessage = header;
			_payload = new byte[header.MessageLength - IpcMessage.SizeOf];
			Buffer.BlockCopy(buffer, offset + IpcMessage.SizeOf, _payload, 0, _payload.Length);
		}

		public IpcMessage IpcMessage
		{
			get { return _ipcMessage; }
		}

		public IpcMessageType MessageType
		{
			get { return _ipcMessage.MessageType; }
		}

		public int MessageId
		{
			get { return _ipcMessage.MessageId; }
		}

		public byte[] Payload
		{
			get { return _payload; }
		}

		public void Dispose()
		{
			_payload = null;
		}
	}
}
