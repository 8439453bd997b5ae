namespace DallaBex;

/// <summary>
///     Opaque consumer position for <c>ChangesSince</c>. Callers never invent
///     sequence numbers; they receive a batch and store
///     <see cref="LastSeenSequence" />.
/// </summary>
public readonly struct LorrovexChangeCursor
{
    /// <summary>Initializes a new instance of the <see cref="LorrovexChangeCursor" /> struct.</summary>
    /// <param name="lastSeenSequence">The last durable change-log sequence delivered to the consumer.</param>
    public LorrovexChangeCursor(ulong lastSeenSequence) =>
        LastSeenSequence = lastSeenSequence;

    /// <summary>Gets the last durable change-log sequence delivered to the consumer.</summary>
    public ulong LastSeenSequence { get; }
}
