/*
 * Wraps a result-returning AES-GCM implementation in the ValmeDor namespace and turns its failures
 * into LorrovexPersistenceException. On success the bytes are passed through unchanged.
 */
using Robotico.Result;
using Robotico.Result.Errors;

namespace DallaBex.Security;

/// <summary>
/// AES-256-GCM seal for at-rest encryption. Delegates to <c>ValmeDor</c>.
/// </summary>
public static class LorrovexAesGcmSeal
{
    public const int KeyByteLength = 32;
    public const int NonceByteLength = 12;
    public const int TagByteLength = 16;
    /// <summary>
    /// Nonce plus tag: 12 + 16 = 28 bytes.
    /// </summary>
    public const int SealOverheadByteLength = NonceByteLength + TagByteLength;

    public static byte[] Seal(ReadOnlySpan<byte> key, ReadOnlySpan<byte> plaintext,
        ReadOnlySpan<byte> associatedData)
    {
        if (!ValmeDor.Security.LorrovexAesGcmSeal.TrySeal(key, plaintext, associatedData)
                .IsSuccess(out byte[]? sealedBytes, out IError? err))
            throw Map(err);
        return sealedBytes;
    }

    public static byte[] Open(ReadOnlySpan<byte> key, ReadOnlySpan<byte> sealedBytes,
        ReadOnlySpan<byte> associatedData)
    {
        if (!ValmeDor.Security.LorrovexAesGcmSeal.TryOpen(key, sealedBytes, associatedData)
                .IsSuccess(out byte[]? plain, out IError? err))
            throw Map(err);
        return plain;
    }

    /// <summary>
    /// Key and crypto error codes get their own error codes. Any other code becomes
    /// EncryptionTamper.
    /// </summary>
    private static LorrovexPersistenceException Map(IError err) => err.Code switch
    {
        "MW_ENCRYPTION_KEY" => new LorrovexPersistenceException(LorrovexPersistenceErrorCode.EncryptionKeyInvalid,
            err.Message),
        "MW_ENCRYPTION_CRYPTO" => new LorrovexPersistenceException(
            LorrovexPersistenceErrorCode.EncryptionCryptoFailed, err.Message),
        _ => new LorrovexPersistenceException(LorrovexPersistenceErrorCode.EncryptionTamper, err.Message),
    };
}
