using System;
using Valdano.IPC.Channels;

namespace Valdano.IPC
{
	/// <summary>
	/// Holds the one server channel and the one client channel of this process. A channel is
	/// created from its type, so the caller picks the transport.
	/// </summary>
	public static class WiCenterRemoting
	{
		private static IWiCenterServerChannel _serverChannel;
		private static IWiCenterClientChannel _clientChannel;

		public static IWiCenterServerChannel ServerChannel
		{
			get { return _serverChannel; }
		}

		public static IWiCenterClientChannel ClientChannel
		{
			get { return _clientChannel; }
		}

		/// <summary>
		/// Any earlier server channel is destroyed first.
		/// </summary>
		public static void CreateServerChannel(Type channelType)
		{
			DestroyServerChannel();
			_serverChannel = (IWiCenterServerChannel)Activator.CreateInstance(channelType);
		}

		public static void CreateClientChannel(Type channelType)
		{
			DestroyClientChannel();
			_clientChannel = (IWiCenterClientChannel)Activator.CreateInstance(channelType);
		}

		public static void DestroyServerChannel()
		{
			if (_serverChannel != null)
			{
				_serverChannel.Dispose();
				_serverChannel = null;
			}
		}

		public static void DestroyClientChannel()
		{
			if (_clientChannel != null)
			{
				_clientChannel.Dispose();
				_clientChannel = null;
			}
		}
	}
}
