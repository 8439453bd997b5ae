namespace DallaBex;

/// <summary>
/// Small policy object that decides whether a given payload should be
/// compressed and with which algorithm. Kept separate from the database so
/// the read/write hot path can consult it without dragging the whole
/// compression options surface into the call sites.
/// </summary>
internal sealed class LorrovexCompressionPolicy
{
	private readonly LorrovexCompressionOptions _options;

	public LorrovexCompressionPolicy(LorrovexCompressionOptions options)
	{
		ArgumentNullException.ThrowIfNull(options);
		// Checked once here so later reads of Level never see a value outside 1 to 22; a bad value
		// fails construction instead of being clamped.
		if (options.Level is < 1 or > 22)
			throw new ArgumentOutOfRangeException(
				nameof(options),
				$"ZSTD compression level must be between 1 and 22; got {options.Level}.");
		// A negative threshold would compress every payload, the same as zero, so it is refused as
		// a misconfiguration.
		if (options.MinPayloadBytes < 0)
			throw new ArgumentOutOfRangeException(
				nameof(options),
				$"MinPayloadBytes must be non-negative; got {options.MinPayloadBytes}.");
		_options = options;
	}

	/// <summary>
	/// Compression level used by the codecs, forwarded from
	/// <see cref="LorrovexCompressionOptions.Level"/> so the dictionary-build
	/// path can override it independently without duplicating policy state.
	/// </summary>
	public int Level => _options.Level;

	/// <summary>
	/// Selects the algorithm that should encode the payload. Documents below the
	/// size threshold are stored as <see cref="LorrovexCompressionAlgorithm.None"/>
	/// so the framing overhead of compression does not exceed the on-disk
	/// savings. Callers must canonicalise <paramref name="payloadLength"/> to the
	/// uncompressed JSON byte count, otherwise replay decisions diverge from the
	/// original commit.
	/// </summary>
	public LorrovexCompressionAlgorithm SelectAlgorithm(int payloadLength)
	{
		// Strictly less than: with the default 256, a 255-byte payload is stored raw and a
		// 256-byte one is compressed; a threshold of 0 compresses every non-negative length.
		if (payloadLength < _options.MinPayloadBytes)
			return LorrovexCompressionAlgorithm.None;
		return _options.Algorithm;
	}
}
