/*
 * Implements the client end of a two-pipe IPC link. Start creates a local read pipe named after
 * the client GUID, then queues a control message so the server can connect back to it. Outgoing
 * byte arrays go into _sendData, and a one-shot thread-pool wait on _sendMessageDataEvent drains
 * that queue: each batch connects to the server's read pipe, writes, and closes it again. Incoming
 * chunks arrive through the read pipe's DataAvailable event and are queued in _recievedMessages,
 * where a second one-shot wait stitches partial data and splits it into IpcMessage frames.
 * Synchronous responses are matched by message id to waiting SendSyncMessage calls, and every
 * other frame is raised through WiCenterMessageRecieved.
 */
#region USINGS
using System;
using System.Threading;
using System.Collections.Generic;

using Valdano.IPC.Channels;
using Valdano.Utility.WindowsAPI;
using Valdano.Utility.Log;
using System.Xml.Serialization;
#endregion // USINGS

namespace Valdano.IPC
{
	public class ClientChannel
		: IWiCenterClientChannel, IDisposable
	{
		#region Class Variables
		private static readonly int KeepAliveTimer = 1000; //ms

		/// <summary>
		/// Total time SendSyncMessage waits for a matching response, polled in 50 ms slices.
		/// </summary>
		private static readonly int MaxMillisecondsWaitForResponse = 20 * 1000;

		/// <summary>
		/// With the 5 ms sleep between tries, OpenServerSendPipe gives up after roughly half a
		/// second plus the time spent in the connect calls.
		/// </summary>
		private static readonly int MaximumConnectAttempts = 100;

		/// <summary>
		/// Name of the server's pipe; a fresh connection to it is made for every send batch.
		/// </summary>
		private static readonly string ServerReadPipe = "ALWiCenterServiceRead";

		private bool _alreadyDisposed = false;
		private bool _started = false;

		/// <summary>
		/// Interlocked.Increment(...) - 1 hands out the value before the increment, so request ids
		/// run 1, 2, 3 and so on.
		/// </summary>
		private int _requestMessageId = 1;
		private Guid _clientGuid;
		private string _applicationName = null;

		/// <summary>
		/// Guarded by locking on the queue itself; QueueData enqueues and then sets
		/// _sendMessageDataEvent.
		/// </summary>
		private Queue<byte[]> _sendData = new Queue<byte[]>();
		private Win32NamedPipe _serverSendPipe = null;
		
		/// <summary>
		/// Raw chunks from the read pipe, locked on the queue itself and drained only inside
		/// RecivedMessageProcessThread.
		/// </summary>
		private Queue<byte[]> _recievedMessages = new Queue<byte[]>();
		private Win32NamedPipe _clientReadPipe = null;
		
		/// <summary>
		/// Volatile because thread-pool callbacks and the pipe-broken handler read and clear it
		/// from other threads; once it is false, neither wait re-arms.
		/// </summary>
		private volatile bool _threadsShouldBeRunning = false;
		private System.Threading.RegisteredWaitHandle _recievedMessageQueueWaitHandle = null;
		private System.Threading.RegisteredWaitHandle _sendMessagesWaitHandle = null;
		
		/// <summary>
		/// AutoResetEvent wakes the registered wait once, and that callback drains the whole queue,
		/// so several Set calls made before it runs are handled by one pass.
		/// </summary>
		private AutoResetEvent _recievedMessageQueueDataEvent = new AutoResetEvent(false);
		private AutoResetEvent _sendMessageDataEvent = new AutoResetEvent(false);

		/// <summary>
		/// Pending synchronous requests, locked on the list itself; an entry leaves the list either
		/// when its response arrives or when SendSyncMessage times out.
		/// </summary>
		private List<SyncronousRequestWrapper> _requestMessages = new List<SyncronousRequestWrapper>();
		private EventHandler<IpcMessageRecievedEventArgs> _eventHandler_messageRecieved;
		private EventHandler _eventHandler_ConnectionError;
		/// <summary>
		/// Tail of the previous chunk holding an incomplete frame; it is prepended to the next
		/// chunk and is touched only under _lockObj.
		/// </summary>
		private byte[] _leftOverData = null;
		/// <summary>
		/// Serializes receive callbacks so chunks are parsed in arrival order and the single
		/// _leftOverData buffer is never shared.
		/// </summary>
		private object _lockObj = new object();
		#endregion // Class Variables


		#region Events
		public event EventHandler<IpcMessageRecievedEventArgs> WiCenterMessageRecieved
		{
			//
			// The add and remove keywords for events were added in C# 2.0. 
			// The add keyword is used to define an accessor method for an event.
			// When you use += to subscribe to an event, the accessor that is defined 
			// by the add keyword is called. Similarly, when you use -= to unsubscribe,
			// the remove accessor is called.
			//
			add
			{
				// Lock-free subscribe: the combined delegate is written only if the field still
				// equals the snapshot c, and otherwise the loop retries, so concurrent add/remove
				// calls are not lost.
				EventHandler<IpcMessageRecievedEventArgs> handler = _eventHandler_messageRecieved;
				EventHandler<IpcMessageRecievedEventArgs> c;
				do
				{
					c = handler;
					handler = System.Threading.Interlocked.CompareExchange(ref _eventHandler_messageRecieved, c + value, c);
				} while (handler != c);
			}
			remove
			{
				EventHandler<IpcMessageRecievedEventArgs> handler = _eventHandler_messageRecieved;
				EventHandler<IpcMessageRecievedEventArgs> c;
				do
				{
					c = handler;
					handler = System.Threading.Interlocked.CompareExchange(ref _eventHandler_messageRecieved, c - value, c);
				} while (handler != c);
			}
		}

		/// <summary>
		/// Raised when the server pipe cannot be opened or the local read pipe breaks; it uses the
		/// same compare-exchange pattern as the message event.
		/// </summary>
		public event EventHandler ConnectionError
		{
			//
			// The add and remove keywords for events were added in C# 2.0. 
			// The add keyword is used to define an accessor method for an event.
			// When you use += to subscribe to an event, the accessor that is defined 
			// by the add keyword is called. Similarly, when you use -= to unsubscribe,
			// the remove accessor is called.
			//
			add
			{
				EventHandler handler = _eventHandler_ConnectionError;
				EventHandler c;
				do
				{
					c = handler;
					handler = System.Threading.Interlocked.CompareExchange(ref _eventHandler_ConnectionError, c + value, c);
				} while (handler != c);
			}
			remove
			{
				EventHandler handler = _eventHandler_ConnectionError;
				EventHandler c;
				do
				{
					c = handler;
					handler = System.Threading.Interlocked.CompareExchange(ref _eventHandler_ConnectionError, c - value, c);
				} while (handler != c);
			}
		}
		#endregion Events


		#region CTOR's
		/// <summary>
		/// CTOR's
		/// </summary>
		public ClientChannel()
		{
		}
		#endregion

		#region Dispose Stuff
		~ClientChannel()
		{
			Dispose(false);
		}

		/// <summary>
		/// Cleanup happens only on the isDisposing path, and the finalizer path does nothing.
		/// _alreadyDisposed is set first so callbacks and senders that check it return early.
		/// </summary>
		protected virtual void Dispose(bool isDisposing)
		{
			if (_alreadyDisposed)
			{
				return;
			}
			if (isDisposing)
			{
				// Dispose managed objects/references here
				_alreadyDisposed = true;

				// Unregisters both waits before teardown; the 15 ms sleep gives a callback that is
				// already running a short window before the queues and events are nulled.
				StartStopMessageThread(false);

				System.Threading.Thread.Sleep(15);

				CloseClientReadPipe();

				if (_serverSendPipe != null) { _serverSendPipe.Dispose(); }
				_serverSendPipe = null;

				if (_sendData != null) { _sendData.Clear(); }
				_sendData = null;

				if (_recievedMessages != null) { _recievedMessages.Clear(); }
				_recievedMessages = null;

				_applicationName = null;

				if (_requestMessages != null) { _requestMessages.Clear(); }
				_requestMessages = null;

				if (_sendMessageDataEvent != null) { _sendMessageDataEvent.Close(); }
				_sendMessageDataEvent = null;

				if (_recievedMessageQueueDataEvent != null) { _recievedMessageQueueDataEvent.Close(); }
				_recievedMessageQueueDataEvent = null;
			}
		}

		public void Dispose()
		{
			Dispose(true);
			// Take this object off the finalization queue and prevent 
			// finalization code for this object from executing a second time
			System.GC.SuppressFinalize(this);
		}
		#endregion Dispose Stuff

		#region Connect Pipes To Server
		/// <summary>
		/// Connect our send pipe - The read page is created locally
		/// </summary>
		/// <returns></returns>
		private bool OpenServerSendPipe()
		{


			// Returns true once connected and false at once when the pipe reports NoPipe; any
			// other state is retried.
			for (int i = 0; i < MaximumConnectAttempts; i++)
			{
				_serverSendPipe.ConnectToPipe();
				if (_serverSendPipe.PipeState == Win32PipeState.Connected)
				{
					return true;
				}
				else if (_serverSendPipe.PipeState == Win32PipeState.NoPipe)
				{
					return false;
				}

				System.Threading.Thread.Sleep(5);
			}

			return false;
		}


		private void CreateClientReadPipe()
		{
			// The read pipe is named by the client GUID. Handlers are attached before CreatePipe,
			// and the loop then blocks, polling every 10 ms, until the pipe is waiting for a
			// connection, so the server can connect back to it.
			_clientReadPipe = new Win32NamedPipe(_clientGuid.ToString());
			_clientReadPipe.DataAvailable += _clientReadPipe_DataAvailable;
			_clientReadPipe.PipeBrokenEvent += _clientReadPipe_PipeBrokenEvent;
			_clientReadPipe.CreatePipe();

			while (_clientReadPipe.WaitingForConnection == false)
			{
				System.Threading.Thread.Sleep(10);
			}

			System.Threading.Thread.Sleep(5);
		}

		private void CloseClientReadPipe()
		{
			// Handlers are detached before Dispose so the pipe holds no references to this object
			// afterwards.
			if (_clientReadPipe != null)
			{
				_clientReadPipe.DataAvailable -= _clientReadPipe_DataAvailable;
				_clientReadPipe.PipeBrokenEvent -= _clientReadPipe_PipeBrokenEvent;
				_clientReadPipe.Dispose();
				_clientReadPipe = null;
			}
		}
		#endregion Connect Pipes To Server

		#region Queued Data Processing
		/// <summary>
		/// Re-arms a one-shot wait (timeout -1 means infinite, executeOnlyOnce is true). Each
		/// callback calls this again when it finishes, so clearing _threadsShouldBeRunning ends the
		/// cycle after the current run.
		/// </summary>
		private void RegisterForThreadPoolWaitObjectRecievedMessage()
		{
			if (_recievedMessageQueueWaitHandle != null)
			{
				_recievedMessageQueueWaitHandle.Unregister(null);
			}
			_recievedMessageQueueWaitHandle = null;

			if (_threadsShouldBeRunning)
			{
				_recievedMessageQueueWaitHandle = System.Threading.ThreadPool.RegisterWaitForSingleObject(_recievedMessageQueueDataEvent,
						RecivedMessageProcessThread,
						this,
						-1,
						true);
			}
		}

		private void RegisterForThreadPoolWaitSendMessages()
		{
			if (_sendMessagesWaitHandle != null)
			{
				_sendMessagesWaitHandle.Unregister(null);
			}
			_sendMessagesWaitHandle = null;


			if (_threadsShouldBeRunning)
			{
				_sendMessagesWaitHandle = System.Threading.ThreadPool.RegisterWaitForSingleObject(_sendMessageDataEvent,
						SendMessagesThread,
						this,
						-1,
						true);
			}
		}

		private void StartStopMessageThread(bool bEnabled)
		{
			// The flag is set before re-registering: with false, both helpers only unregister,
			// which is how Dispose stops the waits.
			_threadsShouldBeRunning = bEnabled;

			RegisterForThreadPoolWaitSendMessages();
			RegisterForThreadPoolWaitObjectRecievedMessage();
		}

		#endregion // Queued Data Processing

		#region Manage Message Reading (recieved from server)
		/// <summary>
		/// Drains all queued chunks under _lockObj. Each chunk is joined to any leftover; for
		/// example, 10 leftover bytes plus a 30-byte chunk give a 40-byte buffer parsed from offset
		/// 0. The wait is re-armed in finally even after an exception.
		/// </summary>
		private void RecivedMessageProcessThread(object state, bool timedOut)
		{
			byte[] data = null;
			byte[] joinedData;
			try
			{
				lock (_lockObj)
				{
					while (!_alreadyDisposed
							&& _threadsShouldBeRunning
							&& _recievedMessages.Count > 0)
					{
						lock (_recievedMessages)
						{
							data = _recievedMessages.Dequeue();
						}

						try
						{
							if (_leftOverData != null)
							{
								//stitch the data back together..
								joinedData = new byte[_leftOverData.Length + data.Length];
								Buffer.BlockCopy(_leftOverData, 0, joinedData, 0, _leftOverData.Length);
								Buffer.BlockCopy(data, 0, joinedData, _leftOverData.Length, data.Length);
								data = joinedData;
								_leftOverData = null;
							}
							// ProcessReadMessage dispatches every complete frame and hands back
							// any trailing partial frame for the next pass.
							ProcessReadMessage(ref data, out _leftOverData);
						}
						catch (Exception ex)
						{
							Logging.Add(ex.Message, MessageLevel.MessageError);
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logging.Add(ex);
			}
			finally
			{
				RegisterForThreadPoolWaitObjectRecievedMessage();
			}
		}

		/// <summary>
		/// Each wake-up runs one batch: connect, write everything queued, wait for completion only
		/// if something was written, then close. If the connection fails, ConnectionError is
		/// raised, the running flag is cleared, and the wait is not re-armed, so later queued data
		/// is not sent.
		/// </summary>
		private void SendMessagesThread(object state, bool timedOut)
		{
			if (_alreadyDisposed || !_threadsShouldBeRunning)
			{
				return;
			}
			try
			{
				if (!OpenServerSendPipe())
				{
					Logging.Add("Client failed to open the service IPC Channel", MessageLevel.MessageCritical);
					if (_eventHandler_ConnectionError != null)
					{
						_eventHandler_ConnectionError(this, EventArgs.Empty);
					}
					_threadsShouldBeRunning = false;
				}
				else
				{
					bool dataWritten = false;
					byte[] Data = null;
					while (_threadsShouldBeRunning && _sendData.Count > 0)
					{
						lock (_sendData)
						{
							Data = _sendData.Dequeue();
						}
						dataWritten = true;
						_serverSendPipe.Write(ref Data);
					}

					// No wait is made when the queue was empty on this wake-up.
					if (dataWritten)
					{
						_serverSendPipe.WaitForWriteCompleted();
					}
					_serverSendPipe.Close();
					RegisterForThreadPoolWaitSendMessages();
				}
			}
			catch (Exception ex)
			{
				Logging.Add(ex);
				// The close gets its own try so a failing close is logged and the wait is still
				// re-armed.
				try
				{
					if (_serverSendPipe != null) { _serverSendPipe.Close(); }
				}
				catch (Exception closeEx)
				{
					Logging.Add(closeEx);
				}
				RegisterForThreadPoolWaitSendMessages();
			}
		}

		/// <summary>
		/// Each frame starts with an IpcMessage header whose MessageLength covers the whole frame.
		/// For example, a 100-byte buffer holding a full 60-byte frame and the first 40 bytes of
		/// another: the first frame is dispatched, ndx becomes 60, the loop then stops, and the 40
		/// bytes return as leftOver.
		/// </summary>
		private void ProcessReadMessage(ref byte[] msgData, out byte[] leftOver)
		{
			int ndx = 0;
			IpcMessage msg = new IpcMessage();
			leftOver = null;
			try
			{
				while (ndx + IpcMessage.SizeOf <= msgData.Length)
				{

					MarshalHelper.ByteArrayToObject<IpcMessage>(msgData, ndx, ref msg);
					// A length smaller than the header could not advance ndx past the header, so
					// the rest of this buffer is dropped; leftOver stays null in that case.
					if (msg.MessageLength < IpcMessage.SizeOf)
					{
						Logging.Add(String.Format("Discarding received data with invalid message length: {0}", msg.MessageLength),
							MessageLevel.MessageError);
						return;
					}
					// The long cast keeps a very large corrupt length from overflowing int in this
					// sum.
					if ((long)ndx + msg.MessageLength > msgData.Length)
					{
						break;
					}

					// The per-frame try lets a failing handler or malformed frame be logged while
					// parsing goes on with the next frame.
					try
					{
						using (ManagedIpcMessage recContent = new ManagedIpcMessage(ref msg, ndx, ref msgData))
						{
							// Synchronous responses go to the waiting SendSyncMessage. Every other
							// type is raised to subscribers with a null ClientInfo, and the event
							// args are disposed after the handlers return.
							if (recContent.MessageType == IpcMessageType.SyncronousResponse)
							{
								ProcessSyncronousResponse(recContent);
							}
							else
							{
								using (IpcMessageRecievedEventArgs e = new IpcMessageRecievedEventArgs(null, recContent))
								{
									if (_eventHandler_messageRecieved != null)
									{
										_eventHandler_messageRecieved(this, e);
									}
								}
							}
						}
					}
					catch (Exception msgEx)
					{
						Logging.Add(msgEx);
					}
					ndx += msg.MessageLength;
				}

				if (msgData.Length > ndx)
				{
					leftOver = new byte[msgData.Length - ndx];
					Buffer.BlockCopy(msgData, ndx, leftOver, 0, leftOver.Length);
				}

			}
			catch (Exception ex)
			{
				Logging.Add(ex);
			}
		}
		#endregion // Manage Message Reading (recieved from server)


		#region Process SyncResponse Messages
		/// <summary>
		/// Linear search by request id; returns null when the request already timed out or was
		/// never sent by this client.
		/// </summary>
		private SyncronousRequestWrapper FindRequest(int syncReqId)
		{
			lock (_requestMessages)
			{
				foreach (SyncronousRequestWrapper sync in _requestMessages)
				{
					if (sync.SyncRequest.Message.MessageId == syncReqId)
					{
						return sync;
					}
				}
			}
			return null;
		}

		private void ProcessSyncronousResponse(ManagedIpcMessage ipcMessage)
		{
			SyncronousRequestWrapper wrap = FindRequest(ipcMessage.MessageId);
			if (wrap == null)
			{
				Logging.Add(String.Format("Unable to find the syncronous request: {0}", ipcMessage.MessageId), MessageLevel.MessageError);
				return;
			}
			lock (_requestMessages)
			{
				// Removed before completing, so a later duplicate response with the same id is not
				// found and is only logged.
				_requestMessages.Remove(wrap);
			}

			wrap.ResponseWaitComplete(new SyncronousResponse(ipcMessage.Payload));
		}

		/// <summary>
		/// Runs on the pipe's notification. Clearing the running flag in finally means neither wait
		/// re-arms after its current run.
		/// </summary>
		private void _clientReadPipe_PipeBrokenEvent(object sender, EventArgs e)
		{
			if (_alreadyDisposed)
			{
				return;
			}

			try
			{
				Logging.Add("ClientChannel.clientReadPipe_PipeBrokenEvent", MessageLevel.MessageCritical);

				if (_eventHandler_ConnectionError != null)
				{
					_eventHandler_ConnectionError(this, EventArgs.Empty);
				}
			}
			catch (Exception ex)
			{
				Logging.Add(ex);
			}
			finally
			{
				_threadsShouldBeRunning = false;
			}

		}

		/// <summary>
		/// Only enqueues the chunk and signals; parsing happens on the thread-pool wait instead.
		/// </summary>
		private void _clientReadPipe_DataAvailable(object sender, FileDataEventArgs e)
		{
			if (_alreadyDisposed)
			{
				return;
			}

			try
			{
				lock (_recievedMessages)
				{
					_recievedMessages.Enqueue(e.Data);
				}

				_recievedMessageQueueDataEvent.Set();
			}
			catch (Exception ex)
			{
				Logging.Add(ex);
			}
		}

		#endregion // Process SyncResponse Messages




		#region IIpcClientChannel Members
		public string ChannelName
		{
			get { return _clientGuid.ToString(); }
		}

		public bool Stop()
		{
			// Stop closes only the read pipe and clears _started; the send pipe object and the
			// registered waits are left as they are.
			if (_started)
			{
				CloseClientReadPipe();
				_started = false;
				return true;
			}
			else
			{
				Logging.Add("Cannot Stop ClientNamedPipeChannel - it's not started.", MessageLevel.MessageError);
				return false;
			}
		}

		/// <summary>
		/// Order matters: the send pipe object and the waits must exist before CreateClientReadPipe
		/// and SendNameServerRequest queue data, and the read pipe is listening before the
		/// OpenClientChannel request asks the server to connect.
		/// </summary>
		public bool Start(Guid clientGuid, string applicationName)
		{
			if (!_started)
			{
				_started = true;
				_clientGuid = clientGuid;
				_applicationName = applicationName;
				_serverSendPipe = new Win32NamedPipe(ServerReadPipe);

				StartStopMessageThread(true);



				CreateClientReadPipe();
				SendNameServerRequest();

				return true;
			}
			else
			{
				Logging.Add("Cannot Start ClientNamedPipeChannel - it's already started.", MessageLevel.MessageError);
				return false;
			}
		}

		public bool SendSyncMessage(ref byte[] msg, out byte[] returnMsgBytes)
		{
			// Returns false without sending when not started or disposed. A null msg throws only
			// after that check.
			returnMsgBytes = null;
			if (!_started || _alreadyDisposed)
			{
				return false;
			}

			if (msg == null)
			{
				throw new ArgumentNullException("msg");
			}


			SyncronousRequest syncRequest = null;
			SyncronousRequestWrapper syncRequestWrapper = null;

			AccurateTimer t = new AccurateTimer();

			bool recievedResponse = false;
			syncRequest = new SyncronousRequest(msg, _clientGuid, Interlocked.Increment(ref _requestMessageId) - 1);
			syncRequestWrapper = new SyncronousRequestWrapper(syncRequest);
			//
			// Add this before we even send data...
			//
			lock (_requestMessages)
			{
				_requestMessages.Add(syncRequestWrapper);
			}

			QueueData(syncRequest);
			Logging.Add("SendSyncMessage: Starting the wait on the response.",
				MessageLevel.MessageDebug);

			t.StartTimer();
			// Polls in 50 ms slices for up to 20 seconds, which is about 400 attempts.
			while (!t.HasTimerElapsed(MaxMillisecondsWaitForResponse))
			{
				if (!syncRequestWrapper.WaitForResponse(50))
				{
					Logging.Add("SendSyncMessage: Waiting on method response from service...",
						MessageLevel.MessageDebug);
					continue;
				}
				else
				{
					recievedResponse = true;
					returnMsgBytes = syncRequestWrapper.SyncResponse.Payload;
					Logging.Add("SendSyncMessage: Recieved the response successfully.",
						MessageLevel.MessageDebug);
					break;
				}

			}
			if (!recievedResponse)
			{
				// On timeout the wrapper is removed, so a late response is logged as unknown and
				// dropped.
				lock (_requestMessages)
				{
					_requestMessages.Remove(syncRequestWrapper);
				}
				Logging.Add("Max timeout exceeded while waiting for Response Message - Ignoring this",
					MessageLevel.MessageCritical);
			}

			return recievedResponse;

		}

		public void SendAsyncMessage(ref byte[] msg)
		{
			if (!_started || _alreadyDisposed)
			{
				return;
			}

			// Async requests carry message id 0. The request is serialized by QueueData before the
			// using block disposes it.
			using (AsyncronousRequest asyncronousRequest = new AsyncronousRequest(msg, _clientGuid, 0))
			{
				QueueData(asyncronousRequest);
			}
		}
		#endregion // IWiCenterClientChannel Members


		#region Send Data To Server
		private void QueueData(IToBytes toBytes)
		{
			byte[] msgData = toBytes.ToBytes();
			QueueData(ref msgData);
		}

		private void QueueData(ref byte[] msgData)
		{
			// Data is silently dropped when the channel is not started or is disposed.
			if (!_started || _alreadyDisposed)
			{
				return;
			}
			try
			{
				lock (_sendData)
				{
					_sendData.Enqueue(msgData);
				}
				_sendMessageDataEvent.Set();
			}
			catch (Exception ex)
			{
				Logging.Add(ex);
			}
		}

		/// <summary>
		/// Send a control packet to the server over the server's Read Pipe
		/// </summary>
		private void SendNameServerRequest()
		{
			if (!_started || _alreadyDisposed)
			{
				return;
			}

			//
			// Enter the name..
			//
			IpcControlMessage controlMessage = new IpcControlMessage();
			// The control message asks the server to open its channel to this client, identified
			// by OriginatingGuid.
			controlMessage.ControlMessage = IpcControlMessageType.OpenClientChannel;
			controlMessage.BaseMessage.MessageType = IpcMessageType.Control;
			controlMessage.BaseMessage.OriginatingGuid = _clientGuid;
			// MessageLength is the full struct size, so the header describes the entire control
			// struct as one frame.
			controlMessage.BaseMessage.MessageLength = System.Runtime.InteropServices.Marshal.SizeOf(typeof(IpcControlMessage));
			byte[] buff = MarshalHelper.StructureToByteArray(controlMessage);

			QueueData(ref buff);
		}
		#endregion // Send Data To Server
	}
}
