using System;

namespace Valdano.IPC.Channels
{
	/// <summary>
	/// The answer to a SyncronousRequest. The service builds it with the request's MessageId; the
	/// client wraps the received payload in it.
	/// </summary>
	public class SyncronousResponse : IToBytes, IDisposable
	{
		private IpcMessage _message;
		private byte[] _payload;

		public SyncronousResponse(byte[] payload)
		{
			_message.MessageType = IpcMessageType.SyncronousResponse;
			_payload = payload;
		}

		public SyncronousResponse(byte[] payload, int messageId, Guid clientGuid)
			: this(payload)
		{
			_message.MessageId = messageId;
			_message.OriginatingGuid = clientGuid;
		}

		public byte[] Payload
		{
			get { return _payload; }
		}

		public byte[] ToBytes()
		{
			return SyncronousRequest.ToBytes(ref _message, _payload);
		}

		public void Dispose()
		{
		}
	}
}
