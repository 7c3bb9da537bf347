/*
 * Server-side record for one client. It writes synchronous responses and asynchronous messages
 * straight to the pipe named after that client's GUID, which Start connects to. Unlike the client
 * channel there is no queue, so each send is a blocking Write made under clientLockObj. When the
 * pipe reports it has closed, the base class raises ClientDisconnected to subscribers.
 */
using System;

using Valdano.Utility.Log;
using Valdano.Utility.WindowsAPI;
using Valdano.IPC.Channels;

namespace Valdano.IPC
{
	public class NamedPipeClientInfo : IpcClientInfo
	{
		private object clientLockObj = new object();
		
		private Win32NamedPipe _sendPipe = null;


		#region Constructors
		/// <summary>
		/// ChannelName is derived from the GUID stored here, which Start uses to find the client's
		/// pipe.
		/// </summary>
		internal NamedPipeClientInfo(Guid clientGuid)
		{
			string msg = String.Format("Server creating new ClientInfo: {0}",
				clientGuid.ToString());
			Logging.Add(msg, MessageLevel.MessageDebug);
			ClientGuid = clientGuid;
		}
		#endregion Constructors

		#region IDisposable Members
		~NamedPipeClientInfo()
		{
			Dispose(false);
		}

		private bool _alreadyDisposed;
		/// <summary>
		/// Closes the pipe first, then lets the base class clear registered GUIDs and the mutex.
		/// </summary>
		protected override void Dispose(bool isDisposing)
		{
			if (_alreadyDisposed)
			{
				return;
			}
			if (isDisposing)
			{
				// Dispose managed objects/references here
				_alreadyDisposed = true;

				Stop();
				clientLockObj = null;
			}
			base.Dispose(isDisposing);
		}
		#endregion

		#region Control
		public void Start()
		{
			string msg = String.Format("ClientInfo - Start: Open ClientInfo Channel: {0}",
				ClientGuid.ToString());
			Logging.Add(msg, MessageLevel.MessageDebug);



			if (String.IsNullOrEmpty(ChannelName))
			{
				throw new ArgumentException("Channel name must first be set");
			}

			OpenSendPipe();
		}

		public void Stop()
		{
			// Returns at once when no pipe is open, so repeated calls after the first do nothing.
			if (_sendPipe == null)
			{
				return;
			}
			try
			{
				_sendPipe.Close();
				_sendPipe.PipeClosed -= new EventHandler(_sendPipe_PipeClosed);
				_sendPipe.Dispose();
				_sendPipe = null;
			}
			catch (Exception ex)
			{
				Logging.Add(ex);

			}

		}
		#endregion // Control Client

		#region Public Method

		override public void SendSyncResponse(ref IpcMessage syncRequest, ref byte[] syncMsgResponse)
		{
			// Only a synchronous request can be answered; the response carries that request's
			// MessageId so the client's FindRequest can match it.
			if (syncRequest.MessageType != IpcMessageType.SyncronousRequest)
			{
				throw new Exception("We can only response to a syncronous request");
			}
			if (_alreadyDisposed)
			{
				Logging.Add("Attempted to send a syncronous response on a disposed object",
					MessageLevel.MessageError);
				return;
			}

			lock (clientLockObj)
			{
				using (SyncronousResponse syncResp = new SyncronousResponse(syncMsgResponse, syncRequest.MessageId, ClientGuid))
				{
					QueueDataForSend(syncResp);
				}
			}
		}

		override public void SendAsyncMessage(ref byte[] msg)
		{
			if (msg == null)
			{
				throw new ArgumentNullException("msg");
			}
			if (_alreadyDisposed)
			{
				Logging.Add("Attempted to send an asyncronous message on a disposed object",
					MessageLevel.MessageError);
				return;
			}


			lock (clientLockObj)
			{
				// Server-originated async messages carry an empty originating GUID and message id
				// 0.
				using (AsyncronousRequest asyncMsg = new AsyncronousRequest(msg, Guid.Empty, 0))
				{
					QueueDataForSend(asyncMsg);
				}
			}

		}
		#endregion // Public Method

		#region Send Data To Server
		private void QueueDataForSend(IToBytes toBytes)
		{
			byte[] msgBytes = toBytes.ToBytes();
			QueueDataForSend(ref msgBytes);
		}

		private void QueueDataForSend(ref byte[] msgBytes)
		{
			if (_alreadyDisposed)
			{
				return;
			}

			// Writes directly on the caller's thread.
			_sendPipe.Write(ref msgBytes);
		}
		#endregion // Send Data To Server

		#region Open The Pipes..
		/// <summary>
		/// Reuses an open pipe. Otherwise it connects and blocks, polling every 10 ms, until the
		/// pipe reports Connected.
		/// </summary>
		private void OpenSendPipe()
		{
			if (_sendPipe == null)
			{
				_sendPipe = new Win32NamedPipe(this.ChannelName);
				_sendPipe.PipeClosed += new EventHandler(_sendPipe_PipeClosed);
				_sendPipe.ConnectToPipe();
				while (_sendPipe.PipeState != Win32PipeState.Connected)
				{
					System.Threading.Thread.Sleep(10);
				}

				System.Threading.Thread.Sleep(10);

			}
			string msg = String.Format("ClientInfo - OpenSendPipe: Channel Open: {0}",
				ChannelName);
			Logging.Add(msg, MessageLevel.MessageDebug);


		}
		#endregion Open The Pipes..
		/// <summary>
		/// Forwards pipe closure to the base class, which notifies ClientDisconnected subscribers.
		/// </summary>
		private void _sendPipe_PipeClosed(object sender, EventArgs e)
		{
			SendClientDisconnectEvent();
		}
	}
}
