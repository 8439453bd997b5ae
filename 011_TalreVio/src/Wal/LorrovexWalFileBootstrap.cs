using System.Buffers.Binary;
using System.IO;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Wal;

/// <summary>
/// Opens the sidecar WAL for appending at open: creates it with a 16-byte file header when it is missing or empty,
/// otherwise validates the header (magic and revision). The returned stream is readable, writable and seekable, shared
/// for reading only, and positioned at its end.
/// </summary>
internal static class LorrovexWalFileBootstrap
{
    /// <summary>Which WAL file revision the open brings the file to.</summary>
    internal enum WalFormatPolicy
    {
        /// <summary>
        /// The WAL is brought to the revision that may hold batch-insert frames: a new file is created at it and an
        /// older revision-1 header is upgraded in place (the revision field only, as the append path does lazily).
        /// </summary>
        Current,

        /// <summary>
        /// The primary carries no durable index postings; the WAL keeps the revision it has (a new file starts at
        /// revision 1, row frames only) and its tail is replayed as written.
        /// </summary>
        MigrateV1RowsOnly,
    }

    /// <param name="walPath">Sidecar WAL path.</param>
    /// <param name="policy">Revision policy for a new or revision-1 file.</param>
    /// <param name="primaryDatabaseEncryptionAtRestContext">
    /// The primary's 32-byte encryption key, or all zero bytes when the database is not encrypted; a new file is
    /// flagged as encrypted when the key is not all zero. The flag of an existing file is checked by the appender.
    /// </param>
    internal static Result<FileStream> TryOpenWalAppendStreamCreatingIfMissing(
        string walPath,
        WalFormatPolicy policy,
        byte[] primaryDatabaseEncryptionAtRestContext)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(walPath);
        ArgumentNullException.ThrowIfNull(primaryDatabaseEncryptionAtRestContext);

        FileStream stream;
        try
        {
            stream = new FileStream(walPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Error<FileStream>(new SimpleError($"Could not open WAL file: {ex.Message}", "MDB_WAL_IO"));
        }

        try
        {
            var targetRevision = policy == WalFormatPolicy.Current
                ? LorrovexWalFrameMarshaller.WalFileRevisionWithBatchInsertFrames
                : LorrovexWalFrameMarshaller.WalFileRevisionUnencryptedDataFramesOnly;
            var prepared = stream.Length == 0
                ? WriteNewHeader(stream, targetRevision, IsEncryptionKey(primaryDatabaseEncryptionAtRestContext))
                : ValidateOrUpgradeHeader(stream, targetRevision);
            if (prepared.IsError(out var error))
            {
                stream.Dispose();
                return Result.Error<FileStream>(error);
            }

            stream.Position = stream.Length;
            return Result.Success(stream);
        }
        catch (IOException ex)
        {
            stream.Dispose();
            return Result.Error<FileStream>(new SimpleError($"WAL header I/O failed: {ex.Message}", "MDB_WAL_IO"));
        }
    }

    private static bool IsEncryptionKey(ReadOnlySpan<byte> context) => context.IndexOfAnyExcept((byte)0) >= 0;

    private static Result WriteNewHeader(FileStream stream, uint revision, bool encrypted)
    {
        Span<byte> header = stackalloc byte[LorrovexWalFrameMarshaller.WalFileHeaderByteLength];
        LorrovexWalFrameMarshaller.MagicBytes.CopyTo(header);
        BinaryPrimitives.WriteUInt32LittleEndian(header[LorrovexWalFrameMarshaller.MagicByteLength..], revision);
        BinaryPrimitives.WriteUInt32LittleEndian(
            header[LorrovexWalFormatConstants.FileHeaderEncryptionFlagsOffset..],
            encrypted ? LorrovexWalFrameMarshaller.WalFileEncryptionFlagPayloadEncrypted : 0u);
        stream.Position = 0;
        stream.Write(header);
        // The header is made durable before any frame can follow it.
        IO.LorrovexOsFileSync.FlushDataDurable(stream);
        return Result.Success();
    }

    private static Result ValidateOrUpgradeHeader(FileStream stream, uint targetRevision)
    {
        if (stream.Length < LorrovexWalFrameMarshaller.WalFileHeaderByteLength)
        {
            return Result.Error(new SimpleError("WAL file too small for header.", "MDB_WAL_HEADER"));
        }

        Span<byte> header = stackalloc byte[LorrovexWalFrameMarshaller.WalFileHeaderByteLength];
        stream.Position = 0;
        stream.ReadExactly(header);
        if (!header[..LorrovexWalFrameMarshaller.MagicByteLength].SequenceEqual(LorrovexWalFrameMarshaller.MagicBytes))
        {
            return Result.Error(new SimpleError("Invalid WAL magic.", "MDB_WAL_MAGIC"));
        }

        var revision = BinaryPrimitives.ReadUInt32LittleEndian(header[LorrovexWalFrameMarshaller.MagicByteLength..]);
        if (revision < LorrovexWalFrameMarshaller.WalFileRevisionUnencryptedDataFramesOnly
            || revision > LorrovexWalFormatConstants.MaxSupportedWalFormatRevision)
        {
            return Result.Error(new SimpleError("Unsupported WAL format revision.", "MDB_WAL_VERSION"));
        }

        // Only an older revision is raised; a file is never lowered to a revision that cannot describe its frames.
        if (revision < targetRevision)
        {
            Span<byte> field = stackalloc byte[sizeof(uint)];
            BinaryPrimitives.WriteUInt32LittleEndian(field, targetRevision);
            stream.Position = LorrovexWalFrameMarshaller.MagicByteLength;
            stream.Write(field);
            IO.LorrovexOsFileSync.FlushDataDurable(stream);
        }

        return Result.Success();
    }
}
