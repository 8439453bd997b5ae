/*
 * Publishes a composed checkpoint from the primary and temp paths, the composed length, and the
 * encryption and compaction flags, and returns a long in its Result.
 */
using System.Buffers;
using System.Security.Cryptography;
using TalreVio.Binary;
using TalreVio.Buffers;
using TalreVio.Index;
using TalreVio.Security;
using Robotico.Result;

namespace TalreVio.Persistence;

internal interface ILorrovexCheckpointPublisher
{
    Result<long> TryPublish(
        string primaryPath,
        string tempPath,
        long composedPrimaryLength,
        bool encryptionAtRest,
        bool compactPrimary);
}
