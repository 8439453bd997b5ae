/*
 * Combines two persistence flags; in flight means either is set.
 */
namespace TalreVio;

public readonly record struct LorrovexPersistenceState(
    bool IsActiveWriteTransaction,
    bool IsWalAwaitingOsFlush)
{
    public bool IsPersistenceInFlight => IsActiveWriteTransaction || IsWalAwaitingOsFlush;
}
