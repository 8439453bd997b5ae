/*
 * Holds read and write lock timeouts in milliseconds.
 */
namespace TalreVio;

public readonly record struct LorrovexReaderWriterLockTimeouts(
    int ReadLockMilliseconds,
    int WriteLockMilliseconds);
