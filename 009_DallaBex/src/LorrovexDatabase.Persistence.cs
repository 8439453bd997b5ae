using DallaBex.Internal;
using DallaBex.IO;

namespace DallaBex;

public sealed partial class LorrovexDatabase
{
    /// <summary>Returns an immutable snapshot of collections and tracked document ids currently in memory.</summary>
    public LorrovexDatabaseCatalogSnapshot GetCatalogSnapshot()
    {
        ThrowIfDisposed();
        return LorrovexCatalogSnapshotBuilder.Capture(_engine.Live);
    }

    /// <summary>Returns compression statistics for the live state and volume.</summary>
    public LorrovexCompressionStatistics GetCompressionStatistics()
    {
        ThrowIfDisposed();
        return LorrovexCompressionStatisticsReader.Capture(_engine.Live, _engine.Volume);
    }

    /// <summary>Commits one schema-version journal operation and sets the schema version. No-op when already equal — callers own migrations.</summary>
    public void AdvanceSchemaVersion(uint newVersion)
    {
        ThrowIfDisposed();
        // The comparison reads the live version without the lock. Two racing calls with the same
        // new value can both commit.
        if (SchemaVersion == newVersion)
        {
            return;
        }

        CommitImmediate(
            state =>
            {
                state.SchemaVersion = newVersion;
            },
            new LorrovexWriteOperation(
                LorrovexWriteOperationKind.SchemaVersionBump,
                string.Empty,
                newVersion.ToString(System.Globalization.CultureInfo.InvariantCulture)));
    }

    /// <summary>Current length in bytes of the journal sidecar on disk (0 if the sidecar does not exist).</summary>
    public Task<long> GetJournalSidecarLengthBytesAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        return LorrovexVolumeMetrics.JournalSidecarLengthBytesAsync(_engine.Volume, cancellationToken);
    }

    public Task<LorrovexOnDiskFootprint> GetOnDiskFootprintAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        return LorrovexVolumeMetrics.FootprintAsync(_engine.Volume, cancellationToken);
    }

    public Task<int> GetJournalSidecarLineCountAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        return LorrovexVolumeMetrics.JournalSidecarLineCountAsync(_engine.Volume, cancellationToken);
    }

    public Task<LorrovexOnDiskSequenceFootprint> GetOnDiskSequenceFootprintAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        return LorrovexVolumeMetrics.SequenceFootprintAsync(_engine.Volume, _engine.Live.LastCommittedSequence, cancellationToken);
    }

    /// <summary>Returns the live schema version.</summary>
    public uint SchemaVersion
    {
        get
        {
            ThrowIfDisposed();
            return _engine.Live.SchemaVersion;
        }
    }

    /// <summary>Returns the duration of the most recent commit.</summary>
    public TimeSpan? LastCommitDuration
    {
        get
        {
            ThrowIfDisposed();
            return _lastCommitDuration;
        }
    }

    /// <summary>Returns the current length in bytes of the journal sidecar (0 if missing).</summary>
    public long GetJournalSidecarLengthBytes()
    {
        ThrowIfDisposed();
        return LorrovexVolumeMetrics.JournalSidecarLengthBytes(_engine.Volume);
    }

    /// <summary>Returns on-disk sizes for primary + sidecar.</summary>
    public LorrovexOnDiskFootprint GetOnDiskFootprint()
    {
        ThrowIfDisposed();
        return LorrovexVolumeMetrics.Footprint(_engine.Volume);
    }

    public int GetJournalSidecarLineCount()
    {
        ThrowIfDisposed();
        return LorrovexVolumeMetrics.JournalSidecarLineCount(_engine.Volume);
    }

    public LorrovexOnDiskSequenceFootprint GetOnDiskSequenceFootprint()
    {
        ThrowIfDisposed();
        return LorrovexVolumeMetrics.SequenceFootprint(_engine.Volume, _engine.Live.LastCommittedSequence);
    }

    /// <summary>True when the live last committed sequence is ahead of what is on disk; <see langword="false"/> once disposed.</summary>
    internal bool TryGetLiveJournalSequenceAheadOfPrimarySnapshotForMetrics(out long lag)
    {
        lag = 0;
        if (_disposed)
        {
            return false;
        }

        return LorrovexVolumeMetrics.TryLiveJournalSequenceAhead(
            _engine.Volume,
            _engine.Live.LastCommittedSequence,
            out lag);
    }

    /// <summary>Registers an observable gauge for the live sequence lag on <paramref name="meter"/>.</summary>
    internal void AttachLiveSequenceLagGauge(System.Diagnostics.Metrics.Meter meter, string databaseFilePathForMeasurementTag)
    {
        ArgumentNullException.ThrowIfNull(meter);
        ArgumentNullException.ThrowIfNull(databaseFilePathForMeasurementTag);
        _unregisterLiveSequenceLagGauge =
            LorrovexLiveSequenceLagGaugeSupport.Register(meter, this, databaseFilePathForMeasurementTag);
    }

    /// <summary>Formats this instance's metrics as Prometheus exposition text.</summary>
    public string FormatPrometheusMetrics()
    {
        ThrowIfDisposed();
        return LorrovexMetricsText.FormatPrometheus(this);
    }

    /// <summary>Current document hot-set / read cache occupancy (zeros for stores with no pager).</summary>
    public LorrovexHotSetStatistics GetHotSetStatistics()
    {
        ThrowIfDisposed();
        var pager = _engine.Live.State.Pager;
        return pager is null
            ? new LorrovexHotSetStatistics(0, 0, 0, 0)
            : new LorrovexHotSetStatistics(pager.ResidentBytes, pager.MaxResidentBytes, pager.CacheHits, pager.CacheMisses);
    }

    /// <summary>Copies the bounded ring of recent commit durations (oldest first). Empty when sampling was disabled.</summary>
    public IReadOnlyList<TimeSpan> GetRecentCommitDurations()
    {
        ThrowIfDisposed();
        if (_commitLatencyRing is null)
        {
            return Array.Empty<TimeSpan>();
        }

        lock (_latencyRingLock)
        {
            if (_latencyRingCount == 0)
            {
                return Array.Empty<TimeSpan>();
            }

            var cap = _commitLatencyRing.Length;
            var snapshot = new TimeSpan[_latencyRingCount];
            for (var i = 0; i < _latencyRingCount; i++)
            {
                // Reads from head for count slots, which gives oldest-first order. Example:
                // capacity 3, head 2 and ring [s4, s5, s3] give [s3, s4, s5].
                snapshot[i] = _commitLatencyRing[(_latencyRingHead + i) % cap];
            }

            return snapshot;
        }
    }
}
