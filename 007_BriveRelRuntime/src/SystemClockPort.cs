/*
 * Implements IClockPort by returning the current system time in UTC.
 */
namespace BriveRel.Runtime;

public sealed class SystemClockPort : IClockPort
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
