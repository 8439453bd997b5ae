/*
 * Keeps the cleartext caches of the primary file and its two sidecars in step, and decides whether
 * a sidecar is stored in the paged format. Each sidecar path is routed by IsIndexSidecar to one
 * page cache and one snapshot field, so any path that is not the index sidecar lands on the B-tree
 * side. Methods ending in Unlocked assume the caller already holds _clearCacheLock.
 */
using DallaBex.IO;

namespace DallaBex.Security;

internal sealed partial class AtRestEncryptingFileAccessPort
{
    internal void InvalidatePrimaryClear()
    {
        lock (_clearCacheLock)
        {
            _cachedPrimaryClear = null;
            _pages.Clear();
        }
    }

    private void InvalidateSidecarClear(string path)
    {
        lock (_clearCacheLock)
        {
            AssignSidecarClearUnlocked(path, null);
            SidecarPages(path).Clear();
        }
    }

    private LorrovexEncryptedPrimaryPageCache SidecarPages(string path) =>
        IsIndexSidecar(path) ? _indexPages : _btreePages;

    private void AssignSidecarClearUnlocked(string path, byte[]? clear)
    {
        if (IsIndexSidecar(path))
        {
            _cachedIndexClear = clear;
        }
        else
        {
            _cachedBtreeClear = clear;
        }
    }

    /// <summary>
    /// Returns true at once when a header is already bound. Otherwise a missing file, or one under
    /// 22 bytes, counts as not paged, and at most the first 256 bytes are parsed. A parsed header
    /// with another key id throws instead of returning false, and a matching header is bound so
    /// later calls skip the probe.
    /// </summary>
    private bool TryUsePagedSidecarUnlocked(string path)
    {
        var cache = SidecarPages(path);
        if (cache.TryGetV2Header(out _))
        {
            return true;
        }

        if (!_inner.FileExists(path))
        {
            return false;
        }

        var length = _inner.GetFileLengthBytes(path);
        if (length < 22)
        {
            return false;
        }

        var prefix = new byte[(int)Math.Min(256L, length)];
        if (_innerRandom is not null)
        {
            _innerRandom.ReadAt(path, 0, prefix);
        }
        else
        {
            _inner.ReadAllBytes(path).AsSpan(0, prefix.Length).CopyTo(prefix);
        }

        if (!LorrovexAtRestPagedPrimary.TryReadHeader(prefix, out var header))
        {
            return false;
        }

        if (!string.Equals(header.KeyId, _context.KeyId, StringComparison.Ordinal))
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.EncryptionKeyInvalid,
                $"Encrypted sidecar key id '{header.KeyId}' does not match open options '{_context.KeyId}'.");
        }

        cache.BindHeader(header);
        return true;
    }

    /// <summary>
    /// A 100-byte source with offset 90 and a 20-byte destination fails, since 20 &gt; 100 - 90.
    /// The int cast runs only once offset is known to lie within the array.
    /// </summary>
    private static void CopyRange(byte[] source, long offset, Span<byte> destination)
    {
        if (offset < 0 || offset > source.Length || destination.Length > source.Length - offset)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.InvalidArgument,
                "Encrypted random-access read is outside the cached cleartext.");
        }

        source.AsSpan((int)offset, destination.Length).CopyTo(destination);
    }
}
