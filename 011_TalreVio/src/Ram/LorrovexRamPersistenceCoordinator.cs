/*
 * Turns the enabled persistence strategies and the WAL signals into flush plans and hands them to
 * the flush channel. OnEvaluationTick merges every strategy that is due into one plan: it ORs
 * their reason bits, keeps the lowest priority and the earliest deadline, records the plan, and
 * dispatches it only when it has reason bits. The completion callback updates the counters, the
 * last successful plan, the last flush time and the explicit-request flag. Checkpoint-coupled
 * flushes block the caller until completion, and operator explicit flushes are folded into the
 * same metrics without any dispatch. _gate guards timestamps and the error code, _flushPlanLock
 * guards the two plan snapshots, and the counters use Interlocked or Volatile.
 */
using System;
using System.Linq;
using System.Threading;
using Robotico.Result;
using Robotico.Result.Errors;
using TalreVio.IO;

namespace TalreVio.Ram
{
    /// <summary>
    /// Aggregates optional persistence strategies and yields <see cref="LorrovexRamPersistenceFlushPlan"/> bundles that are handed to the coordinator flush channel.
    /// Does not open WAL or data snapshot files. Policy-driven evaluation activates when at least one strategy is enabled.
    /// </summary>
    internal sealed class LorrovexRamPersistenceCoordinator : ILorrovexRamPersistenceEvaluationSink
    {
        private readonly LorrovexRamPersistencePlan _plan;
        private readonly ILorrovexRamCoordinatorWalSignals _walSignals;
        private readonly ILorrovexRamCoordinatorFlushChannel _flushChannel;
        private readonly ILorrovexRamCoordinatorDiagnosticSink _diagnostics;
        // 0/1: captures an explicit flush intent until the next successful OS WAL flush round acknowledges it.
        private int _explicitFlushPending;
        /// <summary>
        /// Guards _lastFlushUtc, _lastWriterActivityUtc and
        /// _lastCoordinatorOsFlushFailureErrorCode. It is never held together with _flushPlanLock;
        /// each lock is taken and released on its own.
        /// </summary>
        private readonly Lock _gate = new();
        /// <summary>
        /// Guards only the two plan snapshots, so readers of plans do not contend with timestamp
        /// updates under _gate.
        /// </summary>
        private readonly Lock _flushPlanLock = new();
        private LorrovexRamPersistenceFlushPlan _lastEvaluationFlushPlan = LorrovexRamPersistenceFlushPlan.Empty;
        private LorrovexRamPersistenceFlushPlan _lastSuccessfulFlushPlan = LorrovexRamPersistenceFlushPlan.Empty;
        /// <summary>
        /// Baseline for the Interval strategy. It moves only on a successful flush, so a failed
        /// round leaves interval strategies due on the next tick.
        /// </summary>
        private DateTimeOffset _lastFlushUtc;
        /// <summary>
        /// Baseline for the Idle strategy's quiet period.
        /// </summary>
        private DateTimeOffset _lastWriterActivityUtc;
        /// <summary>
        /// Error code of the latest failed completion. It is reset to null by the next successful
        /// completion.
        /// </summary>
        private string? _lastCoordinatorOsFlushFailureErrorCode;
        private long _volatileCommits;
        private long _evaluationTicks;
        private long _successfulCoordinatorOsFlushCompletions;
        private long _failedCoordinatorOsFlushCompletions;
        private ulong _cumulativeSuccessfulFlushReasonMaskOr;

        public LorrovexRamPersistenceCoordinator(
            LorrovexRamPersistencePlan plan,
            ILorrovexRamCoordinatorWalSignals walSignals,
            ILorrovexRamCoordinatorFlushChannel flushChannel,
            ILorrovexRamCoordinatorDiagnosticSink diagnostics)
        {
            _plan = plan;
            _walSignals = walSignals;
            _flushChannel = flushChannel;
            _diagnostics = diagnostics;
            // Both clocks start at construction. Left at the default minimum date, the elapsed
            // time would be enormous and Interval and Idle would fire on the first tick.
            _lastFlushUtc = DateTimeOffset.UtcNow;
            _lastWriterActivityUtc = _lastFlushUtc;
        }

        public long EvaluationTicks => Interlocked.Read(ref _evaluationTicks);

        public long VolatileCommits => Interlocked.Read(ref _volatileCommits);

        /// <summary>Most recent evaluation tick's <see cref="LorrovexRamPersistenceFlushPlan"/> foreseen regardless of dispatch success.</summary>
        public LorrovexRamPersistenceFlushPlan LastEvaluationFlushPlan
        {
            get
            {
                lock (_flushPlanLock)
                {
                    return _lastEvaluationFlushPlan;
                }
            }
        }

        /// <summary>Plan carried by the most recent successful OS flush round.</summary>
        public LorrovexRamPersistenceFlushPlan LastSuccessfulFlushPlan
        {
            get
            {
                lock (_flushPlanLock)
                {
                    return _lastSuccessfulFlushPlan;
                }
            }
        }

        public ulong LastEvaluationFlushReasonMask => LastEvaluationFlushPlan.ReasonMask;

        public ulong LastSuccessfulFlushReasonMask => LastSuccessfulFlushPlan.ReasonMask;

        public long SuccessfulCoordinatorOsFlushCompletions => Interlocked.Read(ref _successfulCoordinatorOsFlushCompletions);

        public long FailedCoordinatorOsFlushCompletions => Interlocked.Read(ref _failedCoordinatorOsFlushCompletions);

        public string? LastCoordinatorOsFlushFailureErrorCode
        {
            get
            {
                lock (_gate)
                {
                    return _lastCoordinatorOsFlushFailureErrorCode;
                }
            }
        }

        /// <summary>Cumulative bitwise OR of <see cref="LorrovexRamPersistenceFlushReasonMask"/> values merged into <see cref="LorrovexRamPersistenceFlushPlan.ReasonMask"/> across successful coordinator OS flush completions.</summary>
        public ulong CumulativeSuccessfulFlushReasonMaskOr => Volatile.Read(ref _cumulativeSuccessfulFlushReasonMaskOr);

        /// <summary>
        /// Only counts; plan building never reads this counter.
        /// </summary>
        public void NotifyVolatileCommitted()
        {
            Interlocked.Increment(ref _volatileCommits);
        }

        /// <summary>
        /// The caller's timestamp is stored as given, with no ordering check, so the last call
        /// wins.
        /// </summary>
        public void NotifyWriterActivityUtc(DateTimeOffset utcNow)
        {
            lock (_gate)
            {
                _lastWriterActivityUtc = utcNow;
            }
        }

        /// <summary>
        /// Without an enabled ExplicitRequest strategy the request is dropped entirely. Repeated
        /// requests only set the same flag, so they collapse into one pending flush.
        /// </summary>
        public void NotifyExplicitFlushRequested()
        {
            if (!HasEnabledExplicitRequestStrategy())
            {
                return;
            }
            Volatile.Write(ref _explicitFlushPending, 1);
        }

        /// <summary>
        /// Called after a successful coordinator completion, which clears every request that was
        /// pending at that moment.
        /// </summary>
        public void AcknowledgeExplicitFlushHandled()
        {
            Interlocked.Exchange(ref _explicitFlushPending, 0);
        }

        /// <summary>Records an explicit flush that succeeded outside the coordinator flush channel; folds metrics symmetric to coordinator completion.</summary>
        public void RecordSuccessfulOperatorExplicitFlush(DateTimeOffset utcNow)
        {
            // Leaves _explicitFlushPending and the last error code untouched; only the plans, the
            // flush time and the success metrics change.
            if (!HasEnabledExplicitRequestStrategy())
            {
                return;
            }

            ushort minPriority = MinPriorityForEnabledKind(LorrovexRamPersistenceStrategyKind.ExplicitRequest);
            // Because an enabled strategy exists, MaxValue here means every enabled
            // ExplicitRequest strategy has Priority equal to ushort.MaxValue. Such strategies
            // never lower the minimum.
            if (minPriority == ushort.MaxValue)
            {
                return;
            }

            long volatilePressure = _walSignals.GetPolicyPressureBytes();
            ulong reasonMask = LorrovexRamPersistenceFlushReasonMask.ForKind(LorrovexRamPersistenceStrategyKind.ExplicitRequest);
            // The plan carries only the ExplicitRequest bit, so BypassFlushPlanSpanCap leaves its
            // frame range uncapped. Its deadline is the supplied time.
            LorrovexRamPersistenceFlushPlan folded = MaterializeFlushPlan(reasonMask, minPriority, utcNow, volatilePressure, utcNow);

            lock (_flushPlanLock)
            {
                // The same plan becomes both the evaluation and the successful snapshot, because
                // the flush has already happened.
                _lastEvaluationFlushPlan = folded;
                _lastSuccessfulFlushPlan = folded;
            }

            lock (_gate)
            {
                // Uses the current clock rather than utcNow, as the coordinator completion path
                // does.
                _lastFlushUtc = DateTimeOffset.UtcNow;
            }

            // Increments the same success counter that channel completions use.
            AccumulateSuccessfulFlushMetrics(folded.ReasonMask);
        }

        public Result TryExecuteCheckpointCoupledFlush(DateTimeOffset utcNow)
        {
            // Returns success without dispatching anything when checkpoint-coupled flushing is not
            // enabled.
            if (!HasEnabledCheckpointCoupledStrategy())
            {
                return Result.Success();
            }

            ushort minPriority = MinPriorityForEnabledKind(LorrovexRamPersistenceStrategyKind.CheckpointCoupled);
            if (minPriority == ushort.MaxValue)
            {
                return Result.Success();
            }

            // The pressure reading is passed as the plan's byte span.
            long volatilePressure = _walSignals.GetPolicyPressureBytes();
            ulong reasonMask = LorrovexRamPersistenceFlushReasonMask.ForKind(LorrovexRamPersistenceStrategyKind.CheckpointCoupled);
            LorrovexRamPersistenceFlushPlan plan = MaterializeFlushPlan(reasonMask, minPriority, utcNow, volatilePressure, utcNow);

            lock (_flushPlanLock)
            {
                _lastEvaluationFlushPlan = plan;
            }

            // ForKind returns one set bit, so this plan always has work here.
            if (!plan.HasWork)
            {
                return Result.Success();
            }

            // The callback writes captured before Set, and this thread reads it only after Wait
            // returns, so the result from the channel is the one returned.
            Result captured = Result.Success();
            using ManualResetEventSlim done = new(initialState: false);
            _flushChannel.RequestFlushWithCompletion(plan, r =>
            {
                captured = r;
                // Metrics are updated before the waiting caller resumes.
                OnCoordinatorOsFlushCompleted(plan, r);
                done.Set();
            });
            // Waits with no timeout, so the call returns only once the channel invokes the
            // callback.
            done.Wait();
            return captured;
        }

        public void OnEvaluationTick(DateTimeOffset utcNow)
        {
            // The tick is counted even when nothing gets dispatched.
            Interlocked.Increment(ref _evaluationTicks);

            // This pressure value drives every byte-based strategy in BuildFlushPlan.
            long walPressureBytes = _walSignals.GetPolicyPressureBytes();
            LorrovexRamPersistenceFlushPlan plan = BuildFlushPlan(utcNow, walPressureBytes);

            lock (_flushPlanLock)
            {
                // Recorded before the dispatch decision, so an empty plan also replaces the
                // previous evaluation snapshot.
                _lastEvaluationFlushPlan = plan;
            }

            if (!plan.HasWork)
            {
                return;
            }

            // Fire-and-forget: the tick does not wait. Until a successful completion clears the
            // explicit flag, later ticks include the ExplicitRequest bit again.
            _flushChannel.RequestFlushWithCompletion(plan, flushResult =>
            {
                OnCoordinatorOsFlushCompleted(plan, flushResult);
            });
        }

        private void OnCoordinatorOsFlushCompleted(LorrovexRamPersistenceFlushPlan plan, Result flushResult)
        {
            // A failure bumps the failed counter, stores the code and publishes a diagnostic. It
            // leaves the last successful plan and _lastFlushUtc untouched, so time-based
            // strategies stay due.
            if (flushResult.IsError(out IError? error))
            {
                Interlocked.Increment(ref _failedCoordinatorOsFlushCompletions);
                lock (_gate)
                {
                    _lastCoordinatorOsFlushFailureErrorCode = error.Code;
                }

                _diagnostics.Publish("MDB_RAM_FLUSH", error.Message);
                return;
            }

            // A success adds the plan's bits to the cumulative mask, then records the plan. It
            // clears the explicit flag, resets the error code and restarts the interval clock.
            AccumulateSuccessfulFlushMetrics(plan.ReasonMask);
            lock (_flushPlanLock)
            {
                _lastSuccessfulFlushPlan = plan;
            }

            AcknowledgeExplicitFlushHandled();
            lock (_gate)
            {
                _lastCoordinatorOsFlushFailureErrorCode = null;
                _lastFlushUtc = DateTimeOffset.UtcNow;
            }
        }

        private void AccumulateSuccessfulFlushMetrics(ulong reasonMask)
        {
            // Counted even for a zero mask; only the OR step is skipped.
            Interlocked.Increment(ref _successfulCoordinatorOsFlushCompletions);
            if (reasonMask == 0UL)
            {
                return;
            }

            // Lock-free OR. For example, prev 0b0100 and mask 0b0001 give 0b0101. If another
            // thread changed the value between read and CompareExchange, the loop rereads and
            // retries.
            ulong prev, next;
            do
            {
                prev = Volatile.Read(ref _cumulativeSuccessfulFlushReasonMaskOr);
                next = prev | reasonMask;
                // All bits are already present, so the write is skipped.
                if (next == prev)
                {
                    break;
                }
            }
            while (Interlocked.CompareExchange(ref _cumulativeSuccessfulFlushReasonMaskOr, next, prev) != prev);
        }

        private bool HasEnabledExplicitRequestStrategy()
        {
            // Linear scan; any single enabled ExplicitRequest strategy is enough.
            foreach (LorrovexRamPersistenceStrategy strategy in _plan.Strategies)
            {
                if (strategy.Enabled && strategy.Kind == LorrovexRamPersistenceStrategyKind.ExplicitRequest)
                {
                    return true;
                }
            }

            return false;
        }

        private bool HasEnabledCheckpointCoupledStrategy()
        {
            // Linear scan; any single enabled CheckpointCoupled strategy is enough.
            foreach (LorrovexRamPersistenceStrategy strategy in _plan.Strategies)
            {
                if (strategy.Enabled && strategy.Kind == LorrovexRamPersistenceStrategyKind.CheckpointCoupled)
                {
                    return true;
                }
            }

            return false;
        }

        private long LsnByteThresholdPressureBytes(long walLengthBytes)
        {
            // A lower bound on unpersisted bytes, derived from frame sequence numbers.
            long appenderHeaderFloor = LorrovexWalPersistenceFrameSequenceSnapshot.UnpersistedWalFrameHeaderByteFloorFromAppenderState(
                _walSignals.WalNextFrameSequenceExclusive(),
                _walSignals.WalLastOsFlushedFrameSequenceInclusive());
            // Uses the larger figure, so the threshold can trip even when the pressure reading is
            // lower. For example, pressure 100 with a floor of 400 gives 400.
            return Math.Max(walLengthBytes, appenderHeaderFloor);
        }

        private ushort MinPriorityForEnabledKind(LorrovexRamPersistenceStrategyKind kind)
        {
            // MaxValue means no match. Strategies whose Priority is MaxValue never lower it. For
            // priorities 5, 2 and 9, the result is 2.
            ushort minPriority = ushort.MaxValue;
            foreach (LorrovexRamPersistenceStrategy strategy in _plan.Strategies)
            {
                if (!strategy.Enabled || strategy.Kind != kind || strategy.Priority >= minPriority)
                {
                    continue;
                }
                minPriority = strategy.Priority;
            }

            return minPriority;
        }

        private LorrovexRamPersistenceFlushPlan BuildFlushPlan(DateTimeOffset utcNow, long walLengthBytes)
        {
            ulong mask = 0;
            ushort minPri = ushort.MaxValue;
            DateTimeOffset? mergeDeadlineUtc = null;

            // Each due strategy ORs its bit into mask and may lower minPri, which gives the plan's
            // merge priority.
            void Contribute(LorrovexRamPersistenceStrategyKind kind, ushort priority)
            {
                mask |= LorrovexRamPersistenceFlushReasonMask.ForKind(kind);
                if (priority < minPri)
                {
                    minPri = priority;
                }
            }

            // Keeps the earliest candidate, so the most urgent strategy sets the plan's deadline.
            void TouchDeadlineUtc(DateTimeOffset candidate)
            {
                mergeDeadlineUtc = mergeDeadlineUtc is null || candidate < mergeDeadlineUtc.Value
                    ? candidate
                    : mergeDeadlineUtc;
            }

            // An explicit request counts only while a strategy can still honour it. Its deadline
            // is now.
            if (Volatile.Read(ref _explicitFlushPending) != 0 && HasEnabledExplicitRequestStrategy())
            {
                ushort explicitMin = MinPriorityForEnabledKind(LorrovexRamPersistenceStrategyKind.ExplicitRequest);
                if (explicitMin != ushort.MaxValue)
                {
                    Contribute(LorrovexRamPersistenceStrategyKind.ExplicitRequest, explicitMin);
                    TouchDeadlineUtc(utcNow);
                }
            }

            TimeSpan sinceLastFlush;
            DateTimeOffset lastFlushSnapshot;
            DateTimeOffset lastWriterActivity;

            // One snapshot under the lock gives every strategy the same view of both timestamps.
            lock (_gate)
            {
                lastFlushSnapshot = _lastFlushUtc;
                sinceLastFlush = utcNow - lastFlushSnapshot;
                lastWriterActivity = _lastWriterActivityUtc;
            }

            foreach (LorrovexRamPersistenceStrategy strategy in _plan.Strategies)
            {
                if (!strategy.Enabled)
                {
                    continue;
                }

                switch (strategy.Kind)
                {
                    // These kinds never trigger from evaluation; they go through the explicit flag
                    // or TryExecuteCheckpointCoupledFlush. Kinds not listed are ignored.
                    case LorrovexRamPersistenceStrategyKind.ShutdownDrain:
                    case LorrovexRamPersistenceStrategyKind.ExplicitRequest:
                    case LorrovexRamPersistenceStrategyKind.CheckpointCoupled:
                        break;
                    case LorrovexRamPersistenceStrategyKind.Interval:
                        if (strategy.Parameters.IntervalPeriod is not { } period)
                        {
                            break;
                        }

                        // Example: last flush at 10:00:00, period 30 s, now 10:00:45. Elapsed 45 s
                        // is at least the period, so the strategy fires with deadline 10:00:30,
                        // already past.
                        if (sinceLastFlush >= period)
                        {
                            Contribute(strategy.Kind, strategy.Priority);
                            TouchDeadlineUtc(lastFlushSnapshot + period);
                        }

                        break;
                    case LorrovexRamPersistenceStrategyKind.RamUtilization:
                        {
                            // The soft budget is used when set, otherwise the hard budget.
                            long capacityReference = _plan.RamVolatileBudgetSoftBytes ?? _plan.RamVolatileBudgetBytes;
                            if (strategy.Parameters.RamUtilizationTriggerFraction is not { } tf)
                            {
                                break;
                            }

                            // The product is truncated to whole bytes. For example, budget 1000
                            // with fraction 0.8 triggers at 800 bytes or more.
                            if (walLengthBytes >= (long)(capacityReference * tf))
                            {
                                Contribute(strategy.Kind, strategy.Priority);
                                TouchDeadlineUtc(utcNow);
                            }

                            break;
                        }
                    case LorrovexRamPersistenceStrategyKind.RamHardCapProximity:
                        {
                            // Defaults to 0.95 of the hard budget, so a budget of 1000 triggers at
                            // 950 bytes.
                            double fraction = strategy.Parameters.HardCapProximityFraction ?? 0.95;
                            if (walLengthBytes >= (long)(_plan.RamVolatileBudgetBytes * fraction))
                            {
                                Contribute(strategy.Kind, strategy.Priority);
                                TouchDeadlineUtc(utcNow);
                            }

                            break;
                        }
                    case LorrovexRamPersistenceStrategyKind.LsnByteThreshold:
                        {
                            if (strategy.Parameters.UnpersistedBytesThreshold is not { } threshold)
                            {
                                break;
                            }

                            if (LsnByteThresholdPressureBytes(walLengthBytes) >= threshold)
                            {
                                Contribute(strategy.Kind, strategy.Priority);
                                TouchDeadlineUtc(utcNow);
                            }

                            break;
                        }
                    case LorrovexRamPersistenceStrategyKind.Idle:
                        if (strategy.Parameters.IdleQuietPeriod is not { } quiet)
                        {
                            break;
                        }

                        TimeSpan sinceWriter = utcNow - lastWriterActivity;
                        // Needs both the quiet period and more than 16 pressure bytes, so an idle
                        // writer with almost nothing pending does not fire. The deadline is the
                        // moment the quiet period ended.
                        if (sinceWriter >= quiet && walLengthBytes > 16)
                        {
                            Contribute(strategy.Kind, strategy.Priority);
                            TouchDeadlineUtc(lastWriterActivity + quiet);
                        }

                        break;
                }
            }

            // No strategy was due, so the shared Empty plan is returned.
            if (mask == 0UL)
            {
                return LorrovexRamPersistenceFlushPlan.Empty;
            }

            return MaterializeFlushPlan(mask, minPri, utcNow, walLengthBytes, mergeDeadlineUtc);
        }

        private LorrovexRamPersistenceFlushPlan MaterializeFlushPlan(
            ulong mask,
            ushort minPri,
            DateTimeOffset utcNow,
            long walLengthBytes,
            DateTimeOffset? mergeDeadlineUtc)
        {
            if (mask == 0UL)
            {
                return LorrovexRamPersistenceFlushPlan.Empty;
            }

            // Converts the exclusive next sequence into the last written frame. With no frames
            // written, zero is used instead of wrapping below zero.
            ulong nextWal = _walSignals.WalNextFrameSequenceExclusive();
            ulong tipMax = nextWal > 0UL ? nextWal - 1UL : 0UL;
            ulong persistedMax = _walSignals.WalLastOsFlushedFrameSequenceInclusive();
            ulong volatileMin, volatileMax;
            // Example: next 101 and persisted 90 give tip 100 and the unpersisted range 91..100.
            // When the tip is not past the persisted frame, the range is 0/0.
            if (tipMax > persistedMax)
            {
                volatileMin = persistedMax + 1UL;
                volatileMax = tipMax;
            }
            else
            {
                volatileMin = 0UL;
                volatileMax = 0UL;
            }

            // The volatileMin check excludes the empty 0/0 range. With a cap of 4, the range
            // 91..100 becomes 91..94.
            if (!BypassFlushPlanSpanCap(mask) &&
                _plan.RamPersistenceFlushPlanMaxVolatileWalFrameSpanInclusive is { } spanCap &&
                volatileMin != 0UL &&
                volatileMax >= volatileMin &&
                volatileMax - volatileMin + 1UL > spanCap)
            {
                volatileMax = volatileMin + spanCap - 1UL;
            }

            // Without a merged deadline, the plan is due immediately.
            DateTimeOffset deadlineUtc = mergeDeadlineUtc ?? utcNow;
            return new LorrovexRamPersistenceFlushPlan(
                mask,
                minPri,
                WalUnpersistedByteSpanMinInclusive: walLengthBytes,
                WalUnpersistedByteSpanMaxInclusive: walLengthBytes,
                WalVolatileFrameSequenceMinInclusive: volatileMin,
                WalVolatileFrameSequenceMaxInclusive: volatileMax,
                DeadlineUtc: deadlineUtc);
        }

        /// <summary>Plans driven solely by an explicit request or a checkpoint-coupled flush are not limited by the volatile frame span cap.</summary>
        private static bool BypassFlushPlanSpanCap(ulong reasonMask)
        {
            // Exact equality: a mask that mixes ExplicitRequest with, say, an Interval bit is
            // still capped.
            return reasonMask == LorrovexRamPersistenceFlushReasonMask.ForKind(LorrovexRamPersistenceStrategyKind.ExplicitRequest)
                || reasonMask == LorrovexRamPersistenceFlushReasonMask.ForKind(LorrovexRamPersistenceStrategyKind.CheckpointCoupled);
        }
    }
}
