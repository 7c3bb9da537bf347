using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml.Serialization;
using Valdano.Utility.Log;

namespace Valdano.IPC
{
	/// <summary>
	/// Service-side record of one connected client. Its Guid also names the pipe used to reach that
	/// client, and RegisterGuid keeps a list of Guids for it with no duplicates.
	/// </summary>
	abstract public class IpcClientInfo : IDisposable
	{
		private Guid _clientGuid = Guid.Empty;

		private List<Guid> _registeredGuids = new List<Guid>();
		private Mutex _mutex = new Mutex();
		private EventHandler _handler = null;


		#region Constructors
		protected IpcClientInfo()
		{
		}
		#endregion // Constructors

		#region IDisposable Members
		~IpcClientInfo()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			// Take this object off the finalization queue and prevent 
			// finalization code for this object from executing a second time
			GC.SuppressFinalize(this);
		}

		private bool _alreadyDisposed;
		protected virtual void Dispose(bool isDisposing)
		{
			if (_alreadyDisposed)
			{
				return;
			}
			if (isDisposing)
			{
				// Dispose managed objects/references here
				_registeredGuids.Clear();
				_registeredGuids = null;
				if (_mutex != null) { _mutex.Close(); }
				_mutex = null;


				_alreadyDisposed = true;
			}
		}
		#endregion

		#region Public Properties

		public event EventHandler ClientDisconnected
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
				// Lock-free subscribe: if another thread swapped the delegate between the read and
				// the exchange, retry the combine with the new value.
				EventHandler handler = _handler;
				EventHandler c;
				do
				{
					c = handler;
					handler = System.Threading.Interlocked.CompareExchange(ref _handler, c + value, c);
				} while (handler != c);
			}
			remove
			{
				// Same retry loop for unsubscribe, so concurrent += and -= never lose a handler.
				EventHandler handler = _handler;
				EventHandler c;
				do
				{
					c = handler;
					handler = System.Threading.Interlocked.CompareExchange(ref _handler, c - value, c);
				} while (handler != c);
			}
		}
		public Guid ClientGuid
		{
			get { return _clientGuid; }
			protected set { _clientGuid = value; }
		}

		public string ChannelName
		{
			// The Guid text is also the pipe name, so it must match what the client used when
			// creating its read pipe.
			get { return _clientGuid.ToString(); }
		}

		#endregion // Public Properties

		#region Concurency
		/// <summary>
		/// Must be paired with EndExclusiveAccess on the same thread, because a Mutex is owned by
		/// the thread that acquired it. A release from another thread throws, and that is only
		/// logged. After dispose, both calls return without locking.
		/// </summary>
		public void BeginExclusiveAccess()
		{
			if (_alreadyDisposed)
			{
				return;
			}


			try
			{
				_mutex.WaitOne();
			}
			catch (Exception ex)
			{
				Logging.Add(ex);
			}
		}

		public void EndExclusiveAccess()
		{
			if (_alreadyDisposed)
			{
				return;
			}

			try
			{
				_mutex.ReleaseMutex();
			}
			catch (Exception ex)
			{
				Logging.Add(ex);
			}
		}
		#endregion // Concurency

		#region Public Methods

		public void RegisterGuid(Guid guid)
		{
			if (guid == Guid.Empty)
			{
				// Guid.Empty is rejected, so every registered entry is a real Guid.
				throw new Exception("Cannot register a bad Guid");
			}


			lock (_registeredGuids)
			{
				if (!_registeredGuids.Contains(guid))
					_registeredGuids.Add(guid);
			}
		}

		public bool IsGuidRegistered(Guid replicationTypeGuid)
		{
			if (_alreadyDisposed)
			{
				return false;
			}
			return _registeredGuids.Contains(replicationTypeGuid);
		}

		abstract public void SendSyncResponse(ref IpcMessage syncRequest, ref byte[] syncMsgResponse);

		abstract public void SendAsyncMessage(ref byte[] msg);

		/// <summary>
		/// Tell the world we're not active any more.
		/// (Call this from the derived class while it's still in scope - we can't notify our declared functions when we're disposed)
		/// </summary>
		protected void SendClientDisconnectEvent()
		{
			if (_handler != null)
			{
				_handler(this, EventArgs.Empty);
			}
		}
		#endregion // Public Methods
	}
}
