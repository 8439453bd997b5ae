/*
 * Builds and caches the whole decrypted content of the primary file and of the sidecars. A cached
 * array is returned as is. Otherwise a file whose header parses as paged is materialized through
 * its page cache, and any other file is read whole and opened by the codec. The result stays in
 * the snapshot field until a write, length change or delete clears it.
 */
using DallaBex.IO;

namespace DallaBex.Security;

internal sealed partial class AtRestEncryptingFileAccessPort
{
    private byte[] EnsurePrimaryClear()
    {
        lock (_clearCacheLock)
        {
            return EnsurePrimaryClearUnlocked();
        }
    }

    /// <summary>
    /// Caller must hold _clearCacheLock, since the snapshot field is checked and assigned with no
    /// locking of its own.
    /// </summary>
    private byte[] EnsurePrimaryClearUnlocked()
    {
        var cached = _cachedPrimaryClear;
        if (cached is not null)
        {
            return cached;
        }

        if (TryUsePagedPrimaryUnlocked())
        {
            _cachedPrimaryClear = _pages.Materialize(_inner, _innerRandom, _primaryPath, _context);
            return _cachedPrimaryClear;
        }

        // For a non-paged primary the whole file always goes to OpenPrimary, whereas a non-paged
        // sidecar may stay plain.
        var raw = _inner.ReadAllBytes(_primaryPath);
        _cachedPrimaryClear = LorrovexAtRestEncryptionCodec.OpenPrimary(raw, _context);
        return _cachedPrimaryClear;
    }

    private bool TryUsePagedPrimaryUnlocked()
    {
        if (_pages.TryGetV2Header(out _))
        {
            return true;
        }

        if (!_inner.FileExists(_primaryPath))
        {
            return false;
        }

        var length = _inner.GetFileLengthBytes(_primaryPath);
        if (length < 22)
        {
            return false;
        }

        var prefix = new byte[(int)Math.Min(256L, length)];
        if (_innerRandom is not null)
        {
            _innerRandom.ReadAt(_primaryPath, 0, prefix);
        }
        else
        {
            _inner.ReadAllBytes(_primaryPath).AsSpan(0, prefix.Length).CopyTo(prefix);
        }

        if (!LorrovexAtRestPagedPrimary.TryReadHeader(prefix, out var header))
        {
            return false;
        }

        if (!string.Equals(header.KeyId, _context.KeyId, StringComparison.Ordinal))
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.EncryptionKeyInvalid,
                $"Encrypted primary key id '{header.KeyId}' does not match open options '{_context.KeyId}'.");
        }

        _pages.BindHeader(header);
        return true;
    }

    private byte[] EnsureSidecarClear(string path)
    {
        lock (_clearCacheLock)
        {
            var isIndex = IsIndexSidecar(path);
            var cached = isIndex ? _cachedIndexClear : _cachedBtreeClear;
            if (cached is not null)
            {
                return cached;
            }

            // A paged sidecar is decrypted page by page, and the result is stored in its snapshot
            // field.
            if (TryUsePagedSidecarUnlocked(path))
            {
                var materialized = SidecarPages(path).Materialize(_inner, _innerRandom, path, _context);
                AssignSidecarClearUnlocked(path, materialized);
                return materialized;
            }

            var raw = _inner.ReadAllBytes(path);
            // A sidecar the codec does not recognise as encrypted is cached and returned as its
            // raw bytes.
            var clear = LorrovexAtRestEncryptionCodec.IsEncryptedPrimary(raw)
                ? LorrovexAtRestEncryptionCodec.OpenPrimary(raw, _context)
                : raw;
            if (isIndex)
            {
                _cachedIndexClear = clear;
            }
            else
            {
                _cachedBtreeClear = clear;
            }

            return clear;
        }
    }
}
