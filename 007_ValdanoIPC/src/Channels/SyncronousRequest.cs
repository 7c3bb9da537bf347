using System;
using Valdano.Utility.WindowsAPI;

namespace Valdano.IPC.Channels
{
	/// <summary>
	/// A frame whose sender waits for the SyncronousResponse that carries the same MessageId.
	/// </summary>
	public class SyncronousRequest : IToBytes, IDisposable
	{
		private IpcMessage _message;
		private byte[] _payload;

		public SyncronousRequest(byte[] payload, Guid originatingGuid, int messageId)
		{
			_message.MessageType = IpcMessageType.SyncronousRequest;
			_message.OriginatingGuid = originatingGuid;
			_message.MessageId = messageId;
			_payload = payload;
		}

		public IpcMessage Message
		{
			get { return _message; }
		}

		public byte[] ToBytes()
		{
			return ToBytes(ref _message, _payload);
		}

		/// <summary>
		/// The header, with MessageLength set to the frame's length, followed by the payload.
		/// </summary>
		internal static byte[] ToBytes(ref IpcMessage message, byte[] payload)
		{
			int payloadLength = payload == null ? 0 : payload.Length;
			message.MessageLength = IpcMessage.SizeOf + payloadLength;
			byte[] frame = new byte[message.MessageLength];
			Buffer.BlockCopy(MarshalHelper.StructureToByteArray(message), 0, frame, 0, IpcMessage.SizeOf);
			if (payloadLength > 0)
			{
				Buffer.BlockCopy(payload, 0, frame, IpcMessage.SizeOf, payloadLength);
			}
			return frame;
		}

		public void Dispose()
		{
			_payload = null;
		}
	}
}
