/*
 * Keeps data encryption keys in memory by key id; Register adds or replaces keys, and the provider
 * returns them on lookup.
 */
namespace DallaBex.Security;

public sealed class LorrovexStaticSecretProvider : ILorrovexSecretProvider
{
    /// <summary>
    /// Key ids are matched ordinally and case-sensitively.
    /// </summary>
    private readonly Dictionary<string, byte[]> _keys = new(StringComparer.Ordinal);

    public LorrovexStaticSecretProvider Register(string keyId, ReadOnlySpan<byte> keyBytes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyId);
        if (keyBytes.Length != LorrovexAesGcmSeal.KeyByteLength)
        {
            throw new ArgumentException($"Key must be {LorrovexAesGcmSeal.KeyByteLength} bytes.", nameof(keyBytes));
        }

        // The key bytes are copied, and an existing id is replaced; returning this lets Register
        // calls be chained.
        _keys[keyId] = keyBytes.ToArray();
        return this;
    }

    public bool TryGetDataEncryptionKey(string keyId, out ReadOnlyMemory<byte> key)
    {
        if (_keys.TryGetValue(keyId, out var bytes))
        {
            // The stored array is returned as memory without a copy, so callers that need their
            // own copy must make one, as ResolveKeyBytes does.
            key = bytes;
            return true;
        }

        key = default;
        return false;
    }
}
