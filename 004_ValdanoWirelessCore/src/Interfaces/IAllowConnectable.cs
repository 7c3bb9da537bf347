namespace Valdano.Wireless.Core.Interfaces
{
	/// <summary>
	/// An adapter protocol that can be made connectable for remote devices.
	/// </summary>
	public interface IAllowConnectable
	{
		void SetConnectable(bool connectable);
	}
}
