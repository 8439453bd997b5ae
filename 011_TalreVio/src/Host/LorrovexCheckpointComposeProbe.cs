namespace TalreVio.Host;

/// <summary>Test-only hook for publisher concurrency; never set in production.</summary>
internal static class LorrovexCheckpointComposeProbe
{
	/// <summary>
	/// Invoked by the publisher after the write lock is released for compose; left null it does
	/// nothing.
	/// </summary>
	internal static Action? AfterWriteLockReleasedForCompose
	{
		get;
		set;
	}
}
