/*
 * Wires a live database into a RAM persistence coordinator and, once started, into a Quartz-based
 * scheduler that drives it. The constructor builds the coordinator around three small adapters,
 * which forward WAL progress reads, OS flush requests and diagnostics to the same live database
 * object. Start creates the scheduler only when the plan has an enabled strategy. It names the
 * scheduler from a hash of the database path plus a per-open token and passes it the periods of
 * enabled Interval strategies. Dispose stops the scheduler, while the coordinator stays reachable
 * through its property.
 */
using System.Globalization;
using System.Text;
using Robotico.Result.Errors;

namespace TalreVio.Ram;

/// <summary>
/// Bundles the async coordinator with Quartz RAM persistence and durable WAL / OS flush wiring for a live database.
/// </summary>
internal sealed class LorrovexRamPersistenceHost:IDisposable
{
    private readonly TalreVio.LorrovexLiveDatabase _live;

    private readonly LorrovexRamPersistencePlan _plan;

    private readonly LorrovexRamPersistenceCoordinator _coordinator;

    private LorrovexQuartzRamScheduler? _scheduler;

    private bool _disposed;

    public LorrovexRamPersistenceHost(TalreVio.LorrovexLiveDatabase live, LorrovexRamPersistencePlan plan)
    {
        _live=live;
        _plan=plan;
        // The coordinator exists from construction onward, even if Start never creates a
        // scheduler, so Coordinator is usable whichever strategies are enabled.
        _coordinator=new LorrovexRamPersistenceCoordinator(
            _plan,
            new LiveWalSignals(_live),
            new LiveFlushChannel(_live),
            new LiveRamDiagnostics(_live));
    }

    public LorrovexRamPersistenceCoordinator Coordinator => _coordinator;

    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A second Start call does nothing while a scheduler exists; after Dispose, the disposed
        // check above throws first.
        if(_scheduler!=null)
            return;
        var anyEnabled=false;
        foreach(var s in _plan.Strategies)
        {
            if(!s.Enabled)
                continue;
            anyEnabled=true;
            break;
        }

        // With every strategy disabled or an empty list, no scheduler is created and _scheduler
        // stays null, so a later Start runs this check again.
        if(!anyEnabled)
            return;
        // The "N" format gives 32 hex digits without hyphens, and the first 12 become the per-open
        // token, so two opens of the same file still get distinct scheduler names.
        var openId=Guid.NewGuid().ToString("N",CultureInfo.InvariantCulture).Substring(0,12);
        var instanceName=BuildRamSchedulerInstanceName(_live.DatabaseFilePathInternal,openId);
        var intervalPeriods=new List<TimeSpan>();
        foreach(var s in _plan.Strategies)
        {
            if(!s.Enabled||s.Kind!=LorrovexRamPersistenceStrategyKind.Interval)
                continue;
            // An enabled Interval strategy with a null IntervalPeriod is skipped here rather than
            // rejected; the plan's Validate reports that case when it is called.
            if(s.Parameters.IntervalPeriod is { } p)
                intervalPeriods.Add(p);
        }

        _scheduler=new LorrovexQuartzRamScheduler(
            _coordinator,
            instanceName,
            _plan.RamPersistenceQuartzThreadPoolSize,
            _plan.RamStrategyPollInterval,
            intervalPeriods);
        _scheduler.Start();
    }

    public void Dispose()
    {
        if(_disposed)
            return;
        // Setting the flag before disposing the scheduler makes repeated Dispose calls return
        // early and makes later Start calls throw.
        _disposed=true;
        _scheduler?.Dispose();
        _scheduler=null;
    }

    internal static string BuildRamSchedulerInstanceName(string databaseFilePath,string openCorrelationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(databaseFilePath);
        ArgumentException.ThrowIfNullOrEmpty(openCorrelationToken);
        // Normalizing separators and dropping trailing slashes makes "C:\db\a\" and "C:/db/a" hash
        // to the same value.
        var normalized=databaseFilePath.Replace('\\','/').TrimEnd('/');
        // GetMaxByteCount over-sizes the buffer, so only the first n bytes actually written are
        // hashed and the uninitialized tail is ignored.
        var bytes=GC.AllocateUninitializedArray<byte>(Encoding.UTF8.GetMaxByteCount(normalized.Length));
        var n=Encoding.UTF8.GetBytes(normalized.AsSpan(),bytes);
        var hash=Fnv1a64(bytes.AsSpan(0,n));
        var shortTok=SanitizeQuartzNameToken(openCorrelationToken,24);
        // The name is "TalreVioRam-" plus 16 lowercase hex digits and at most 24 token characters,
        // so it includes the database path hash and a per-open token.
        return $"TalreVioRam-{hash:x16}-{shortTok}";
    }

    private static ulong Fnv1a64(ReadOnlySpan<byte> data)
    {
        // These are the standard 64-bit FNV-1a offset basis and prime; each byte is XORed in
        // before the multiply, which wraps modulo 2^64.
        const ulong offset=14695981039346656037UL;
        const ulong prime=1099511628211UL;
        var h=offset;
        for(var i=0;i<data.Length;i++)
        {
            h^=data[i];
            h*=prime;
        }

        return h;
    }

    private static string SanitizeQuartzNameToken(string token,int maxLen)
    {
        var sb=new StringBuilder(Math.Min(token.Length,maxLen));
        foreach(var ch in token)
        {
            if(char.IsAsciiLetterOrDigit(ch))
            {
                sb.Append(ch);
                if(sb.Length>=maxLen)
                    break;
            }
        }

        // Only ASCII letters and digits are kept, up to maxLen; a token with none of them yields
        // "open", so the name never ends in a bare hyphen.
        return sb.Length>0?sb.ToString():"open";
    }

    private sealed class LiveWalSignals:ILorrovexRamCoordinatorWalSignals
    {
        private readonly TalreVio.LorrovexLiveDatabase _live;

        public LiveWalSignals(TalreVio.LorrovexLiveDatabase live)=>_live=live;

        public long GetPolicyPressureBytes() =>
            _live.RamPersistenceCoordinatorPolicyPressureBytesForBackgroundTick();

        public ulong WalNextFrameSequenceExclusive() =>
            _live.WalNextFrameSequenceExclusive;

        public ulong WalLastOsFlushedFrameSequenceInclusive() =>
            _live.WalLastOsFlushedWalFrameSequenceInclusive;
    }

    private sealed class LiveFlushChannel:ILorrovexRamCoordinatorFlushChannel
    {
        private readonly TalreVio.LorrovexLiveDatabase _live;

        public LiveFlushChannel(TalreVio.LorrovexLiveDatabase live)=>_live=live;

        public void RequestFlushWithCompletion(
            LorrovexRamPersistenceFlushPlan flushPlan,
            Action<Robotico.Result.Result> onComplete) =>
            _live.EnqueueRamOsFlush(onComplete);
    }

    private sealed class LiveRamDiagnostics:ILorrovexRamCoordinatorDiagnosticSink
    {
        private readonly TalreVio.LorrovexLiveDatabase _live;

        public LiveRamDiagnostics(TalreVio.LorrovexLiveDatabase live)=>_live=live;

        public void Publish(string code,string message) =>
            _live.PublishRamPersistenceDiagnostic(code,message);
    }
}
