namespace Valdano.Wireless.Core
{
	/// <summary>
	/// Link quality of a remote device, from None (no link) up to Level6 (strongest).
	/// </summary>
	public enum SignalStrength
	{
		None,
		Level1,
		Level2,
		Level3,
		Level4,
		Level5,
		Level6
	}
}
