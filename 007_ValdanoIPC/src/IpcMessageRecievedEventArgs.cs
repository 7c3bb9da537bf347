using System;

namespace Valdano.IPC
{
	/// <summary>
	/// Pairs a received message with the client that sent it. ClientChannel raises it with a null
	/// ClientInfo and disposes it once the handlers return, so handlers must not keep it.
	/// </summary>
	public class IpcMessageRecievedEventArgs : EventArgs, IDisposable
	{
		private IpcClientInfo _clientInfo = null;
		private ManagedIpcMessage _msg = null;
		private IpcMessageRecievedEventArgs() { /*not used*/ }

		internal IpcMessageRecievedEventArgs(IpcClientInfo clientInfo, ManagedIpcMessage msg)
		{
			_clientInfo = clientInfo;
			_msg = msg;
		}

		public IpcClientInfo ClientInfo
		{
			get
			{
				return _clientInfo;
			}
		}

		public ManagedIpcMessage Message
		{
			get
			{
				return _msg;
			}
		}

		~IpcMessageRecievedEventArgs()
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
				_clientInfo = null;
				_msg = null;


				_alreadyDisposed = true;
			}
		}
	}
}
