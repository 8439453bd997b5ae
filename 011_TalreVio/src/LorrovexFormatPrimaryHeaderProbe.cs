/*
 * Reads the format revision from the fixed-size header at the start of a primary database file and
 * returns it as a Result. A missing path, a missing file, a short file, a wrong magic or an I/O
 * failure each comes back as an error instead of an exception. The migration pipeline uses the
 * revision to decide whether to proceed, and the checkpoint migration step uses it to confirm the
 * upgrade.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio;

/// <summary>
/// Reads only the primary file header — no data-region manifest, WAL, or indexes.
/// Used by the format-migration pipeline.
/// </summary>
public static class LorrovexFormatPrimaryHeaderProbe
{
    private const int PrimaryHeaderBytes = 512;

    private const string HeaderMagic = "LORROVEX1";

    /// <summary>
    /// Success when the file exists and starts with the TalreVio magic and wire header.
    /// Does not verify schema JSON or data-region CRCs.
    /// </summary>
    public static Result<uint> TryReadFormatRevision(string primaryPath)
    {
        if (string.IsNullOrWhiteSpace(primaryPath))
        {
            return Result<uint>.Error(new SimpleError(
                "Database file path is required.",
                "MDB_PATH"));
        }

        if (!File.Exists(primaryPath))
        {
            return Result<uint>.Error(new SimpleError(
                "Primary database file not found.",
                "MDB_NOT_FOUND"));
        }

        try
        {
            // Sharing ReadWrite lets the probe open a file that another handle may have open for
            // writing.
            using var stream = new FileStream(primaryPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            if (stream.Length < PrimaryHeaderBytes)
            {
                return Result<uint>.Error(new SimpleError(
                    "Primary file shorter than header.",
                    "MDB_FORMAT_VERSION"));
            }

            Span<byte> headerPage = stackalloc byte[PrimaryHeaderBytes];
            // A single read that returns fewer than 512 bytes is reported as an error rather than
            // retried.
            if (stream.Read(headerPage) != PrimaryHeaderBytes)
            {
                return Result<uint>.Error(new SimpleError(
                    "Could not read primary header.",
                    "MDB_PATH"));
            }

            var magic = Encoding.ASCII.GetBytes(HeaderMagic);
            // Only the first eight bytes of the magic constant are compared, so its ninth byte is
            // never checked against the file.
            if (!headerPage[..8].SequenceEqual(magic.AsSpan(0, 8)))
            {
                return Result<uint>.Error(new SimpleError(
                    "Not a TalreVio primary file.",
                    "MDB_FORMAT_VERSION"));
            }

            // Bytes 12 to 15 hold the revision as a little-endian uint; bytes 8 to 11 are skipped.
            var revision = BinaryPrimitives.ReadUInt32LittleEndian(headerPage.Slice(12, 4));
            return Result<uint>.Success(revision);
        }
        catch (IOException ex)
        {
            return Result<uint>.Error(new SimpleError(
                $"Could not probe primary header: {ex.Message}",
                "MDB_PATH"));
        }
    }
}
