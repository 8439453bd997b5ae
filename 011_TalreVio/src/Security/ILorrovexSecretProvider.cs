/*
 * Resolves a data encryption key by key id and returns the raw bytes in a Result.
 */
using Robotico.Result;

namespace TalreVio.Security;

public interface ILorrovexSecretProvider
{
    Result<ReadOnlyMemory<byte>> TryGetDataEncryptionKey(string keyId);
}
