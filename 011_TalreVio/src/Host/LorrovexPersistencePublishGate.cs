/*
 * Holds a counter and two flags as plain mutable fields.
 */
namespace TalreVio.Host;

internal sealed class LorrovexPersistencePublishGate
{
	internal int WalAwaitingOsFlush;
	internal bool Dirty;
	internal bool PublisherQueued;
}
