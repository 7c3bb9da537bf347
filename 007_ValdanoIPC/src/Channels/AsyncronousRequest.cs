/*
 * Builds a frame of the asynchronous-request type, which is written to a channel with no response
 * awaited.
 */
using System;

namespace Valdano.IPC.Channels
{
	/// <summary>
	/// A frame that no one waits to have answered.
	/// </summary>
	public class AsyncronousRequest : IToBytes, IDisposable
	{
		private IpcMessage _message;
		private byte[] _payload;

		public AsyncronousRequest(byte[] payload, Guid originatingGuid, int messageId)
		{
			_message.MessageType = IpcMessageType.AsyncronousRequest;
			_message.OriginatingGuid = originatingGuid;
			_message.MessageId = messageId;
			_payload = payload;
		}

		public byte[] ToBytes()
		{
			// The shared writer sets MessageLength to header size plus payload length; after
			// Dispose the payload is null, so only the header is written.
			return SyncronousRequest.ToBytes(ref _message, _payload);
		}

		public void Dispose()
		{
			_payload = null;
		}
	}
}
