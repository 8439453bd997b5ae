namespace DallaBex;

/// <summary>
/// Controls how <see cref="DallaBexDb{TDocument}"/> encodes committed
/// documents on disk. Compression runs on the commit path and on replay;
/// every read decompresses blobs on demand. Choosing the right settings
/// for your data is a benchmark exercise — this type intentionally keeps
/// the surface small and delegates the curve to <see cref="LorrovexCompressionAlgorithm"/>
/// and <see cref="Level"/>.
/// </summary>
public sealed class LorrovexCompressionOptions
{
	/// <summary>
	/// Compression algorithm applied to committed documents. Defaults to
	/// <see cref="LorrovexCompressionAlgorithm.Zstd"/>, which is fast, produces
	/// small blobs, and is well tested inside DallaBex. Pick the slowest
	/// algorithm that still meets your commit-path SLA and confirm the ratio
	/// with the <see cref="LorrovexCompressionStatistics"/> counters.
	/// </summary>
	public LorrovexCompressionAlgorithm Algorithm { get; init; } = LorrovexCompressionAlgorithm.Zstd;

	/// <summary>
	/// Compression level used by the selected algorithm. Zstd accepts 1–22
	/// (3 is the default ZSTD level). Out-of-range values are rejected at
	/// construction so a misconfigured benchmark does not silently clamp.
	/// </summary>
	public int Level { get; init; } = 3;

	/// <summary>
	/// Documents whose JSON payload is smaller than this threshold are
	/// stored uncompressed. Below a few hundred bytes the framing and
	/// dictionary-build overhead exceed the on-disk savings. Set to
	/// <c>0</c> to compress every document regardless of size, which is
	/// only sane when the workload consists of large documents.
	/// </summary>
	public int MinPayloadBytes { get; init; } = 256;
}
