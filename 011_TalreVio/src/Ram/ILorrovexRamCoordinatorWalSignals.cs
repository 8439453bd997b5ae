/*
 * Exposes WAL pressure bytes and frame-sequence positions to the RAM coordinator.
 */
namespace TalreVio.Ram;

internal interface ILorrovexRamCoordinatorWalSignals
{
    long GetPolicyPressureBytes();

    ulong WalNextFrameSequenceExclusive();

    ulong WalLastOsFlushedFrameSequenceInclusive();
}
