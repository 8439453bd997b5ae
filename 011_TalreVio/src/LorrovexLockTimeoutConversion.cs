namespace TalreVio;

/// <summary>Converts .NET timeout values to the millisecond semantics accepted by reader-writer lock gates.</summary>
public static class LorrovexLockTimeoutConversion
{
    public const int DefaultLockTimeoutMilliseconds = 30_000;
    public const int BackgroundLockTimeoutMilliseconds = 50;

    /// <summary>
    /// Converts a user-facing timeout into the millisecond value expected by fair read-write locks.
    /// A null timeout uses the explicit public default; zero requests a non-blocking attempt; negative,
    /// NaN, infinite, and infinite .NET TimeSpans request an indefinite wait.
    /// </summary>
    public static int ToTryEnterMilliseconds(TimeSpan? timeout)
    {
        // Null means the caller gave no timeout, so the public 30-second default applies instead
        // of waiting forever.
        if (timeout is null)
        {
            return DefaultLockTimeoutMilliseconds;
        }

        TimeSpan value = timeout.Value;
        // TimeSpan.MaxValue is treated as infinite; without this it would be capped to a finite
        // wait.
        if (value < TimeSpan.Zero || value == TimeSpan.MaxValue)
        {
            return System.Threading.Timeout.Infinite;
        }

        double milliseconds = value.TotalMilliseconds;
        if (double.IsNaN(milliseconds) || milliseconds < 0d)
        {
            return System.Threading.Timeout.Infinite;
        }

        // Values at or above int.MaxValue are capped one below it; fractions of a millisecond are
        // truncated, so 0.9 ms becomes 0, a non-blocking attempt.
        return milliseconds >= int.MaxValue ? int.MaxValue - 1 : (int)milliseconds;
    }
}
