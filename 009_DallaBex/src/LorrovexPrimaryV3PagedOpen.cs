/*
 * Opens a V3 primary file by reading only its header, the definitions JSON and the tail catalog,
 * and leaves document bytes on disk for the pager. TryLoad checks the length and the V3 header and
 * can optionally stream a whole-file CRC. It then finds the catalog by scanning ever larger tail
 * windows backward for a marker whose payload CRC matches, and reads the fixed header fields. The
 * catalog feeds a document directory, which is reused from a sidecar B+tree file when that file's
 * sequence matches the header sequence and is rebuilt and rewritten otherwise. The resulting state
 * records the arena's offset and length plus CRC values, so later reads can find and check
 * documents without holding them in memory.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using DallaBex.IO;
using System.Text.Json;
using ValmeDor.Hashing;
namespace DallaBex;

/// <summary>
/// Opens V3 primary files without materializing heap documents.
/// </summary>
internal static class LorrovexPrimaryV3PagedOpen
{
    /// <summary>
    /// Upper bound on accepted file length; TryLoad rejects files above it as well as files under
    /// 32 bytes.
    /// </summary>
    internal const long MaxPagedPrimaryBytes = 16L * 1024 * 1024 * 1024 * 1024; // 16 TiB

    /// <summary>
    /// Marker that starts a normal catalog record; both markers are 4 bytes, so the offset
    /// arithmetic below adds CatalogMagic.Length for either one.
    /// </summary>
    private static ReadOnlySpan<byte> CatalogMagic => "CATL"u8;
    /// <summary>
    /// A record starting with this marker sets wideOffsets, which is passed on to the catalog
    /// parser.
    /// </summary>
    private static ReadOnlySpan<byte> CatalogMagicWide => "CAT8"u8;

    /// <summary>
    /// Returns false when the length, header, catalog or definitions JSON do not parse. A full-file
    /// CRC mismatch with verifyFullFileIntegrity set throws instead of returning false.
    /// </summary>
    internal static bool TryLoad(
        IRandomAccessFilePort files,
        string path,
        LorrovexPrimaryCodecContext? codecContext,
        LorrovexDocumentPager pager,
        out LorrovexInMemoryDatabaseState? state,
        bool verifyFullFileIntegrity = false,
        int maxResidentBTreePages = 4096)
    {
        state = null;
        var fileLen = files.GetFileLengthBytes(path);
        if (fileLen < 32 || fileLen > MaxPagedPrimaryBytes)
        {
            return false;
        }

        // Because fileLen is at least 32 here, the probe holds between 32 and 64 bytes.
        var headerProbe = ReadRange(files, path, 0, (int)Math.Min(fileLen, 64L));
        if (!LorrovexPrimaryV3Codec.IsV3Primary(headerProbe))
        {
            return false;
        }

        // Reads every byte of the file, so the cost grows with file size.
        if (verifyFullFileIntegrity)
        {
            VerifyStreamingFileCrc(files, path, fileLen);
        }

        if (!TryLocateAppendCatalogGrowing(
                files,
                path,
                fileLen,
                out var catalogFilePos,
                out var catalogBytes,
                out var catalogCompressed,
                out var catalogWide))
        {
            return false;
        }

        if (!TryReadHeader(files, path, fileLen, out var defsEnd, out var sequence, out var schemaVersion, out var defsJson, out var formatVersion))
        {
            return false;
        }

        // The compression flag found during the tail scan is replaced here: the catalog is parsed
        // as compressed only when the format version is 4.
        catalogCompressed = formatVersion == 4;

        Dictionary<string, Dictionary<string, LorrovexPrimaryV3Codec.BlobRef>> catalog;
        try
        {
            // A malformed catalog surfaces as a persistence exception and becomes a false result.
            catalog = LorrovexPrimaryV3LinearCatalogParser.Parse(catalogBytes, catalogCompressed, path, catalogWide);
        }
        catch (LorrovexPersistenceException)
        {
            return false;
        }

        // defsEnd is also recorded below as ArenaFileOffset, so the pager and the parsed file
        // agree on where document bytes begin.
        pager.BindFile(defsEnd);

        state = new LorrovexInMemoryDatabaseState
        {
            LastCommittedSequence = sequence,
            SchemaVersion = schemaVersion,
            Pager = pager
        };
        if (defsJson.Length > 0)
        {
            List<LorrovexSecondaryIndexDefinitionWire>? defs;
            try
            {
                defs = JsonSerializer.Deserialize<List<LorrovexSecondaryIndexDefinitionWire>>(
                    defsJson,
                    LorrovexJsonPersistenceFormatter.EnvelopeWireOptions);
            }
            catch (JsonException)
            {
                state = null;
                return false;
            }
            if (defs != null)
            {
                foreach (var def in defs)
                {
                    // Definitions with a null or empty collection or field name are dropped
                    // without error.
                    if (!string.IsNullOrEmpty(def.CollectionName) && !string.IsNullOrEmpty(def.FieldName))
                    {
                        state.SecondaryIndexDefinitions.Add(def.Clone());
                    }
                }
            }
        }

        var directory = new LorrovexDocumentDirectory();
        var sidecar = LorrovexDocumentDirectory.SidecarPath(path);
        // The sidecar is reused only when its stored sequence equals the primary header's
        // sequence; a stale or unreadable header sends control to the rebuild branch.
        if (LorrovexPagedBPlusTree.TryLoadHeader(files, sidecar, out _, out _, out var treeSequence)
            && treeSequence == sequence)
        {
            var bound = LorrovexPagedBPlusTree.OpenBound(files, sidecar, maxResidentBTreePages);
            directory = new LorrovexDocumentDirectory(bound);
        }
        else
        {
            // Rebuild path: fills the directory from the parsed catalog and stamps it with the
            // header sequence, so the sidecar it writes can pass the sequence check on the next
            // open.
            directory.BulkLoadFromCatalog(catalog);
            directory.Sequence = sequence;
            try
            {
                files.WriteAllBytesAtomic(sidecar, directory.Persist());
                directory.BindFile(files, sidecar, maxResidentBTreePages);
            }
            catch (Exception)
            {
                // Directory stays in memory when sidecar persist fails.
            }
        }

        state.Directory = directory;

        // The arena runs from the end of the definitions JSON up to the catalog marker; for
        // example, defsEnd 124 and a catalog at 5124 give 5000 bytes.
        var arenaLength = catalogFilePos - defsEnd;
        if (arenaLength < 0)
        {
            return false;
        }

        var crcPrefix8 = headerProbe.Length >= 8
            ? LorrovexIeeeCrc32.Compute(headerProbe.AsSpan(0, 8))
            : 0u;

        uint crcMid = 0;
        long crcMidLength = 0;
        // crcBase is the first byte after the catalog record: marker (4), length (4), payload,
        // payload CRC (4). Only when exactly 12 bytes lie between it and the 4-byte file CRC are
        // they read as a 4-byte mid CRC and an 8-byte length. For example, a catalog at 1000 with
        // a 50-byte payload gives crcBase 1062, so a 1078-byte file has crcEnd 1074 and the fields
        // are read; any other length leaves both at zero.
        var crcBase = catalogFilePos + CatalogMagic.Length + 4 + catalogBytes.Length + 4;
        var crcEnd = fileLen - 4;
        if (crcBase + 12 == crcEnd)
        {
            var crcMeta = ReadRange(files, path, crcBase, 12);
            crcMid = BinaryPrimitives.ReadUInt32LittleEndian(crcMeta);
            crcMidLength = BinaryPrimitives.ReadInt64LittleEndian(crcMeta.AsSpan(4));
        }

        // Arena stays empty; ArenaLength and ArenaFileOffset locate the document bytes in the file
        // instead of loading them.
        state.OpenPrimaryParsed = new LorrovexPrimaryV3Codec.ParsedFile
        {
            FormatVersion = formatVersion,
            LastCommittedSequence = sequence,
            SchemaVersion = schemaVersion,
            SecondaryIndexDefinitionsJson = defsJson,
            DefsEndOffset = defsEnd,
            Catalog = catalog,
            Arena = Array.Empty<byte>(),
            ArenaLength = arenaLength,
            ArenaFileOffset = defsEnd,
            CrcPrefix8 = crcPrefix8,
            CrcMid = crcMid,
            CrcMidLength = crcMidLength
        };

        return true;
    }

    /// <summary>
    /// Reads the format version at byte 4, the sequence at 8, the schema version at 16 and the
    /// definitions length at 20, all little-endian, with the definitions JSON starting at byte 24.
    /// For example, a length of 100 gives defsEnd 124, while a length of 0 leaves defsJson empty
    /// and defsEnd at 24.
    /// </summary>
    private static bool TryReadHeader(
        IRandomAccessFilePort files,
        string path,
        long fileLen,
        out int defsEnd,
        out ulong sequence,
        out uint schemaVersion,
        out byte[] defsJson,
        out int formatVersion)
    {
        defsEnd = 0;
        sequence = 0;
        schemaVersion = 0;
        defsJson = Array.Empty<byte>();
        formatVersion = 0;

        var header = ReadRange(files, path, 0, (int)Math.Min(fileLen, 64L));
        if (header.Length < 24)
        {
            return false;
        }

        formatVersion = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
        sequence = BinaryPrimitives.ReadUInt64LittleEndian(header.AsSpan(8));
        schemaVersion = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(16));
        var defsLen = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(20));
        // A negative length, or one that runs past the end of the file, rejects the header.
        if (defsLen < 0 || 24 + defsLen > fileLen)
        {
            return false;
        }

        if (defsLen == 0)
        {
            defsEnd = 24;
            return true;
        }

        defsJson = ReadRange(files, path, 24, defsLen);
        defsEnd = 24 + defsLen;
        return true;
    }

    /// <summary>
    /// Tail window sizes tried in order, from 8 KiB to 256 MiB; each attempt rereads the tail from
    /// scratch.
    /// </summary>
    private static ReadOnlySpan<int> CatalogSearchWindows =>
        [8 * 1024, 32 * 1024, 128 * 1024, 512 * 1024, 2 * 1024 * 1024, 4 * 1024 * 1024, 16 * 1024 * 1024, 64 * 1024 * 1024, 256 * 1024 * 1024];

    /// <summary>
    /// Stops early once a window covers the whole file. If the largest window fails on a longer
    /// file, the catalog is reported as not found.
    /// </summary>
    private static bool TryLocateAppendCatalogGrowing(
        IRandomAccessFilePort files,
        string path,
        long fileLen,
        out long catalogFilePos,
        out byte[] catalogBytes,
        out bool compressed,
        out bool wideOffsets)
    {
        catalogFilePos = -1;
        catalogBytes = Array.Empty<byte>();
        compressed = false;
        wideOffsets = false;

        foreach (var window in CatalogSearchWindows)
        {
            var tailLen = (int)Math.Min(fileLen, window);
            var tail = ReadRange(files, path, fileLen - tailLen, tailLen);
            if (TryLocateAppendCatalog(tail, fileLen, tailLen, out catalogFilePos, out catalogBytes, out compressed, out wideOffsets))
            {
                return true;
            }

            if (tailLen == fileLen)
            {
                return false;
            }
        }

        return false;
    }

    private static bool TryLocateAppendCatalog(
        ReadOnlySpan<byte> tail,
        long fileLen,
        int tailLen,
        out long catalogFilePos,
        out byte[] catalogBytes,
        out bool compressed,
        out bool wideOffsets)
    {
        catalogFilePos = -1;
        catalogBytes = Array.Empty<byte>();
        compressed = false;
        wideOffsets = false;
        if (tail.Length < 16)
        {
            return false;
        }

        var fileBase = fileLen - tailLen;
        var crcBase = tail.Length - 4;
        // Scans backward from the last position where an 8-byte marker-and-length prefix still
        // ends before the 4-byte file CRC, so the candidate nearest the end wins. A candidate is
        // accepted only if its length is non-negative, CatalogEndsAtFileCrc accepts its end
        // position, and the 4 bytes after the payload equal the payload's CRC. Otherwise scanning
        // continues, so marker bytes that happen to occur elsewhere are skipped.
        for (var rel = crcBase - 8; rel >= 0; rel--)
        {
            var rowWide = tail.Slice(rel, 4).SequenceEqual(CatalogMagicWide);
            if (!rowWide && !tail.Slice(rel, 4).SequenceEqual(CatalogMagic))
            {
                continue;
            }

            var payloadLen = BinaryPrimitives.ReadInt32LittleEndian(tail[(rel + 4)..]);
            var payloadStart = rel + 8;
            var payloadEndRel = payloadStart + payloadLen;
            if (payloadLen < 0 || !LorrovexPrimaryV3AppendCodec.CatalogEndsAtFileCrc(payloadEndRel, crcBase))
            {
                continue;
            }

            catalogBytes = tail.Slice(payloadStart, payloadLen).ToArray();
            var crcExpected = BinaryPrimitives.ReadUInt32LittleEndian(tail[payloadEndRel..]);
            if (crcExpected != LorrovexIeeeCrc32.Compute(catalogBytes))
            {
                continue;
            }

            // Converts the tail-relative position into an absolute file offset.
            catalogFilePos = fileBase + rel;
            wideOffsets = rowWide;
            return true;
        }

        return false;
    }


    /// <summary>
    /// Computes the CRC of every byte before the last four in chunks of up to 64 KiB, starting from
    /// all ones and inverting at the end, then compares it with the little-endian trailer.
    /// </summary>
    private static void VerifyStreamingFileCrc(IRandomAccessFilePort files, string path, long fileLen)
    {
        if (fileLen < 8)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.InvalidFormat,
                "Primary file is too short for a v3 CRC trailer.",
                new LorrovexPersistenceFailureContext(LorrovexPersistenceStage.VerifySnapshotIntegrity, path));
        }

        var crcTail = new byte[4];
        files.ReadAt(path, fileLen - 4, crcTail);
        var expected = BinaryPrimitives.ReadUInt32LittleEndian(crcTail);
        var crc = uint.MaxValue;
        var remaining = fileLen - 4;
        var buffer = new byte[(int)Math.Min(64 * 1024, remaining)];
        long offset = 0;
        while (remaining > 0)
        {
            var chunk = (int)Math.Min(buffer.Length, remaining);
            files.ReadAt(path, offset, buffer.AsSpan(0, chunk));
            crc = LorrovexIeeeCrc32.Accumulate(crc, buffer.AsSpan(0, chunk));
            offset += chunk;
            remaining -= chunk;
        }

        var actual = crc ^ uint.MaxValue;
        if (actual != expected)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.SnapshotCorrupted,
                "Format v3 file CRC mismatch.",
                new LorrovexPersistenceFailureContext(LorrovexPersistenceStage.VerifySnapshotIntegrity, path));
        }
    }

    /// <summary>
    /// Allocates exactly length bytes, so callers bound length before calling.
    /// </summary>
    private static byte[] ReadRange(IRandomAccessFilePort files, string path, long offset, int length)
    {
        var buffer = new byte[length];
        files.ReadAt(path, offset, buffer);
        return buffer;
    }
}
