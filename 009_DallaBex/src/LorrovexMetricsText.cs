/*
 * Turns one database's telemetry into Prometheus text. FormatPrometheus reads the footprint,
 * sequence, hot-set and commit-duration figures once, up front. It writes each scalar through
 * Gauge or Counter into a shared Write helper, then adds a summary of recent commit durations.
 * Every number goes through Number, so the output does not depend on the thread's culture.
 */
using System.Globalization;
using System.Text;

namespace DallaBex;

/// <summary>Prometheus text exposition (format 0.0.4) of one database's footprint, hot-set and commit-latency figures.</summary>
internal static class LorrovexMetricsText
{
    internal static string FormatPrometheus(LorrovexDatabase database)
    {
        ArgumentNullException.ThrowIfNull(database);
        var footprint = database.GetOnDiskFootprint();
        var sequences = database.GetOnDiskSequenceFootprint();
        var hotSet = database.GetHotSetStatistics();
        var durations = database.GetRecentCommitDurations();
        // 2048 is only the starting capacity; the builder grows if the text is longer.
        var sb = new StringBuilder(2048);

        Gauge(sb, "lorrovex_primary_file_bytes", "Length of the primary file in bytes.", footprint.PrimaryFileLengthBytes);
        Gauge(sb, "lorrovex_journal_sidecar_bytes", "Length of the journal sidecar in bytes.", footprint.JournalSidecarLengthBytes);
        Gauge(sb, "lorrovex_index_sidecar_bytes", "Length of the index sidecar in bytes.", footprint.IndexSidecarLengthBytes);
        Gauge(sb, "lorrovex_btree_sidecar_bytes", "Length of the B-tree sidecar in bytes.", footprint.BtreeSidecarLengthBytes);
        Gauge(sb, "lorrovex_live_committed_sequence", "Last committed sequence in memory.", sequences.LiveLastCommittedSequence);
        Gauge(sb, "lorrovex_primary_snapshot_sequence", "Last committed sequence in the primary snapshot.", sequences.PrimarySnapshotLastCommittedSequence);
        Gauge(sb, "lorrovex_journal_sequence_ahead_of_primary", "Journal tail sequences not yet in the primary snapshot.", sequences.JournalSequenceAheadOfPrimarySnapshot);
        Gauge(sb, "lorrovex_hot_set_resident_bytes", "Document bytes resident in the read cache.", hotSet.ResidentBytes);
        Gauge(sb, "lorrovex_hot_set_max_resident_bytes", "Read cache capacity in bytes.", hotSet.MaxResidentBytes);
        // Hit and miss counts are typed counter and carry the _total suffix, while sizes and
        // sequences are gauges.
        Counter(sb, "lorrovex_hot_set_cache_hits_total", "Read cache hits.", hotSet.CacheHits);
        Counter(sb, "lorrovex_hot_set_cache_misses_total", "Read cache misses.", hotSet.CacheMisses);
        // The last-commit gauge is left out entirely while no commit duration is known.
        if (database.LastCommitDuration is { } last)
        {
            Gauge(sb, "lorrovex_last_commit_duration_seconds", "Duration of the most recent commit.", last.TotalSeconds);
        }

        // With an empty ring no summary block is written, so the quantile indexing below never
        // runs on an empty array.
        if (durations.Count > 0)
        {
            var sorted = durations.Select(static d => d.TotalSeconds).Order().ToArray();
            const string name = "lorrovex_recent_commit_duration_seconds";
            sb.Append("# HELP ").Append(name).Append(" Commit durations in the recent-commit ring.\n");
            sb.Append("# TYPE ").Append(name).Append(" summary\n");
            foreach (var q in (ReadOnlySpan<double>)[0.5, 0.9, 0.99])
            {
                // Nearest rank: for 5 sorted durations, q 0.5 gives ceil(2.5) - 1 = 2, the middle
                // one, and q 0.9 gives ceil(4.5) - 1 = 4, the largest; the clamp keeps the index
                // inside the array.
                var rank = (int)Math.Ceiling(q * sorted.Length) - 1;
                sb.Append(name).Append("{quantile=\"").Append(Number(q)).Append("\"} ")
                    .Append(Number(sorted[Math.Clamp(rank, 0, sorted.Length - 1)])).Append('\n');
            }

            // Sum and count cover the same samples as the quantiles above.
            sb.Append(name).Append("_sum ").Append(Number(sorted.Sum())).Append('\n');
            sb.Append(name).Append("_count ").Append(sorted.Length.ToString(CultureInfo.InvariantCulture)).Append('\n');
        }

        return sb.ToString();
    }

    private static void Gauge(StringBuilder sb, string name, string help, double value) => Write(sb, name, help, "gauge", value);

    private static void Counter(StringBuilder sb, string name, string help, double value) => Write(sb, name, help, "counter", value);

    private static void Write(StringBuilder sb, string name, string help, string type, double value)
    {
        sb.Append("# HELP ").Append(name).Append(' ').Append(help).Append('\n');
        sb.Append("# TYPE ").Append(name).Append(' ').Append(type).Append('\n');
        sb.Append(name).Append(' ').Append(Number(value)).Append('\n');
    }

    /// <summary>
    /// "R" keeps enough digits to read the double back exactly, and the invariant culture always
    /// writes a dot as the decimal separator.
    /// </summary>
    private static string Number(double value) => value.ToString("R", CultureInfo.InvariantCulture);
}
