/*
 * Caches the latest v3 primary file as raw bytes plus its parse, so commits can reuse them instead
 * of re-reading and re-parsing. ApplyCommitResult runs after each commit. It either stores a fully
 * replaced image, replays an in-place append onto the cached bytes through ApplyInPlaceTail,
 * reloads the file from disk, or clears the cache. Readers use TryGetCached, TryGetParsed or
 * TryGetParsedOnly. Above MaxCachedPrimaryBytes only the parse is kept, so _lastPrimaryBytes can
 * be null while _lastParsed is not.
 */
using DallaBex.IO;
using ValmeDor.Hashing;

namespace DallaBex;

/// <summary>Avoids rescanning <c>.mishr</c> records after each v3 in-place save.</summary>
internal sealed class LorrovexV3PrimaryCommitCache
{
    /// <summary>
    /// 32 MiB, that is 33,554,432 bytes; an image one byte larger keeps only its parse.
    /// </summary>
    internal const long MaxCachedPrimaryBytes = 32L * 1024 * 1024;

    private byte[] _lastPrimaryBytes;
    private LorrovexPrimaryV3Codec.ParsedFile _lastParsed;

    /// <summary>
    /// Succeeds only when both bytes and parse are present; a parse-only entry left by StoreParsed
    /// reports false.
    /// </summary>
    public bool TryGetCached(out ReadOnlyMemory<byte> primaryBytes, out LorrovexPrimaryV3Codec.ParsedFile parsed)
    {
        if (_lastParsed == null || _lastPrimaryBytes == null)
        {
            primaryBytes = default;
            parsed = null;
            return false;
        }

        primaryBytes = _lastPrimaryBytes;
        parsed = _lastParsed;
        return true;
    }

    /// <summary>
    /// Unlike the other readers, this returns the parse even when the byte copy was dropped for
    /// size.
    /// </summary>
    public LorrovexPrimaryV3Codec.ParsedFile TryGetParsedOnly() => _lastParsed;

    public LorrovexPrimaryV3Codec.ParsedFile TryGetParsed(ReadOnlySpan<byte> existingPrimary)
    {
        if (_lastParsed == null || _lastPrimaryBytes == null)
        {
            return null;
        }

        // Full byte comparison, so a buffer differing in any byte or in length yields null rather
        // than a stale parse.
        return _lastPrimaryBytes.AsSpan().SequenceEqual(existingPrimary) ? _lastParsed : null;
    }

    /// <summary>
    /// The array is kept by reference, so later changes to it by the caller change the cached image
    /// too.
    /// </summary>
    public void Store(byte[] primaryBytes, LorrovexPrimaryV3Codec.ParsedFile parsed)
    {
        _lastPrimaryBytes = primaryBytes;
        _lastParsed = parsed;
    }

    /// <summary>Keeps a parse-derived catalog when the primary file is too large to cache byte[].</summary>
    public void StoreParsed(LorrovexPrimaryV3Codec.ParsedFile parsed)
    {
        _lastPrimaryBytes = null;
        _lastParsed = parsed;
    }

    public void ApplyInPlaceTail(
        long truncateOffset,
        ReadOnlySpan<byte> tail,
        LorrovexPrimaryV3Codec.ParsedFile parsed,
        ulong sequence,
        uint schemaVersion)
    {
        // With no cached image there is nothing to patch, and offsets beyond int range cannot
        // index an array; in either case the new parse is kept and the bytes dropped. The bound
        // counts four bytes beyond the tail.
        if (_lastPrimaryBytes == null
            || truncateOffset < 0
            || truncateOffset > int.MaxValue
            || truncateOffset + tail.Length + 4L > int.MaxValue)
        {
            _lastPrimaryBytes = null;
            _lastParsed = parsed;
            return;
        }

        // The lambdas capture this local and reassign it when they grow or resize, so the final
        // image is read back from it.
        var updated = _lastPrimaryBytes;
        // The commit routine runs against memory: its writes, length changes, CRC and length
        // queries all go to the cached array, with an empty path.
        LorrovexPrimaryV3InPlaceCommit.Execute(
            path: string.Empty,
            truncateOffset: truncateOffset,
            tail: tail,
            sequence: sequence,
            schemaVersion: schemaVersion,
            writeAt: (offset, data) =>
            {
                var o = checked((int)offset);
                // Example: with 100 bytes cached, writing 10 bytes at offset 95 grows the array to
                // 105 after copying the old 100.
                if (o + data.Length > updated.Length)
                {
                    var grown = new byte[o + data.Length];
                    updated.AsSpan(0, updated.Length).CopyTo(grown);
                    updated = grown;
                }

                data.CopyTo(updated.AsSpan(o));
            },
            setLength: len =>
            {
                var n = checked((int)len);
                // Resizes either way: shrinking 105 to 90 keeps the first 90 bytes, growing pads
                // with zeros.
                var resized = new byte[n];
                var c = Math.Min(n, updated.Length);
                if (c > 0)
                {
                    updated.AsSpan(0, c).CopyTo(resized);
                }

                updated = resized;
            },
            computeBodyCrc: () => LorrovexIeeeCrc32.Compute(updated.AsSpan()),
            getLength: () => updated.Length);

        _lastPrimaryBytes = updated;
        _lastParsed = parsed;
    }

    public void ApplyCommitResult(
        IFileAccessPort files,
        string path,
        LorrovexPrimaryCommitResult commit,
        ulong sequence,
        uint schemaVersion)
    {
        if (commit.V3Parsed != null && commit.FullReplaceBytes != null)
        {
            if (commit.FullReplaceBytes.Length > MaxCachedPrimaryBytes)
            {
                StoreParsed(commit.V3Parsed);
                return;
            }

            Store(commit.FullReplaceBytes, commit.V3Parsed);
            return;
        }

        if (commit.V3Parsed != null && commit.UsedInPlaceAppend)
        {
            // Replay needs the pre-commit image, the truncate offset and the tail; without any of
            // them the file is read back instead.
            if (_lastPrimaryBytes != null && commit.InPlaceTruncateOffset is { } truncate
                                          && commit.InPlaceTail != null)
            {
                ApplyInPlaceTail(
                    truncateOffset: truncate,
                    tail: commit.InPlaceTail,
                    parsed: commit.V3Parsed,
                    sequence: sequence,
                    schemaVersion: schemaVersion);
                return;
            }

            StoreParsedOrReload(files, path, commit.V3Parsed);
            return;
        }

        if (commit.V3Parsed != null)
        {
            StoreParsedOrReload(files, path, commit.V3Parsed);
            return;
        }

        // No parse came back, so both fields are cleared rather than left describing an older
        // file.
        Invalidate();
    }

    private void StoreParsedOrReload(IFileAccessPort files, string path, LorrovexPrimaryV3Codec.ParsedFile parsed)
    {
        // If either the file on disk or the parse's arena length exceeds 32 MiB, only the parse is
        // kept; otherwise the whole file is read into memory.
        if (files.GetFileLengthBytes(path) > MaxCachedPrimaryBytes
            || parsed.EffectiveArenaLength > MaxCachedPrimaryBytes)
        {
            StoreParsed(parsed);
            return;
        }

        Store(files.ReadAllBytes(path), parsed);
    }

    public void Invalidate()
    {
        _lastPrimaryBytes = null;
        _lastParsed = null;
    }
}
