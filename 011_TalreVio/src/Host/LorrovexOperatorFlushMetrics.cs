/*
 * Counts flush and publish calls, successes and failures with atomic increments, and keeps the
 * latest failure error code under a lock. A success clears that code; a failure with a null code
 * is counted but leaves the previous code in place.
 */
namespace TalreVio.Host;

/// <summary>Observable flush/publish outcome counters (WAL SignalFlushRequested not counted here).</summary>
internal sealed class LorrovexOperatorFlushMetrics
{
	private readonly Lock _gate = new();

	private long _calls;
	private long _successes;
	private long _failures;
	private string? _lastFailureErrorCode;

	internal void RecordCall() => Interlocked.Increment(ref _calls);

	internal void RecordSuccess()
	{
		Interlocked.Increment(ref _successes);
		using (_gate.EnterScope())
		{
			_lastFailureErrorCode = null;
		}
	}

	internal void RecordFailure(string? code)
	{
		Interlocked.Increment(ref _failures);
		if (code is null)
		{
			return;
		}

		using (_gate.EnterScope())
		{
			_lastFailureErrorCode = code;
		}
	}

	/// <summary>
	/// Interlocked.Read gives an untorn 64-bit read even on 32-bit platforms.
	/// </summary>
	internal long CallCount => Interlocked.Read(ref _calls);

	internal long SuccessCount => Interlocked.Read(ref _successes);

	internal long FailureCount => Interlocked.Read(ref _failures);

	internal string? LastFailureErrorCode
	{
		get
		{
			using (_gate.EnterScope())
			{
				return _lastFailureErrorCode;
			}
		}
	}
}
