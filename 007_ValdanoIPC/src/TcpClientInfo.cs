using System;
using System.Net.Sockets;
using Valdano.Utility.Log;
using Valdano.IPC.Channels;

namespace Valdano.IPC
{
	/// <summary>
	/// Service-side record of a client connected to ServerTcpChannel. Frames to the client are
	/// written to the same socket the client's frames arrive on.
	/// </summary>
	public class TcpClientInfo : IpcClientInfo
	{
		private object clientLockObj = new object();
		private NetworkStream _stream;

		#region Constructors
		internal TcpClientInfo(Guid clientGuid, NetworkStream stream)
		{
			ClientGuid = clientGuid;
			_stream = stream;
		}
		#endregion Constructors

		#region IDisposable Members
		private bool _alreadyDisposed;
		protected override void Dispose(bool isDisposing)
		{
			if (_alreadyDisposed)
			{
				return;
			}
			if (isDisposing)
			{
				_alreadyDisposed = true;
				_stream.Close();
			}
			base.Dispose(isDisposing);
		}
		#endregion

		#region Public Method
		override public void SendSyncResponse(ref IpcMessage syncRequest, ref byte[] syncMsgResponse)
		{
			if (syncRequest.MessageType != IpcMessageType.SyncronousRequest)
			{
				throw new Exception("We can only response to a syncronous request");
			}
			using (SyncronousResponse syncResp = new SyncronousResponse(syncMsgResponse, syncRequest.MessageId, ClientGuid))
			{
				Send(syncResp);
			}
		}

		override public void SendAsyncMessage(ref byte[] msg)
		{
			if (msg == null)
			{
				throw new ArgumentNullException("msg");
			}
			using (AsyncronousRequest asyncMsg = new AsyncronousRequest(msg, Guid.Empty, 0))
			{
				Send(asyncMsg);
			}
		}
		#endregion // Public Method

		/// <summary>
		/// One frame per write, under the lock, so frames of two threads never mix. A failed write
		/// is only logged: the channel's read of this socket ends too and reports the disconnect.
		/// </summary>
		private void Send(IToBytes toBytes)
		{
			byte[] msgBytes = toBytes.ToBytes();
			lock (clientLockObj)
			{
				if (_alreadyDisposed)
				{
					Logging.Add("Attempted to send a message on a disposed object", MessageLevel.MessageError);
					return;
				}
				try
				{
					_stream.Write(msgBytes, 0, msgBytes.Length);
				}
				catch (Exception ex)
				{
					Logging.Add(ex);
				}
			}
		}
	}
}
