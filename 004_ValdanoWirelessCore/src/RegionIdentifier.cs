namespace Valdano.Wireless.Core
{
	/// <summary>
	/// Regulatory region the radios run in. The values are stored as integers in the registry.
	/// </summary>
	public enum RegionIdentifier
	{
		None,
		Global,
		UnitedStates,
		Canada,
		Europe,
		Japan,
		Korea,
		Korea_5GHz,
		China,
		Russia,
		UnitedStates_Valdano,
		Canada_Valdano,
		Europe_Valdano
	}
}
