/*
 * Holds the RAM persistence settings: a hard volatile budget with an optional smaller soft budget,
 * the strategy polling interval, the Quartz thread pool size, an optional cap on a flush plan's
 * WAL frame span, and an ordered list of strategies. Validate checks the scalar settings first and
 * then each strategy in list order, returning the first failure as a single error result.
 * Constructing the record does not run Validate. CreateDefaultForDevelopment yields a plan that
 * passes those checks, with one enabled Interval strategy and one enabled RamUtilization strategy.
 */
using System.Collections.Immutable;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Ram;

/// <summary>
/// Canonical plan for volatile RAM read residency and durable RAM→<c>_Data.mshdb</c> persistence strategies.
/// Disabled strategies are retained as configuration but do not influence scheduling.
/// </summary>
public sealed record LorrovexRamPersistencePlan(
    long RamVolatileBudgetBytes,
    TimeSpan RamStrategyPollInterval,
    ImmutableArray<LorrovexRamPersistenceStrategy> Strategies,
    LorrovexRamReadRetentionPolicy ReadRetentionPolicy=LorrovexRamReadRetentionPolicy.RetainUntilDurable,
    long? RamVolatileBudgetSoftBytes=null,
    int RamPersistenceQuartzThreadPoolSize=2,
    ulong? RamPersistenceFlushPlanMaxVolatileWalFrameSpanInclusive=null)
{
    /// <summary>Minimum Quartz polling interval when any strategy is active.</summary>
    public static readonly TimeSpan MinimumPollInterval=TimeSpan.FromMilliseconds(50);

    /// <summary>Maximum Quartz polling interval.</summary>
    public static readonly TimeSpan MaximumPollInterval=TimeSpan.FromHours(1);

    /// <summary>Smallest allowed <see cref="RamPersistenceQuartzThreadPoolSize" />.</summary>
    public static readonly int MinimumRamPersistenceQuartzThreadPoolSize=1;

    /// <summary>Largest allowed <see cref="RamPersistenceQuartzThreadPoolSize" />.</summary>
    public static readonly int MaximumRamPersistenceQuartzThreadPoolSize=64;

    /// <summary>Maximum <see cref="RamPersistenceFlushPlanMaxVolatileWalFrameSpanInclusive" />.</summary>
    public static readonly ulong MaximumFlushPlanVolatileWalFrameSpanInclusive=50_000_000UL;
    /// <summary>
    /// Development-friendly defaults (64 MiB hard RSS budget, moderate strategies).
    /// </summary>
    public static LorrovexRamPersistencePlan CreateDefaultForDevelopment()
    {
        // 64L*1024L*1024L is 67,108,864 bytes, and the 250 ms poll interval lies inside the 50 ms
        // to 1 h range. The omitted parameters keep their defaults: a 2-thread pool and no flush
        // span cap.
        return new LorrovexRamPersistencePlan(
            RamVolatileBudgetBytes:64L*1024L*1024L,
            RamStrategyPollInterval:TimeSpan.FromMilliseconds(250),
            Strategies:
            [
                new LorrovexRamPersistenceStrategy(
                    LorrovexRamPersistenceStrategyKind.Interval,
                    50,
                    true,
                    new LorrovexRamPersistenceStrategyParameters(IntervalPeriod:TimeSpan.FromSeconds(1))),
                new LorrovexRamPersistenceStrategy(
                    LorrovexRamPersistenceStrategyKind.RamUtilization,
                    10,
                    true,
                    new LorrovexRamPersistenceStrategyParameters(RamUtilizationTriggerFraction:0.5)),
            ],
            ReadRetentionPolicy:LorrovexRamReadRetentionPolicy.RetainUntilDurable,
            RamVolatileBudgetSoftBytes:null);
    }

    /// <summary>
    /// Validates budgets, polling, thread pool and flush span ranges and the parameters of enabled strategies.
    /// </summary>
    public Result Validate()
    {
        // Zero and negative budgets are both rejected here, before the soft budget check that
        // compares against this value.
        if(RamVolatileBudgetBytes<=0)
            return Result.Error(new SimpleError("RamVolatileBudgetBytes must be positive.","MDB_RAM_BUDGET",ErrorSeverity.Error));

        if(RamVolatileBudgetSoftBytes is { } soft)
        {
            if(soft<=0)
                return Result.Error(new SimpleError("RamVolatileBudgetSoftBytes must be positive when set.","MDB_RAM_SOFT_BUDGET",ErrorSeverity.Error));
            // With a 64 MiB hard budget, a soft budget of 67,108,864 fails here, while 67,108,863
            // passes.
            if(soft>=RamVolatileBudgetBytes)
                return Result.Error(new SimpleError("RamVolatileBudgetSoftBytes must be strictly less than RamVolatileBudgetBytes.","MDB_RAM_SOFT_BUDGET",ErrorSeverity.Error));
        }

        // Both bounds are inclusive: exactly 50 ms or exactly 1 h passes, and 49 ms fails.
        if(RamStrategyPollInterval<MinimumPollInterval||RamStrategyPollInterval>MaximumPollInterval)
            return Result.Error(new SimpleError("RamStrategyPollInterval is out of allowed range.","MDB_RAM_POLL",ErrorSeverity.Error));

        // The default of 2 passes, while 0 or 65 returns MDB_RAM_QUARTZ.
        if(RamPersistenceQuartzThreadPoolSize<MinimumRamPersistenceQuartzThreadPoolSize
           || RamPersistenceQuartzThreadPoolSize>MaximumRamPersistenceQuartzThreadPoolSize)
        {
            return Result.Error(new SimpleError($"RamPersistenceQuartzThreadPoolSize must be in [{MinimumRamPersistenceQuartzThreadPoolSize}, {MaximumRamPersistenceQuartzThreadPoolSize}].","MDB_RAM_QUARTZ",ErrorSeverity.Error));
        }

        // A null cap skips these checks entirely; when set, the cap must lie in 1 through
        // 50,000,000 inclusive.
        if(RamPersistenceFlushPlanMaxVolatileWalFrameSpanInclusive is { } planSpanCap)
        {
            if(planSpanCap<1)
            {
                return Result.Error(new SimpleError(
                    "RamPersistenceFlushPlanMaxVolatileWalFrameSpanInclusive must be at least 1 when set.",
                    "MDB_RAM_FLUSH_SPAN",
                    ErrorSeverity.Error));
            }

            if(planSpanCap>MaximumFlushPlanVolatileWalFrameSpanInclusive)
            {
                return Result.Error(new SimpleError(
                    $"RamPersistenceFlushPlanMaxVolatileWalFrameSpanInclusive must be <= {MaximumFlushPlanVolatileWalFrameSpanInclusive}.",
                    "MDB_RAM_FLUSH_SPAN",
                    ErrorSeverity.Error));
            }
        }

        // Disabled strategies are iterated too, but ValidateStrategy returns success for them, so
        // only enabled entries can fail; the loop stops at the first failing one.
        foreach(var strategy in Strategies)
        {
            var strategyResult=ValidateStrategy(strategy);
            if(strategyResult.IsError(out var err))
                return Result.Error(err);
        }

        return Result.Success();
    }

    private static Result ValidateStrategy(LorrovexRamPersistenceStrategy s)
    {
        // A disabled strategy with missing or out-of-range parameters is accepted, so disabled
        // entries are kept only as configuration.
        if(!s.Enabled)
            return Result.Success();

        // Each enabled kind checks only its own parameter. Interval needs IntervalPeriod above
        // zero, and RamUtilization needs a fraction strictly between 0 and 1, so 0.5 passes and
        // 1.0 fails. LsnByteThreshold needs a positive byte threshold and Idle a positive quiet
        // period. RamHardCapProximity is the one kind whose parameter may be null; when set, it
        // must be in (0,1], so exactly 1 passes. ShutdownDrain, ExplicitRequest, CheckpointCoupled
        // and any unlisted kind value always succeed.
        return s.Kind switch
        {
            LorrovexRamPersistenceStrategyKind.Interval=>
                s.Parameters.IntervalPeriod is { } p&&p>TimeSpan.Zero
                    ? Result.Success()
                    : Result.Error(new SimpleError("Interval strategy requires positive IntervalPeriod.","MDB_RAM_STRATEGY",ErrorSeverity.Error)),
            LorrovexRamPersistenceStrategyKind.RamUtilization=>
                s.Parameters.RamUtilizationTriggerFraction is { } f&&f>0&&f<1
                    ? Result.Success()
                    : Result.Error(new SimpleError("RamUtilization requires RamUtilizationTriggerFraction in (0,1).","MDB_RAM_STRATEGY",ErrorSeverity.Error)),
            LorrovexRamPersistenceStrategyKind.RamHardCapProximity=>
                s.Parameters.HardCapProximityFraction is not { } f||(f>0&&f<=1)
                    ? Result.Success()
                    : Result.Error(new SimpleError("RamHardCapProximity requires HardCapProximityFraction in (0,1] when set.","MDB_RAM_STRATEGY",ErrorSeverity.Error)),
            LorrovexRamPersistenceStrategyKind.LsnByteThreshold=>
                s.Parameters.UnpersistedBytesThreshold is { } t&&t>0
                    ? Result.Success()
                    : Result.Error(new SimpleError("LsnByteThreshold requires positive UnpersistedBytesThreshold.","MDB_RAM_STRATEGY",ErrorSeverity.Error)),
            LorrovexRamPersistenceStrategyKind.Idle=>
                s.Parameters.IdleQuietPeriod is { } q&&q>TimeSpan.Zero
                    ? Result.Success()
                    : Result.Error(new SimpleError("Idle requires positive IdleQuietPeriod.","MDB_RAM_STRATEGY",ErrorSeverity.Error)),
            LorrovexRamPersistenceStrategyKind.ShutdownDrain=>Result.Success(),
            LorrovexRamPersistenceStrategyKind.ExplicitRequest=>Result.Success(),
            LorrovexRamPersistenceStrategyKind.CheckpointCoupled=>Result.Success(),
            _=>Result.Success(),
        };
    }
}
