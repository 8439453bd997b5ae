/*
 * Defines the on-disk encryption formats for primary files and journals. A v1 primary is the MENC
 * magic, a little-endian int32 version, an int16 key id length, the UTF-8 key id and the sealed
 * body, with associated data that binds the body to the key id. A journal line is sealed with
 * fixed associated data and prefixed with MJEN, and appended frames add a little-endian uint32
 * length in front. Readers accept length-prefixed frames, newline-separated lines that may mix
 * sealed and plain, or plain bytes. Sealing a whole journal returns input that is already sealed
 * unchanged.
 */
using System.Buffers.Binary;

namespace DallaBex.Security;

internal static class LorrovexAtRestEncryptionCodec
{
    private static readonly System.Text.UTF8Encoding Utf8Strict =
        new(encoderShouldEmitUTF8Identifier: false);

    /// <summary>
    /// Primary associated data is this prefix followed by the key id. Journal lines use the fixed
    /// journal value alone, with no key id.
    /// </summary>
    private static readonly byte[] PrimaryAadPrefix = "DALLABEX-PRIMARY-V1"u8.ToArray();
    private static readonly byte[] JournalAad = "DALLABEX-JOURNAL-V1"u8.ToArray();

    /// <summary>
    /// Only the magic is checked here. The version is read later, in OpenPrimary.
    /// </summary>
    internal static bool IsEncryptedPrimary(ReadOnlySpan<byte> bytes) =>
        bytes.Length >= 4 &&
        bytes[0] == (byte)'M' &&
        bytes[1] == (byte)'E' &&
        bytes[2] == (byte)'N' &&
        bytes[3] == (byte)'C';

    internal static bool IsEncryptedJournalLine(ReadOnlySpan<byte> line) =>
        line.Length >= 4 &&
        line[0] == (byte)'M' &&
        line[1] == (byte)'J' &&
        line[2] == (byte)'E' &&
        line[3] == (byte)'N';

    internal static byte[] SealPrimary(ReadOnlySpan<byte> cleartextPrimary, LorrovexAtRestEncryptionContext context)
    {
        // Example: key id "k1" gives 4 + 4 + 2 + 2 = 12 bytes of header before the sealed body.
        byte[] sealedBytes = LorrovexAesGcmSeal.Seal(context.KeyBytes, cleartextPrimary, BuildPrimaryAad(context.KeyId));
        using MemoryStream ms = new();
        ms.Write("MENC"u8);
        Span<byte> version = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(version, 1);
        ms.Write(version);

        byte[] keyIdUtf8 = Utf8Strict.GetBytes(context.KeyId);
        // The length is stored as an int16, so longer key ids cannot be encoded.
        if (keyIdUtf8.Length > short.MaxValue)
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.InvalidArgument,
                "Encryption key id too long.");

        Span<byte> keyLen = stackalloc byte[2];
        BinaryPrimitives.WriteInt16LittleEndian(keyLen, (short)keyIdUtf8.Length);
        ms.Write(keyLen);
        ms.Write(keyIdUtf8);
        ms.Write(sealedBytes);
        return ms.ToArray();
    }

    internal static byte[] OpenPrimary(ReadOnlySpan<byte> onDiskPrimary, LorrovexAtRestEncryptionContext? context)
    {
        // Bytes without the MENC magic come back as a copy, whether or not a context is given.
        if (!IsEncryptedPrimary(onDiskPrimary))
        {
            // V3 codec passthrough — encryption options unused for structured snapshots.
            if (context is not null && onDiskPrimary.Length > 0)
            {
                _ = LorrovexPrimaryV3Codec.IsV3Primary(onDiskPrimary);
                return onDiskPrimary.ToArray();
            }

            return onDiskPrimary.ToArray();
        }

        if (context is null)
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.EncryptionRequired,
                "Primary file is encrypted; provide EncryptionAtRest options with the DEK.");

        int o = 4;
        // The smallest readable envelope is 10 bytes: magic, version and key id length.
        if (onDiskPrimary.Length < o + 4 + 2)
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.EncryptionTamper,
                "Encrypted primary envelope too short.");

        int version = BinaryPrimitives.ReadInt32LittleEndian(onDiskPrimary[o..]);
        o += 4;
        // Version 2 is the paged format and is parsed by LorrovexAtRestPagedPrimary.
        if (version == 2)
            return LorrovexAtRestPagedPrimary.OpenAll(onDiskPrimary, context);
        if (version != 1)
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.UnsupportedSnapshotFormatVersion,
                $"Unsupported encrypted primary version {version}.");

        short keyIdLen = BinaryPrimitives.ReadInt16LittleEndian(onDiskPrimary[o..]);
        o += 2;
        // The int16 read can be negative, so negative values are rejected together with lengths
        // that run past the end.
        if (keyIdLen < 0 || onDiskPrimary.Length < o + keyIdLen)
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.EncryptionTamper,
                "Encrypted primary key id truncated.");

        string keyId = Utf8Strict.GetString(onDiskPrimary.Slice(o, keyIdLen));
        o += keyIdLen;

        // The key id is compared before decryption, so a wrong key reports EncryptionKeyInvalid
        // rather than a tamper failure.
        if (!string.Equals(keyId, context.KeyId, StringComparison.Ordinal))
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.EncryptionKeyInvalid,
                $"Encrypted primary key id '{keyId}' does not match open options '{context.KeyId}'.");

        ReadOnlySpan<byte> body = onDiskPrimary[o..];
        // After the check the context's key id equals the stored one, so the rebuilt associated
        // data matches what sealing used.
        return LorrovexAesGcmSeal.Open(context.KeyBytes, body, BuildPrimaryAad(context.KeyId));
    }

    internal static byte[] SealJournalLine(ReadOnlySpan<byte> cleartextLine,
        LorrovexAtRestEncryptionContext context)
    {
        byte[] sealedBytes = LorrovexAesGcmSeal.Seal(context.KeyBytes, cleartextLine, JournalAad);
        byte[] framed = new byte[4 + sealedBytes.Length];
        "MJEN"u8.CopyTo(framed);
        sealedBytes.CopyTo(framed.AsSpan(4));
        return framed;
    }

    /// <summary>
    /// The prefix counts only the MJEN line, not the 4 bytes of the prefix itself.
    /// </summary>
    internal static byte[] EncodeEncryptedJournalFrame(ReadOnlySpan<byte> sealedMjenLine)
    {
        byte[] framed = new byte[4 + sealedMjenLine.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(framed.AsSpan(0, 4), (uint)sealedMjenLine.Length);
        sealedMjenLine.CopyTo(framed.AsSpan(4));
        return framed;
    }

    internal static bool FirstCleartextFrameLooksPaged(ReadOnlySpan<byte> rawOnDisk,
        LorrovexAtRestEncryptionContext context)
    {
        if (rawOnDisk.Length == 0)
            return false;

        // Only the first frame is opened. The loop returns on its first pass.
        if (IsFramedEncryptedJournal(rawOnDisk))
        {
            foreach (ReadOnlyMemory<byte> frame in EnumerateEncryptedJournalFrames(rawOnDisk))
            {
                byte[] clear = OpenJournalLine(frame.Span, context);
                return LorrovexPagedWal.LooksPaged(clear);
            }

            return false;
        }

        return LorrovexPagedWal.LooksPaged(rawOnDisk);
    }

    /// <summary>
    /// Three tests: at least 8 bytes, MJEN at offset 4, and a first length that fits in the rest of
    /// the buffer.
    /// </summary>
    internal static bool IsFramedEncryptedJournal(ReadOnlySpan<byte> rawOnDisk) =>
        rawOnDisk.Length >= 8 &&
        IsEncryptedJournalLine(rawOnDisk[4..]) &&
        BinaryPrimitives.ReadUInt32LittleEndian(rawOnDisk) <= (uint)(rawOnDisk.Length - 4);

    internal static IReadOnlyList<ReadOnlyMemory<byte>> EnumerateEncryptedJournalFrames(ReadOnlySpan<byte> rawOnDisk)
    {
        List<ReadOnlyMemory<byte>> frames = [];
        int p = 0;
        while (p + 4 <= rawOnDisk.Length)
        {
            uint len = BinaryPrimitives.ReadUInt32LittleEndian(rawOnDisk[p..]);
            p += 4;
            // A zero length or a frame that runs past the end stops the walk. Everything from
            // there on, including a torn last frame, is left out.
            if (len == 0 || p + len > rawOnDisk.Length)
                break;
            frames.Add(rawOnDisk.Slice(p, (int)len).ToArray());
            p += (int)len;
        }

        return frames;
    }

    internal static byte[] AppendEncryptedJournalFrame(ReadOnlySpan<byte> cleartextLine,
        LorrovexAtRestEncryptionContext context) =>
        EncodeEncryptedJournalFrame(SealJournalLine(cleartextLine, context));

    internal static byte[] OpenJournalLine(ReadOnlySpan<byte> onDiskLine,
        LorrovexAtRestEncryptionContext context)
    {
        // Lines without MJEN are returned as copies, which lets mixed sealed and plain files be
        // read.
        if (!IsEncryptedJournalLine(onDiskLine))
            return onDiskLine.ToArray();

        return LorrovexAesGcmSeal.Open(context.KeyBytes, onDiskLine[4..], JournalAad);
    }

    /// <summary>
    /// Reads an on-disk journal file that is either a sequence of length-prefixed MJEN frames or
    /// newline-separated lines, each of which may be MJEN-sealed or plain. Returns the joined
    /// cleartext WAL bytes.
    /// </summary>
    internal static byte[] OpenJournalFile(ReadOnlySpan<byte> rawJournal,
        LorrovexAtRestEncryptionContext context)
    {
        if (rawJournal.Length == 0)
            return [];

        if (IsFramedEncryptedJournal(rawJournal))
        {
            List<byte> cleartext = [];
            // Frames are joined with nothing between them. SealJournalFileFromCleartext keeps each
            // line break inside its frame.
            foreach (ReadOnlyMemory<byte> frame in EnumerateEncryptedJournalFrames(rawJournal))
            {
                byte[] opened = OpenJournalLine(frame.Span, context);
                cleartext.AddRange(opened);
            }

            return cleartext.ToArray();
        }

        // Legacy shape: leading MJEN lines, trailing plain JSON lines.
        ReadOnlySpan<byte> noTrailingNewline = TrimAtMostOneTrailingLineFeed(rawJournal);
        // The whole file, minus one trailing line feed, is first tried as a single sealed line. If
        // that fails, the file is read line by line.
        if (IsEncryptedJournalLine(noTrailingNewline))
        {
            try
            {
                return OpenJournalLine(noTrailingNewline, context);
            }
            catch (LorrovexPersistenceException)
            {
                // Fall through to line walking below.
            }
        }

        List<byte> legacyCleartext = [];
        foreach (ReadOnlyMemory<byte> line in LorrovexJournalSidecarMetrics
                     .SplitUtf8LinesToList(rawJournal.ToArray()))
        {
            // Blank lines are dropped and do not appear in the output.
            if (line.Length == 0)
                continue;
            byte[] opened = OpenJournalLine(line.Span, context);
            legacyCleartext.AddRange(opened);
            legacyCleartext.Add((byte)'\n');
        }

        // A line feed follows each line, and the last one is removed. For example, lines "a" and
        // "b" give "a\nb".
        if (legacyCleartext.Count > 0 && legacyCleartext[^1] == (byte)'\n')
            return legacyCleartext.GetRange(0, legacyCleartext.Count - 1).ToArray();

        return legacyCleartext.ToArray();
    }

    /// <summary>
    /// Builds an encrypted journal file image from a cleartext WAL file image. Input that is
    /// already encrypted is returned unchanged.
    /// </summary>
    internal static byte[] SealJournalFileFromCleartext(ReadOnlySpan<byte> cleartextJournal,
        LorrovexAtRestEncryptionContext context)
    {
        if (cleartextJournal.Length == 0)
            return [];

        // Returning input that is already sealed unchanged means sealing twice has no further
        // effect.
        if (IsFramedEncryptedJournal(cleartextJournal) || JournalFileAlreadyEncrypted(cleartextJournal))
            return cleartextJournal.ToArray();

        List<byte> sealedBytes = [];
        foreach (ReadOnlyMemory<byte> line in LorrovexJournalSidecarMetrics
                     .SplitUtf8LinesToList(cleartextJournal.ToArray()))
        {
            if (line.Length == 0)
                continue;
            // Each non-empty line becomes its own length-prefixed frame, and its line break is
            // kept inside the frame.
            byte[] lineWithBreak = new byte[line.Length + 1];
            line.Span.CopyTo(lineWithBreak);
            lineWithBreak[^1] = (byte)'\n';
            // Each frame is built by AppendEncryptedJournalFrame, so the output has the framed
            // shape that OpenJournalFile detects first.
            sealedBytes.AddRange(AppendEncryptedJournalFrame(lineWithBreak, context));
        }

        return sealedBytes.ToArray();
    }

    private static bool JournalFileAlreadyEncrypted(ReadOnlySpan<byte> rawJournal)
    {
        // In the framed shape, at least one frame is required and every frame must start with
        // MJEN.
        if (IsFramedEncryptedJournal(rawJournal))
        {
            bool sawAny = false;
            foreach (ReadOnlyMemory<byte> frame in EnumerateEncryptedJournalFrames(rawJournal))
            {
                sawAny = true;
                if (!IsEncryptedJournalLine(frame.Span))
                    return false;
            }

            return sawAny;
        }

        // A file that is one sealed line, possibly ending in a line feed, counts as encrypted.
        if (IsEncryptedJournalLine(TrimAtMostOneTrailingLineFeed(rawJournal)))
            return true;

        // Otherwise every non-empty line must be sealed, and at least one must exist.
        bool saw = false;
        foreach (ReadOnlyMemory<byte> line in LorrovexJournalSidecarMetrics
                     .SplitUtf8LinesToList(rawJournal.ToArray()))
        {
            if (line.Length == 0)
                continue;
            saw = true;
            if (!IsEncryptedJournalLine(line.Span))
                return false;
        }

        return saw;
    }

    /// <summary>
    /// Only one line feed is removed, so "x\n\n" becomes "x\n".
    /// </summary>
    private static ReadOnlySpan<byte> TrimAtMostOneTrailingLineFeed(ReadOnlySpan<byte> rawJournal) =>
        rawJournal.Length > 0 && rawJournal[^1] == (byte)'\n'
            ? rawJournal[..^1]
            : rawJournal;

    /// <summary>
    /// Concatenates the fixed prefix with the UTF-8 key id, so a body sealed under one key id fails
    /// to open under another.
    /// </summary>
    private static byte[] BuildPrimaryAad(string keyId)
    {
        byte[] keyUtf8 = Utf8Strict.GetBytes(keyId);
        byte[] memory = new byte[PrimaryAadPrefix.Length + keyUtf8.Length];
        PrimaryAadPrefix.CopyTo(memory, 0);
        keyUtf8.CopyTo(memory.AsSpan(PrimaryAadPrefix.Length));
        return memory;
    }
}
