using System.Diagnostics.Metrics;

namespace DallaBex;

/// <summary>Observable gauge for how far the live committed sequence runs ahead of the primary snapshot on disk.</summary>
internal static class LorrovexLiveSequenceLagGaugeSupport
{
    internal const string GaugeName = "lorrovex.fs.live_sequence_lag";
    internal const string PathTagName = "lorrovex.database.path";

    /// <summary>
    /// Registers the gauge on <paramref name="meter"/>. A meter cannot drop a single instrument, so
    /// the returned action detaches the database: after it runs, or once the database is disposed,
    /// the gauge reports nothing.
    /// </summary>
    internal static Action Register(Meter meter, LorrovexDatabase database, string pathTag)
    {
        ArgumentNullException.ThrowIfNull(meter);
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(pathTag);
        LorrovexDatabase? target = database;
        var tag = new KeyValuePair<string, object?>(PathTagName, pathTag);
        meter.CreateObservableGauge(
            GaugeName,
            () =>
            {
                var db = Volatile.Read(ref target);
                return db is not null && db.TryGetLiveJournalSequenceAheadOfPrimarySnapshotForMetrics(out long lag)
                    ? [new Measurement<long>(lag, tag)]
                    : Array.Empty<Measurement<long>>();
            },
            unit: "{commit}",
            description: "Committed sequences not yet in the primary snapshot on disk.");
        return () => Volatile.Write(ref target, null);
    }
}
