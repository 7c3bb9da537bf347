namespace Valdano.Wireless.Core.Interfaces
{
	/// <summary>
	/// A wireless protocol that can connect on request.
	/// </summary>
	public interface IConnectable
	{
		void Connect();
	}
}
