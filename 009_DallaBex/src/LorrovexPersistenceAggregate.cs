/*
 * Holds one database instance's persistence state: codec context, V3 primary cache, unary commit
 * coalescer, fast-journal checkpoint tracker and optional group commit. The policy kernel starts
 * null; until AttachOpen, ApplyPolicy or EnsurePolicyKernel creates it, Policy reads as default
 * and Phase as Idle. Exclusive sections take the coalescer's exclusive mode first, then the
 * single-permit commit gate. They release both in reverse order.
 */
namespace DallaBex;


/// <summary>
/// Instance-scoped persistence context: identity codecs, V3 delta cache, fast-path coalescing,
/// checkpoint policy, and object-pool slots (hot-path boundary).
/// </summary>
internal sealed class LorrovexPersistenceAggregate : IDisposable
{
    /// <summary>
    /// A single permit, so only one caller at a time sits between EnterExclusive and ExitExclusive.
    /// </summary>
    private readonly SemaphoreSlim _commitGate = new(1, 1);
    private bool _disposed;

    internal LorrovexPersistenceAggregate(
        LorrovexWriteDurability writeDurability,
        long? fastJournalCheckpointThresholdBytes,
        long fastJournalUncheckpointedInitialBytes,
        TimeSpan? fastJournalCheckpointMaxAge,
        DateTime? fastJournalDirtySinceUtcInitial,
        TimeProvider timeProvider,
        LorrovexFastJournalGroupCommitCoordinator? groupCommit,
        bool stampDocumentMetadataUtc,
        LorrovexPrimaryCodecContext? codecContext)
    {
        WriteDurability = writeDurability;
        GroupCommit = groupCommit;
        // A null context falls back to FromOptions(null), which has no compression policy, so
        // CanCompress is false. This must run before the tracker is built, because the tracker
        // receives CodecContext.
        CodecContext = codecContext ?? LorrovexPrimaryCodecContext.FromOptions(null);
        V3PrimaryCache = new LorrovexV3PrimaryCommitCache();
        SingleJournalOps = new LorrovexWriteOperation[1];
        FastUnary = new LorrovexFastUnaryCommitCoalescer(stampDocumentMetadataUtc ? 1 : 32);
        FastJournal = new LorrovexFastJournalCheckpointTracker(
            writeDurability,
            fastJournalCheckpointThresholdBytes,
            fastJournalCheckpointMaxAge,
            fastJournalUncheckpointedInitialBytes,
            fastJournalDirtySinceUtcInitial,
            timeProvider,
            CodecContext);
    }

    internal LorrovexWriteDurability WriteDurability { get; }
    internal LorrovexFastUnaryCommitCoalescer FastUnary { get; }
    internal LorrovexFastJournalCheckpointTracker FastJournal { get; }
    internal LorrovexFastJournalGroupCommitCoordinator? GroupCommit { get; }
    internal LorrovexV3PrimaryCommitCache V3PrimaryCache { get; }
    internal LorrovexPrimaryCodecContext CodecContext { get; }

    internal LorrovexWriteOperation[] SingleJournalOps { get; }

    internal LorrovexPersistencePolicyKernel? PolicyKernel { get; private set; }

    internal LorrovexJournalCheckpointPolicy Policy =>
        PolicyKernel?.Policy ?? default;

    internal LorrovexCheckpointPhase Phase =>
        PolicyKernel?.Phase ?? LorrovexCheckpointPhase.Idle;

    internal void StoreOpenParsed(LorrovexPrimaryV3Codec.ParsedFile? parsed)
    {
        if (parsed != null)
            V3PrimaryCache.StoreParsed(parsed);
    }

    internal void AttachOpen(
        LorrovexOpenOptions? options,
        Action<LorrovexCheckpointPhase>? phaseSink)
    {
        // Always replaces any existing kernel, discarding its phase, last snapshot size and
        // progress sink, then rebinds the tracker to the new one.
        PolicyKernel = new LorrovexPersistencePolicyKernel(LorrovexJournalCheckpointPolicy.FromOpenOptions(options));
        FastJournal.BindPolicyKernel(PolicyKernel);
        FastJournal.SetPhaseSink(phaseSink);
    }

    /// <summary>Reconcile policy after open may not require eager allocation of <see cref="PolicyKernel"/>.</summary>
    internal void ApplyPolicy(LorrovexJournalCheckpointPolicy policy)
    {
        // Unlike AttachOpen, this keeps an existing kernel and its state, and binds nothing to
        // FastJournal.
        if (PolicyKernel == null)
            PolicyKernel = new LorrovexPersistencePolicyKernel(policy);
        PolicyKernel.Apply(policy);
        FastJournal.ApplyPolicy(policy);
    }

    /// <summary>Allocates the policy shell on first persistence mutation when open deferred it for hot-path opens.</summary>
    internal LorrovexPersistencePolicyKernel EnsurePolicyKernel() =>
        PolicyKernel ?? (PolicyKernel = new LorrovexPersistencePolicyKernel(Policy));

    /// <summary>
    /// Forces the kernel into existence so the checkpoint phases are tracked even when open
    /// deferred it.
    /// </summary>
    internal void RunCheckpoint(Action body, Action<LorrovexCheckpointPhase>? notify) =>
        EnsurePolicyKernel().Run(body, notify);

    internal void EnterExclusive()
    {
        FastUnary.EnterExclusive();
        // This wait cannot be cancelled; the coalescer is already exclusive while it blocks.
        _commitGate.Wait();
    }

    internal async Task EnterExclusiveAsync(CancellationToken cancellationToken)
    {
        FastUnary.EnterExclusive();
        // If the wait is cancelled or fails, the coalescer's exclusive mode is undone before
        // rethrowing, so a failed entry holds nothing.
        try
        {
            await _commitGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            FastUnary.ExitExclusive();
            throw;
        }
    }

    internal void ExitExclusive()
    {
        // Releases in the reverse order of entry.
        _commitGate.Release();
        FastUnary.ExitExclusive();
    }

    public void Dispose()
    {
        // A repeated Dispose is a no-op; FastUnary and FastJournal are not disposed here.
        if (_disposed) return;
        _disposed = true;
        GroupCommit?.Dispose();
        _commitGate.Dispose();
    }
}
