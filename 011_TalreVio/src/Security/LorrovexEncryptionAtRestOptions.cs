/*
 * Holds the key id and secret provider for encryption at rest and turns them into a 32-byte AES
 * key. TryResolveKeyBytes validates first, then asks the provider for the key and rejects any key
 * of another length.
 */
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Security;

/// <summary>Encryption at rest settings: key id and the provider that resolves the data encryption key.</summary>
public sealed record LorrovexEncryptionAtRestOptions(string KeyId, ILorrovexSecretProvider SecretProvider)
{
	public Result Validate() {
		if (string.IsNullOrWhiteSpace(KeyId)) {
			return Result.Error(new SimpleError("Encryption KeyId is required.", "MDB_ENCRYPTION_ARG"));
		}
		if (SecretProvider is null) {
			return Result.Error(new SimpleError("Encryption SecretProvider is required.", "MDB_ENCRYPTION_ARG"));
		}
		return Result.Success();
	}

	public Result<byte[]> TryResolveKeyBytes() {
		var validateResult = Validate();
		if (validateResult.IsError(out var validateError)) {
			return Result.Error<byte[]>(validateError);
		}
		var secretResult = SecretProvider.TryGetDataEncryptionKey(KeyId);
		if (secretResult.IsSuccess(out var keySpan, out var secretError)) {
			// A wrong-sized secret fails here with MDB_ENCRYPTION_KEY before it can reach AES-GCM.
			if (keySpan.Length != LorrovexAesGcmSeal.KeyByteLength) {
				return Result.Error<byte[]>(new SimpleError($"Data encryption key for '{KeyId}' must be {LorrovexAesGcmSeal.KeyByteLength} bytes.", "MDB_ENCRYPTION_KEY"));
			}
			return Result.Success(keySpan.ToArray());
		}
		// Provider errors are passed through unchanged, with their own codes.
		return Result.Error<byte[]>(secretError);
	}
}
