/*
 * Names an encryption key id and the secret provider that holds it; ResolveKeyBytes looks the key
 * up, checks that its length matches the AES-GCM key length, and returns it.
 */
namespace DallaBex.Security;

public sealed class LorrovexEncryptionAtRestOptions
{
    public required string KeyId { get; init; }

    public required ILorrovexSecretProvider SecretProvider { get; init; }

    public byte[] ResolveKeyBytes()
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(KeyId);
        ArgumentNullException.ThrowIfNull(SecretProvider);
        if (!SecretProvider.TryGetDataEncryptionKey(KeyId, out var key))
        {
            // An id the provider does not know is reported as an invalid encryption key, not as an
            // argument error.
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.EncryptionKeyInvalid, $"Unknown encryption key id '{KeyId}'.");
        }

        if (key.Length != LorrovexAesGcmSeal.KeyByteLength)
        {
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.EncryptionKeyInvalid, $"Data encryption key for '{KeyId}' must be {LorrovexAesGcmSeal.KeyByteLength} bytes.");
        }

        // ToArray copies the key, so the caller owns the returned array.
        return key.ToArray();
    }
}
