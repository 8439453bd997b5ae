/*
 * Encrypts and decrypts byte payloads with AES-256-GCM and binds associated data to the result.
 * TrySeal draws a fresh random 12-byte nonce on each call and returns nonce, ciphertext and
 * 16-byte tag in one array. TryOpen splits that same layout back apart, so it opens only what
 * TrySeal produced with the same key and associated data.
 */
using System;
using System.Security.Cryptography;
using Robotico.Result;
using Robotico.Result.Errors;

namespace ValmeDor.Security;

/// <summary>
/// Authoritative AES-256-GCM seal/open.
/// </summary>
public static class LorrovexAesGcmSeal
{
    public const int KeyByteLength = 32;
    public const int NonceByteLength = 12;
    public const int TagByteLength = 16;
    /// <summary>Nonce (12) + tag (16) layout for <see cref="TrySeal"/> output.</summary>
    public const int SealOverheadByteLength = NonceByteLength + TagByteLength;

    public static Result<byte[]> TrySeal(ReadOnlySpan<byte> key, ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> associatedData)
    {
        // Both methods reject any key length other than 32 and return MW_ENCRYPTION_KEY without
        // throwing.
        if (key.Length != KeyByteLength)
        {
            return Result.Error<byte[]>(new SimpleError(
                "AES-256-GCM key must be 32 bytes.",
                "MW_ENCRYPTION_KEY",
                ErrorSeverity.Error,
                innerError: null,
                metadata: null));
        }

        var nonce = new byte[NonceByteLength];
        // Because each call draws a new random nonce, sealing the same plaintext twice gives
        // different outputs.
        RandomNumberGenerator.Fill(nonce);
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[TagByteLength];
        try
        {
            using var aes = new AesGcm(key, TagByteLength);
            aes.Encrypt(nonce, plaintext, ciphertext, tag, associatedData);
        }
        catch (CryptographicException ex)
        {
            return Result.Error<byte[]>(new SimpleError(
                "AES-GCM encrypt failed: " + ex.Message,
                "MW_ENCRYPTION_CRYPTO",
                ErrorSeverity.Error,
                innerError: null,
                metadata: null));
        }

        // Output length is the plaintext length plus 28, so 100 bytes seal to 128 and an empty
        // plaintext seals to 28.
        var blob = new byte[SealOverheadByteLength + plaintext.Length];
        nonce.CopyTo(blob, 0);
        ciphertext.CopyTo(blob.AsSpan(NonceByteLength));
        tag.CopyTo(blob.AsSpan(NonceByteLength + ciphertext.Length));
        return Result.Success(blob);
    }

    public static Result<byte[]> TryOpen(ReadOnlySpan<byte> key, ReadOnlySpan<byte> sealedBytes, ReadOnlySpan<byte> associatedData)
    {
        if (key.Length != KeyByteLength)
        {
            return Result.Error<byte[]>(new SimpleError(
                "AES-256-GCM key must be 32 bytes.",
                "MW_ENCRYPTION_KEY",
                ErrorSeverity.Error,
                innerError: null,
                metadata: null));
        }

        // 28 bytes is the smallest valid input: a nonce and a tag around an empty ciphertext.
        if (sealedBytes.Length < SealOverheadByteLength)
        {
            return Result.Error<byte[]>(new SimpleError(
                "Sealed payload too short.",
                "MW_ENCRYPTION_TAMPER",
                ErrorSeverity.Error,
                innerError: null,
                metadata: null));
        }

        var nonce = sealedBytes[..NonceByteLength];
        var tag = sealedBytes[^TagByteLength..];
        var ciphertext = sealedBytes[NonceByteLength..^TagByteLength];
        // GCM adds no padding, so the plaintext buffer is exactly as long as the ciphertext.
        var plaintext = new byte[ciphertext.Length];
        try
        {
            using var aes = new AesGcm(key, TagByteLength);
            aes.Decrypt(nonce, ciphertext, tag, plaintext, associatedData);
        }
        catch (CryptographicException)
        {
            // A wrong key, altered bytes and mismatched associated data all throw the same
            // exception and map to this one error.
            return Result.Error<byte[]>(new SimpleError(
                "AES-GCM authentication failed (wrong key or tampered ciphertext).",
                "MW_ENCRYPTION_TAMPER",
                ErrorSeverity.Error,
                innerError: null,
                metadata: null));
        }

        return Result.Success(plaintext);
    }
}
