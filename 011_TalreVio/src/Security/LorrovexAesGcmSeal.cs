/*
 * Seals and opens payloads with AES-256-GCM and reports failures as Result errors with database
 * error codes. Sealing is delegated to ValmeDor's implementation and only its error codes are
 * remapped. Opening is done here with AesGcm and expects the layout nonce (12 bytes), then
 * ciphertext, then tag (16 bytes). TryOpen sizes a new buffer and calls TryOpenInto, which checks
 * the key, the length and the destination before it decrypts.
 */
using Robotico.Result;
using Robotico.Result.Errors;
using System;
using System.Security.Cryptography;

namespace TalreVio.Security;

/// <summary>AES-256-GCM layer — wrapper over ValmeDor.Security.LorrovexAesGcmSeal that maps errors to database error codes.</summary>
public static class LorrovexAesGcmSeal
{
	public const int KeyByteLength = 32;
	public const int NonceByteLength = 12;
	public const int TagByteLength = 16;
	/// <summary>
	/// Fixed overhead of 28 bytes: for example, a 100-byte sealed payload holds 72 plaintext bytes.
	/// </summary>
	public const int SealOverheadByteLength = NonceByteLength + TagByteLength;

	public static Result<byte[]> TrySeal(ReadOnlySpan<byte> key, ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> associatedData) {
		if (ValmeDor.Security.LorrovexAesGcmSeal.TrySeal(key, plaintext, associatedData).IsSuccess(out var bytes, out var error)) {
			return Result.Success(bytes);
		}
		// Map keeps the message but renames the code; any unrecognized code becomes
		// MDB_ENCRYPTION_TAMPER.
		return Result.Error<byte[]>(Map(error));
	}

	public static Result<byte[]> TryOpen(ReadOnlySpan<byte> key, ReadOnlySpan<byte> sealedBytes, ReadOnlySpan<byte> associatedData) {
		// Checked before allocating, so a payload shorter than 28 bytes cannot produce a negative
		// array length.
		if (sealedBytes.Length < SealOverheadByteLength) {
			return Result.Error<byte[]>(new SimpleError("Sealed payload too short.", "MDB_ENCRYPTION_TAMPER"));
		}
		var plainLength = sealedBytes.Length - SealOverheadByteLength;
		var plaintext = new byte[plainLength];
		var openResult = TryOpenInto(key, sealedBytes, associatedData, plaintext);
		if (openResult.IsError(out var openError)) {
			return Result.Error<byte[]>(openError);
		}
		return Result.Success(plaintext);
	}

	public static Result TryOpenInto(ReadOnlySpan<byte> key, ReadOnlySpan<byte> sealedBytes, ReadOnlySpan<byte> associatedData, Span<byte> destination) {
		if (key.Length != KeyByteLength) {
			return Result.Error(new SimpleError("AES-256-GCM key must be 32 bytes.", "MDB_ENCRYPTION_KEY"));
		}
		if (sealedBytes.Length < SealOverheadByteLength) {
			return Result.Error(new SimpleError("Sealed payload too short.", "MDB_ENCRYPTION_TAMPER"));
		}
		var plainLength = sealedBytes.Length - SealOverheadByteLength;
		// The destination must match exactly; a larger buffer is rejected as well.
		if (destination.Length != plainLength) {
			return Result.Error(new SimpleError("AES-GCM destination length does not match plaintext.", "MDB_ENCRYPTION_CRYPTO"));
		}
		ReadOnlySpan<byte> nonce = sealedBytes.Slice(0, NonceByteLength);
		ReadOnlySpan<byte> tag;
		ReadOnlySpan<byte> ciphertext;
		{
			// The tag is the last 16 bytes. For example, 40 sealed bytes give nonce 0–11,
			// ciphertext 12–23 and tag 24–39.
			var tagStart = sealedBytes.Length - TagByteLength;
			tag = sealedBytes.Slice(tagStart, sealedBytes.Length - tagStart);
			ciphertext = sealedBytes.Slice(NonceByteLength, plainLength);
		}

		try {
			using var gcm = new AesGcm(key, TagByteLength);
			gcm.Decrypt(nonce, ciphertext, tag, destination, associatedData);
		}
		catch (CryptographicException) {
			return Result.Error(new SimpleError("AES-GCM authentication failed (wrong key or tampered ciphertext).", "MDB_ENCRYPTION_TAMPER"));
		}
		return Result.Success();
	}

	private static SimpleError Map(IError err) => err.Code switch {
		"MW_ENCRYPTION_KEY" => new SimpleError(err.Message, "MDB_ENCRYPTION_KEY"),
		"MW_ENCRYPTION_CRYPTO" => new SimpleError(err.Message, "MDB_ENCRYPTION_CRYPTO"),
		_ => new SimpleError(err.Message, "MDB_ENCRYPTION_TAMPER"),
	};
}
