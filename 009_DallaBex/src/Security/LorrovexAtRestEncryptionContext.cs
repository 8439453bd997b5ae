namespace DallaBex.Security;

/// <summary>
/// Cached key material for at-rest sealing. Seal calls are stateless; only resolved key bytes
/// are retained across callbacks.
/// </summary>
internal sealed class LorrovexAtRestEncryptionContext
{
    internal string KeyId { get; }

    internal byte[] KeyBytes { get; }

    internal LorrovexAtRestEncryptionContext(string keyId, byte[] keyBytes)
    {
        // The key id must be non-blank because it is written into the MENC header and the primary
        // AAD.
        ArgumentException.ThrowIfNullOrWhiteSpace(keyId);
        ArgumentNullException.ThrowIfNull(keyBytes);
        // AES-256 needs exactly 32 bytes; other lengths fail here rather than during sealing.
        if (keyBytes.Length != LorrovexAesGcmSeal.KeyByteLength)
            throw new ArgumentException("Key must be 32 bytes.", nameof(keyBytes));

        KeyId = keyId;
        // The array is kept by reference, so changes the caller makes to it later would affect
        // this context.
        KeyBytes = keyBytes;
    }

    /// <summary>
    /// Returns null when no options are given, and callers treat null as encryption being off.
    /// </summary>
    internal static LorrovexAtRestEncryptionContext? TryCreate(LorrovexEncryptionAtRestOptions? options)
    {
        if (options is null)
            return null;

        byte[] key = options.ResolveKeyBytes();
        return new LorrovexAtRestEncryptionContext(options.KeyId, key);
    }
}
