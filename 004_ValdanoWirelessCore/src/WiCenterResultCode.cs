namespace Valdano.Wireless.Core
{
	/// <summary>
	/// Result of a replicated operation.
	/// </summary>
	public enum WiCenterResultCode
	{
		Success,
		OperationFailed,
		GeneralFailure,
		UnknownFailure,
		ObjectUnavailableError
	}
}
