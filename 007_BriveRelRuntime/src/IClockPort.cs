/*
 * Supplies current UTC time through an interface so it can be substituted.
 */
namespace BriveRel.Runtime;

public interface IClockPort
{
    DateTimeOffset UtcNow { get; }
}
