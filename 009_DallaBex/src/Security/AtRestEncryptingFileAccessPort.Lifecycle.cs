/*
 * Constructs the port once around an inner backend and probes that backend for optional async,
 * random-read, random-write and journal group-commit capabilities.
 */
using Robotico.Result;
using DallaBex.IO;

namespace DallaBex.Security;

internal sealed partial class AtRestEncryptingFileAccessPort
{
    public bool OffersAsyncPersistence => true;

    internal AtRestEncryptingFileAccessPort(
        IFileAccessPort inner,
        string primaryDatabasePath,
        LorrovexAtRestEncryptionContext context)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentException.ThrowIfNullOrWhiteSpace(primaryDatabasePath);
        ArgumentNullException.ThrowIfNull(context);
        _inner = inner;
        _innerAsync = inner as IAsyncFileAccessPort;
        _innerRandom = inner as IRandomAccessFilePort;
        _innerWrite = inner as IRandomAccessWritePort;
        _innerJournal = inner as IJournalGroupCommitFileAccess;
        // The primary path is normalised to a full path because every IsPrimary, IsJournal and
        // sidecar check compares full paths ordinally.
        _primaryPath = System.IO.Path.GetFullPath(primaryDatabasePath);
        _context = context;
    }

    /// <summary>Underlying plaintext backend.</summary>
    internal IFileAccessPort Inner => _inner;

    /// <summary>Active at-rest encryption context.</summary>
    internal LorrovexAtRestEncryptionContext Context => _context;

    /// <summary>Closes cached handles (physical port only).</summary>
    internal void ReleaseCachedHandles()
    {
        // Only a PhysicalFileAccess inner port is told to release handles; other backends are left
        // untouched.
        if (_inner is PhysicalFileAccess physicalFileAccess)
        {
            physicalFileAccess.ReleaseCachedHandles();
        }
    }
}
