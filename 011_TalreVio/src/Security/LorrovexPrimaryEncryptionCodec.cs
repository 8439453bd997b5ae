/*
 * Converts a logical primary image (a header of FileHeaderByteLength bytes followed by a body) to
 * and from its encrypted physical form. Sealing copies the header, writes the AES-GCM mode into
 * reserved2 at offset 96, recomputes the header CRC and seals the body under a fixed AAD label.
 * Unsealing reverses this and resets the mode to None. Sealing input comes from a span or from a
 * read-only memory-mapped file exposed as a span. Unsealing either fills a heap array or decrypts
 * straight into an anonymous writable map that the caller then owns, and every header rewrite goes
 * through RecomputeHeaderCrc so the stored CRC matches the changed mode.
 */
using System.Buffers.Binary;
using TalreVio.Binary;
using TalreVio.Hashing;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Security;

/// <summary>
/// Converts between logical primary images and sealed bodies when encryption is enabled.
/// </summary>
public static class LorrovexPrimaryEncryptionCodec
{
    /// <summary>AAD label for sealed primary bodies under <see cref="LorrovexEncryptionMode.Aes256GcmV1"/>.</summary>
    public static ReadOnlySpan<byte> PrimaryBodyAad => "LORROVEX-PRIMARY-BODY-V1"u8;

    /// <summary>
    /// Sets <c>reserved2</c> in the header image to <see cref="LorrovexEncryptionMode.Aes256GcmV1"/>,
    /// recomputes the header CRC and seals the body.
    /// </summary>
    public static Result<byte[]> TrySealLogicalPrimary(ReadOnlySpan<byte> logicalFile, ReadOnlySpan<byte> key)
    {
        // The stream overload does all the work; the buffered bytes become an array only when
        // sealing succeeds.
        using var ms = new MemoryStream();
        var sealed_ = TrySealLogicalPrimaryToStream(logicalFile, key, ms);
        if (sealed_.IsError(out var err))
        {
            return Result.Error<byte[]>(err!);
        }

        return Result.Success<byte[]>(ms.ToArray());
    }

    /// <summary>
    /// Like <see cref="TrySealLogicalPrimary"/> but streams the sealed primary into <paramref name="destination"/>.
    /// </summary>
    public static Result TrySealLogicalPrimaryToStream(
        ReadOnlySpan<byte> logicalFile,
        ReadOnlySpan<byte> key,
        Stream destination)
    {
        ArgumentNullException.ThrowIfNull(destination);
        if (logicalFile.Length < LorrovexFormatConstants.FileHeaderByteLength)
        {
            return Result.Error(new SimpleError("Logical primary shorter than header.", "MDB_FILE_SIZE"));
        }

        // The header is copied to an array so the mode field and CRC can be rewritten without
        // touching the caller's input.
        var headerImage = logicalFile[..LorrovexFormatConstants.FileHeaderByteLength].ToArray();
        // Offset 96 is reserved2, the encryption mode; changing it invalidates the stored CRC, so
        // the CRC is recomputed next.
        BinaryPrimitives.WriteUInt16LittleEndian(headerImage.AsSpan(96, 2), (ushort)LorrovexEncryptionMode.Aes256GcmV1);
        RecomputeHeaderCrc(headerImage);

        // Only the body is encrypted; the header stays readable so ReadEncryptionMode can detect
        // sealing without a key.
        var body = logicalFile[LorrovexFormatConstants.FileHeaderByteLength..];
        // The AAD label binds the ciphertext to its role as a primary body, so opening it with a
        // different AAD fails authentication.
        var sealedBody = LorrovexAesGcmSeal.TrySeal(key, body, PrimaryBodyAad);
        if (sealedBody.IsSuccess(out var sealedArr, out var err))
        {
            // Header and sealed body are written only after sealing succeeds, so a failed seal
            // leaves destination untouched.
            destination.Write(headerImage);
            destination.Write(sealedArr);
            return Result.Success();
        }

        return Result.Error(err!);
    }

    internal static Result TrySealLogicalPrimaryFileToStream(
        string logicalPrimaryPath,
        ReadOnlySpan<byte> key,
        Stream destination)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(logicalPrimaryPath);
        ArgumentNullException.ThrowIfNull(destination);

        var info = new FileInfo(logicalPrimaryPath);
        // A missing file is reported with the same size error as a short one.
        if (!info.Exists || info.Length < LorrovexFormatConstants.FileHeaderByteLength)
        {
            return Result.Error(new SimpleError("Logical primary shorter than header.", "MDB_FILE_SIZE"));
        }

        // The span-based sealer takes an int-length span, so files longer than int.MaxValue bytes
        // are rejected before mapping.
        if (info.Length > int.MaxValue)
        {
            return Result.Error(new SimpleError("Logical primary exceeds addressable seal length.", "MDB_FILE_SIZE"));
        }

        // The file is mapped read-only instead of read into the heap; the map and view are
        // disposed when this method returns, after the sealed bytes have been written to
        // destination.
        using var memoryMappedFile = global::System.IO.MemoryMappedFiles.MemoryMappedFile.CreateFromFile(
            logicalPrimaryPath,
            FileMode.Open,
            null,
            0,
            global::System.IO.MemoryMappedFiles.MemoryMappedFileAccess.Read);
        using var view = memoryMappedFile.CreateViewAccessor(
            0,
            info.Length,
            global::System.IO.MemoryMappedFiles.MemoryMappedFileAccess.Read);
        // The checked cast cannot overflow because larger files were rejected above.
        return TrySealMappedLogicalPrimary(view, checked((int)info.Length), key, destination);
    }

    private static unsafe Result TrySealMappedLogicalPrimary(
        global::System.IO.MemoryMappedFiles.MemoryMappedViewAccessor view,
        int length,
        ReadOnlySpan<byte> key,
        Stream destination)
    {
        byte* ptr = null;
        // The view starts at offset 0, so the pointer is the file's first byte; ReleasePointer in
        // finally must pair with this call even if sealing throws.
        view.SafeMemoryMappedViewHandle.AcquirePointer(ref ptr);
        try
        {
            var mapped = new ReadOnlySpan<byte>(ptr, length);
            return TrySealLogicalPrimaryToStream(mapped, key, destination);
        }
        finally
        {
            view.SafeMemoryMappedViewHandle.ReleasePointer();
        }
    }

    /// <summary>Reads <c>reserved2</c> from a header image (0 = none, 1 = AES-GCM).</summary>
    public static LorrovexEncryptionMode ReadEncryptionMode(ReadOnlySpan<byte> header512)
    {
        // A too-short input reads as None rather than failing, so the unseal methods check the
        // length themselves first.
        if (header512.Length < LorrovexFormatConstants.FileHeaderByteLength)
        {
            return LorrovexEncryptionMode.None;
        }

        // The raw value is cast without validation, so unknown values come back as undefined enum
        // values and callers compare against known members.
        return (LorrovexEncryptionMode)BinaryPrimitives.ReadUInt16LittleEndian(header512.Slice(96, 2));
    }

    /// <summary>
    /// If <paramref name="physicalFile"/> is a sealed primary, returns a cleartext primary image (header cleared).
    /// If unencrypted, returns the same bytes.
    /// </summary>
    internal static Result<byte[]> TryUnsealPhysicalPrimary(ReadOnlySpan<byte> physicalFile, ReadOnlySpan<byte> key)
    {
        if (physicalFile.Length < LorrovexFormatConstants.FileHeaderByteLength)
        {
            return Result.Error<byte[]>(new SimpleError("Primary shorter than header.", "MDB_FILE_SIZE"));
        }

        var header = physicalFile[..LorrovexFormatConstants.FileHeaderByteLength];
        var mode = ReadEncryptionMode(header);
        // Unencrypted input is returned as an unchanged copy, so this method accepts a primary in
        // either mode.
        if (mode == LorrovexEncryptionMode.None)
        {
            return Result.Success<byte[]>(physicalFile.ToArray());
        }

        if (mode != LorrovexEncryptionMode.Aes256GcmV1)
        {
            return Result.Error<byte[]>(new SimpleError($"Unsupported encryption mode {(ushort)mode}.", "MDB_ENCRYPTION_MODE"));
        }

        var sealedBody = physicalFile[LorrovexFormatConstants.FileHeaderByteLength..];
        // A sealed body shorter than the seal overhead cannot hold a valid seal and is reported as
        // tampering.
        if (sealedBody.Length < LorrovexAesGcmSeal.SealOverheadByteLength)
        {
            return Result.Error<byte[]>(new SimpleError("Sealed payload too short.", "MDB_ENCRYPTION_TAMPER"));
        }

        // The cleartext body is the sealed body minus the fixed seal overhead; for a sealed body
        // of overhead plus 1000 bytes, the logical body is 1000 bytes.
        var logicalBodyLength = sealedBody.Length - LorrovexAesGcmSeal.SealOverheadByteLength;
        // The buffer is sized exactly for header plus body so the body can be decrypted into its
        // tail without a second copy.
        var clear = new byte[LorrovexFormatConstants.FileHeaderByteLength + logicalBodyLength];
        header.CopyTo(clear);
        // The mode is reset to None before the CRC is recomputed, so the returned image carries a
        // consistent logical header.
        BinaryPrimitives.WriteUInt16LittleEndian(clear.AsSpan(96, 2), (ushort)LorrovexEncryptionMode.None);
        RecomputeHeaderCrc(clear.AsSpan(0, LorrovexFormatConstants.FileHeaderByteLength));

        // On authentication failure the partly filled buffer is dropped and only the error is
        // returned.
        var open = LorrovexAesGcmSeal.TryOpenInto(key, sealedBody, PrimaryBodyAad, clear.AsSpan(LorrovexFormatConstants.FileHeaderByteLength));
        if (open.IsError(out var err))
        {
            return Result.Error<byte[]>(err!);
        }

        return Result.Success<byte[]>(clear);
    }

    /// <summary>
    /// Like <see cref="TryUnsealPhysicalPrimary"/> but returns an anonymous <see cref="global::System.IO.MemoryMappedFiles.MemoryMappedFile"/> view
    /// of the cleartext primary (header cleared to logical mode). Caller owns the map and must dispose it.
    /// Decrypts directly into the mapping (no intermediate primary-sized heap image).
    /// </summary>
    internal static Result<(global::System.IO.MemoryMappedFiles.MemoryMappedFile Map, long Length)>
        TryUnsealPhysicalPrimaryToAnonymousMap(ReadOnlySpan<byte> physicalFile, ReadOnlySpan<byte> key)
    {
        if (physicalFile.Length < LorrovexFormatConstants.FileHeaderByteLength)
        {
            return Result.Error<(global::System.IO.MemoryMappedFiles.MemoryMappedFile Map, long Length)>(
                new SimpleError("Primary shorter than header.", "MDB_FILE_SIZE"));
        }

        var header = physicalFile[..LorrovexFormatConstants.FileHeaderByteLength];
        var mode = ReadEncryptionMode(header);
        // Unlike TryUnsealPhysicalPrimary, an unencrypted input is an error here rather than a
        // pass-through copy.
        if (mode != LorrovexEncryptionMode.Aes256GcmV1)
        {
            return Result.Error<(global::System.IO.MemoryMappedFiles.MemoryMappedFile Map, long Length)>(
                new SimpleError($"Unsupported encryption mode {(ushort)mode}.", "MDB_ENCRYPTION_MODE"));
        }

        var sealedBody = physicalFile[LorrovexFormatConstants.FileHeaderByteLength..];
        if (sealedBody.Length < LorrovexAesGcmSeal.SealOverheadByteLength)
        {
            return Result.Error<(global::System.IO.MemoryMappedFiles.MemoryMappedFile Map, long Length)>(
                new SimpleError("Sealed payload too short.", "MDB_ENCRYPTION_TAMPER"));
        }

        var logicalBodyLength = sealedBody.Length - LorrovexAesGcmSeal.SealOverheadByteLength;
        // The map capacity is computed as a long, which is the type CreateNew takes.
        var totalLength = (long)LorrovexFormatConstants.FileHeaderByteLength + logicalBodyLength;

        global::System.IO.MemoryMappedFiles.MemoryMappedFile map;
        try
        {
            // A null name creates an anonymous map that is not backed by a named file.
            map = global::System.IO.MemoryMappedFiles.MemoryMappedFile.CreateNew(
                null,
                totalLength,
                global::System.IO.MemoryMappedFiles.MemoryMappedFileAccess.ReadWrite);
        }
        catch (global::System.IO.IOException io)
        {
            // Only IOException becomes a Result error; other exceptions from CreateNew propagate.
            return Result.Error<(global::System.IO.MemoryMappedFiles.MemoryMappedFile Map, long Length)>(
                new SimpleError("Could not create logical map: " + io.Message, "MDB_ENCRYPTION_IO"));
        }

        var write = TryWriteCleartextLogicalIntoMap(map, totalLength, header, key, sealedBody);
        if (write.IsError(out var writeErr))
        {
            // The map is disposed on failure because ownership passes to the caller only on
            // success.
            map.Dispose();
            return Result.Error<(global::System.IO.MemoryMappedFiles.MemoryMappedFile Map, long Length)>(writeErr!);
        }

        return Result.Success<(global::System.IO.MemoryMappedFiles.MemoryMappedFile Map, long Length)>((map, totalLength));
    }

    private static unsafe Result TryWriteCleartextLogicalIntoMap(
        global::System.IO.MemoryMappedFiles.MemoryMappedFile mappedFile,
        long logicalLength,
        ReadOnlySpan<byte> physicalHeader,
        ReadOnlySpan<byte> key,
        ReadOnlySpan<byte> sealedBody)
    {
        using var view = mappedFile.CreateViewAccessor(
            0,
            logicalLength,
            global::System.IO.MemoryMappedFiles.MemoryMappedFileAccess.Write);

        byte* ptr = null;
        view.SafeMemoryMappedViewHandle.AcquirePointer(ref ptr);
        try
        {
            // The checked cast cannot overflow, since logicalLength is smaller than the int-length
            // physical span it was derived from.
            var total = new Span<byte>(ptr, checked((int)logicalLength));
            var dest = total[LorrovexFormatConstants.FileHeaderByteLength..];

            physicalHeader.CopyTo(total[..LorrovexFormatConstants.FileHeaderByteLength]);
            // Writing 0 sets reserved2 to None, matching the heap variant, before the CRC is
            // recomputed over the new header.
            BinaryPrimitives.WriteUInt16LittleEndian(total.Slice(96, 2), 0);
            RecomputeHeaderCrc(total[..LorrovexFormatConstants.FileHeaderByteLength]);

            // Decryption writes straight into the mapped memory, so no primary-sized heap image is
            // created.
            return LorrovexAesGcmSeal.TryOpenInto(key, sealedBody, PrimaryBodyAad, dest);
        }
        finally
        {
            view.SafeMemoryMappedViewHandle.ReleasePointer();
        }
    }

    private static void RecomputeHeaderCrc(Span<byte> header512)
    {
        // The CRC covers bytes 0 to 507 and is stored little-endian in bytes 508 to 511, so the
        // span must be at least 512 bytes or Slice throws.
        var crc = LorrovexIeeeCrc32.Compute(header512[..508]);
        BinaryPrimitives.WriteUInt32LittleEndian(header512.Slice(508, 4), crc);
    }
}
