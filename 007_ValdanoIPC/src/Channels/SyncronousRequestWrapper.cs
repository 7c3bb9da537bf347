using System;
using System.Threading;

namespace Valdano.IPC.Channels
{
	/// <summary>
	/// A sent SyncronousRequest waiting for its response. The receiving thread hands the response
	/// over with ResponseWaitComplete, which wakes the thread in WaitForResponse.
	/// </summary>
	public class SyncronousRequestWrapper : IDisposable
	{
		private SyncronousRequest _syncRequest;
		private SyncronousResponse _syncResponse;
		private ManualResetEvent _responseEvent = new ManualResetEvent(false);
		private object _lockObj = new object();

		public SyncronousRequestWrapper(SyncronousRequest syncRequest)
		{
			_syncRequest = syncRequest;
		}

		public SyncronousRequest SyncRequest
		{
			get { return _syncRequest; }
		}

		public SyncronousResponse SyncResponse
		{
			get { return _syncResponse; }
		}

		/// <summary>
		/// True once the response has arrived; false if it has not within milliseconds.
		/// </summary>
		public bool WaitForResponse(int milliseconds)
		{
			return _responseEvent.WaitOne(milliseconds);
		}

		/// <summary>
		/// A response that arrives after the waiter gave up and disposed the wrapper is dropped.
		/// </summary>
		public void ResponseWaitComplete(SyncronousResponse syncResponse)
		{
			lock (_lockObj)
			{
				if (_responseEvent == null) return;
				_syncResponse = syncResponse;
				_responseEvent.Set();
			}
		}

		public void Dispose()
		{
			lock (_lockObj)
			{
				if (_responseEvent != null)
				{
					_responseEvent.Close();
					_responseEvent = null;
				}
			}
		}
	}
}
