/*
 * Keeps an immutable, ordinally keyed map from key id to a private copy of each key, validated at
 * construction to be non-null and KeyByteLength long, and hands keys out by id. Dispose sets a
 * flag once, swaps in an empty map and zeroes the old key arrays. Lookups read the flag and the
 * map with volatile reads, so a disposal racing a lookup is reported as disposed rather than as an
 * unknown id.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;

using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Security;

/// <summary>
/// Holds opaque <c>mdbenc:1:</c> ids mapped to 32-byte AES-256 material in memory (for tests and single-process hosts).
/// </summary>
public sealed class LorrovexStaticSecretProvider : ILorrovexSecretProvider, IDisposable
{
    /// <summary>
    /// Replaced once, by Dispose, with an empty map; lookups read it through Volatile.Read.
    /// </summary>
    private ImmutableDictionary<string, byte[]> _keys;
    /// <summary>
    /// Stays 0 until Dispose runs, then becomes 1; the Interlocked exchange makes the zeroing
    /// happen only once.
    /// </summary>
    private int _disposed;

    public LorrovexStaticSecretProvider(IReadOnlyDictionary<string, byte[]> keys)
    {
        ArgumentNullException.ThrowIfNull(keys);

        var builder = ImmutableDictionary.CreateBuilder<string, byte[]>(StringComparer.Ordinal);
        foreach (var (id, raw) in keys)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                throw new ArgumentException("Key id cannot be null or whitespace.", nameof(keys));
            }

            if (raw is null)
            {
                throw new ArgumentNullException(nameof(keys), "Key value cannot be null.");
            }

            if (raw.Length != LorrovexAesGcmSeal.KeyByteLength)
            {
                throw new ArgumentException($"Key '{id}' must be {LorrovexAesGcmSeal.KeyByteLength} bytes.", nameof(keys));
            }

            // Each key is copied, so zeroing on Dispose clears these copies and not the caller's
            // arrays.
            builder[id] = raw.ToArray();
        }

        _keys = builder.ToImmutable();
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Swapping before zeroing means lookups that start afterwards see the empty map instead of
        // arrays being cleared.
        var snapshot = Interlocked.Exchange(ref _keys, ImmutableDictionary<string, byte[]>.Empty);
        foreach (var value in snapshot.Values)
        {
            CryptographicOperations.ZeroMemory(value);
        }
    }

    public Result<ReadOnlyMemory<byte>> TryGetDataEncryptionKey(string keyId)
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return Result.Error<ReadOnlyMemory<byte>>(new SimpleError("Secret provider is disposed.", "MDB_ENCRYPTION_KEY"));
        }

        if (string.IsNullOrWhiteSpace(keyId))
        {
            return Result.Error<ReadOnlyMemory<byte>>(new SimpleError("KeyId is required.", "MDB_ENCRYPTION_ARG"));
        }

        var read = Volatile.Read(ref _keys);
        if (!read.TryGetValue(keyId, out var raw))
        {
            // A miss can come from Dispose swapping in the empty map after the first check, so the
            // flag is read again to report that case as disposed.
            if (Volatile.Read(ref _disposed) != 0)
            {
                return Result.Error<ReadOnlyMemory<byte>>(new SimpleError("Secret provider is disposed.", "MDB_ENCRYPTION_KEY"));
            }

            return Result.Error<ReadOnlyMemory<byte>>(new SimpleError("Unknown encryption key id '" + keyId + "'.", "MDB_ENCRYPTION_KEY"));
        }

        // The returned memory wraps the stored array, not a copy, so a later Dispose zeroes bytes
        // the caller may still hold.
        return Result.Success<ReadOnlyMemory<byte>>(raw);
    }
}
