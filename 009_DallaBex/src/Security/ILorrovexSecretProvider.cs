/*
 * Try-pattern lookup that returns a data encryption key's bytes for a key identifier.
 */
using System;

namespace DallaBex.Security;

public interface ILorrovexSecretProvider
{
    bool TryGetDataEncryptionKey(string keyId, out ReadOnlyMemory<byte> key);
}
