#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics.Metrics;

namespace DallaBex;

/// <summary>Options applied when opening or creating a Lorrovex database file.</summary>
public sealed class LorrovexOpenOptions
{
  /// <summary>Absolute or relative path to the on-disk database file.</summary>
  public required string DatabaseFilePath { get; init; }

  /// <summary>When true, a missing database file is initialized instead of opened.</summary>
  public bool CreateIfNotExists { get; init; }

  /// <summary>Optional synchronous hook after each successful commit (invoked on the committing thread).</summary>
  public Action<LorrovexCommitCompletedEventArgs>? CommitCompleted { get; init; }

  /// <summary>Working-set budget for resident document bodies (bytes).</summary>
  public long MaxResidentDocumentBytes { get; init; } = 64L * 1024 * 1024;

  /// <summary>When true, each successful commit stamps revision identifiers on the written documents.</summary>
  public bool StampRevisionIds { get; init; } = true;

  /// <summary>Replica identifier embedded in revision identifiers (single logical writer).</summary>
  public string ReplicaId { get; init; } = "local";

  /// <summary>When true, the database is kept as a single-file volume.</summary>
  public bool SingleFileVolume { get; init; } = true;

  /// <summary>Maximum number of B-tree pages kept resident in memory.</summary>
  public int MaxResidentBTreePages { get; init; } = 4096;

  /// <summary>Optional instrumentation hooks (virtual no-ops by default).</summary>
  public ILorrovexPersistenceInstrumentation? Instrumentation { get; init; }

  /// <summary>Optional meter: when set, opens <c>lorrovex.fs.journal_chain_footprint_bytes</c> (and <c>lorrovex.fs.checkpoint_disk_footprint</c> only under opt-in <see cref="Instrumentation"/>).</summary>
  public Meter? EngineMetricsMeter { get; init; }

  /// <summary>When <c>true</c>, on-disk validation passes run over the whole file when it is opened.</summary>
  public bool VerifyFullFileIntegrityOnOpen { get; init; }

  /// <summary>
  /// When <c>true</c>, queries that fall back to a full resident document scan are permitted; when <c>false</c> (default), they throw <see cref="LorrovexPersistenceException"/> with
  /// <see cref="LorrovexPersistenceErrorCode.IndexRequired"/>.
  /// </summary>
  public bool AllowUnindexedQuery { get; init; }

  /// <summary>Optional schema migration ladder applied during <see cref="LorrovexEngine.OpenOrCreateAsync"/>.</summary>
  public IReadOnlyList<ILorrovexMigration>? Migrations { get; init; }

  /// <summary>When set, the engine pre-sizes an internal ring buffer used to capture commit queue latency samples.</summary>
  public int? CommitLatencyRingCapacity { get; init; }

  /// <summary>When <c>true</c>, document <c>CreatedUtc</c> / <c>UpdatedUtc</c> fields are stamped by the engine at commit time.</summary>
  public bool StampDocumentMetadataUtc { get; init; }

  /// <summary>Durability mode used for journal writes.</summary>
  public LorrovexWriteDurability WriteDurability { get; init; }

  /// <summary>
  /// When <b>not</b> <see cref="LorrovexWriteDurability.Fast"/>, this field is ignored (full durability still picks a fixed policy).
  /// Under <see cref="LorrovexWriteDurability.Fast"/>, non-null values set the threshold (0 = off); null uses <see cref="LorrovexJournalCheckpointPolicy.FastModeDefaultJournalCheckpointThresholdBytes"/>.
  /// </summary>
  public long? FastJournalCheckpointThresholdBytes { get; init; }

  /// <summary>Same as <see cref="FastJournalCheckpointThresholdBytes"/> but for age-based checkpointing under <see cref="LorrovexWriteDurability.Fast"/>.</summary>
  public TimeSpan? FastJournalCheckpointMaxAge { get; init; }

  /// <summary>Optional logical time delay after applying a <b>committed</b> commit (commit is visible in the resident state immediately).</summary>
  public TimeSpan? FastGroupCommitInterval { get; init; }

  /// <summary>Optional clock for retention math (defaults to <see cref="TimeProvider.System"/>).</summary>
  public TimeProvider? TimeProvider { get; init; }

  /// <summary>Optional interval for automatic TTL sweeps.</summary>
  public TimeSpan? AutomaticTtlSweepInterval { get; init; }

  /// <summary>
  /// First-party encryption-at-rest configuration. When enabled, the <strong>primary</strong> <c>.lorrovex</c> file and each <strong>journal</strong> line body are wrapped in versioned AEAD envelopes at write and unwrapped on load.
  /// </summary>
  public Security.LorrovexEncryptionAtRestOptions? EncryptionAtRest { get; init; }

  /// <summary>
  /// Optional on-disk compression configuration. When enabled, the <b>document text blob</b> region is stored as a zstd frame
  /// (or verbatim fallback when the coder does not help). When encryption-at-rest is active, <b>zstd-first</b> for the blob composes with the journal segment frame and the
  /// <code>.lorrovexi</code> / <code>.lorrovext</code> sidecars with per-artifact zstd-first + verbatim fallback (<code>MCMP</code> / <code>MIAS</code> / <code>MBTS</code>).
  /// </summary>
  public LorrovexCompressionOptions? Compression { get; init; }

  /// <summary>Describes the journal checkpoint policy derived from these options.</summary>
  public LorrovexJournalCheckpointPolicy DescribeJournalCheckpointPolicy() => LorrovexJournalCheckpointPolicy.FromOpenOptions(this);
}
