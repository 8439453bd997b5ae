using System.Buffers;
using System.Text.Json;
using System.Runtime.InteropServices;

namespace DallaBex;

public readonly record struct LorrovexCollectionUtf8Entry(
	string DocumentId,
	ReadOnlyMemory<byte> Utf8JsonObject);

public sealed record LorrovexCollectionCatalogEntry(
	string CollectionName,
	int DocumentCount,
	IReadOnlyList<LorrovexIndexCatalogEntry> Indexes);

/// <summary>
/// A point-in-time snapshot of compression usage for a database.
/// Compressed bytes are logically accounted at the document's original
/// JSON size; on-disk bytes reflect the payload framing that actually hit
/// the heap mmap and the journal sidecar.
/// </summary>
public sealed record LorrovexCompressionStatistics(
	long TotalDocumentCount,
	long CompressedDocumentCount,
	long UncompressedDocumentCount,
	long CompressedLogicalBytes,
	long CompressedBytesOnDisk,
	long UncompressedBytesOnDisk,
	long PrimaryFileBytes)
{
	public bool HasCompression => CompressedDocumentCount > 0;
	/// <summary>
	/// Counts uncompressed documents at their on-disk size as their logical size, so the total
	/// mixes original JSON bytes for compressed documents with stored bytes for the rest.
	/// </summary>
	public long TotalLogicalBytes => CompressedLogicalBytes + UncompressedBytesOnDisk;
	/// <summary>
	/// Original JSON bytes per compressed on-disk byte, e.g. 4000 logical over 1000 on disk gives
	/// 4.0; null when nothing compressed is stored, avoiding a divide by zero.
	/// </summary>
	public double? CompressionRatio =>
		CompressedBytesOnDisk > 0
			? (double)CompressedLogicalBytes / CompressedBytesOnDisk
			: null;
	/// <summary>
	/// Logical bytes per primary-file byte, null for an empty file; counts in PrimaryFileBytes
	/// beyond the document payloads lower the ratio.
	/// </summary>
	public double? SpaceRatio =>
		PrimaryFileBytes > 0
			? (double)TotalLogicalBytes / PrimaryFileBytes
			: null;
}

/// <summary>
/// Consumer-facing details emitted after a mutation has been durably committed.
/// The notification never includes document JSON or storage paths.
/// </summary>
public readonly record struct DallaBexCommitNotice(
	ulong NewSequence,
	int OperationCount,
	TimeSpan Duration,
	int JournalLineLengthBytes,
	int SnapshotLengthBytes)
{
	/// <summary>
	/// Copies only counts, sequence, timing and lengths, so no document data or path can reach
	/// consumers.
	/// </summary>
	internal static DallaBexCommitNotice From(in LorrovexCommitTelemetry telemetry) =>
		new(
			telemetry.NewSequence,
			telemetry.OperationCount,
			telemetry.Duration,
			telemetry.JournalLineLengthBytes,
			telemetry.SnapshotLengthBytes);
}

/// <summary>
/// A low-cardinality, data-free point-in-time snapshot of a commit-quiesced
/// database. Typed IDs and operations are not included in these values.
/// </summary>
public readonly record struct DallaBexBackupQuiesceSnapshot(
	ulong LastCommittedSequence,
	ulong? JournalSidecarLastCommittedSequence,
	long PrimaryFileLengthBytes,
	long JournalSidecarLengthBytes);

public static class LorrovexDocumentIds
{
	/// <summary>
	/// Version 7 GUIDs lead with a timestamp, so new identifiers sort roughly by creation time; "D"
	/// gives the hyphenated 36-character form.
	/// </summary>
	public static string NewDocumentId() => Guid.CreateVersion7().ToString("D");
}

public readonly struct LorrovexHotSetStatistics(
	long residentBytes,
	long maxResidentBytes,
	int cacheHits,
	int cacheMisses)
{
	public long ResidentBytes { get; } = residentBytes;
	public long MaxResidentBytes { get; } = maxResidentBytes;
	public int CacheHits { get; } = cacheHits;
	public int CacheMisses { get; } = cacheMisses;
}
