/*
 * Encrypts a byte buffer as a header followed by fixed-size pages, each sealed separately with the
 * context key, and reverses this either all at once or one page at a time. WriteHeader and
 * TryReadHeader define the little-endian header: a four-byte tag, the format version, a
 * length-prefixed UTF-8 key id, the page size and the total cleartext length. Header derives the
 * page count, each page's plaintext length and each page's on-disk offset from those fields alone,
 * so a reader can locate any page without scanning the earlier ones. Seal and OpenAll process all
 * pages in parallel, while OpenPage and SealPage work on a single index. Every page is bound to
 * its key id and index through BuildPageAad.
 */
namespace DallaBex.Security;

using System.Buffers.Binary;
using System.Text;

/// <summary>
/// Encrypted data primary — version 2: independently
/// sealed AES-GCM pages so lazy readers can decrypt only touched pages.
/// </summary>
internal static class LorrovexAtRestPagedPrimary
{
    /// <summary>
    /// Written at byte 4 of the header; TryReadHeader rejects any other value.
    /// </summary>
    internal const int FormatVersion = 2;
    internal const int DefaultPageSize = 64 * 1024;
    /// <summary>
    /// UTF-8 with no byte-order mark; the same encoder produces the key id bytes in both the header
    /// and the page AAD, so the two forms agree.
    /// </summary>
    private static readonly UTF8Encoding Utf8Strict = new(false);
    /// <summary>
    /// Leading bytes of every page's associated data, placed ahead of the key id and the page
    /// index.
    /// </summary>
    private static readonly byte[] AadPrefix =
        "DALLABEX-PRIMARY-V2"u8.ToArray();

    /// <summary>
    /// Parsed header fields plus HeaderBytes, the byte offset where the first sealed page starts.
    /// </summary>
    internal readonly struct Header
    {
        internal Header(string keyId, int pageSize, long cleartextLength, int headerBytes)
        {
            KeyId = keyId;
            PageSize = pageSize;
            CleartextLength = cleartextLength;
            HeaderBytes = headerBytes;
        }

        internal string KeyId { get; }

        internal int PageSize { get; }

        internal long CleartextLength { get; }

        internal int HeaderBytes { get; }

        /// <summary>
        /// Ceiling division in long arithmetic: 150,000 bytes at 65,536 per page gives (150,000 +
        /// 65,535) / 65,536 = 3 pages.
        /// </summary>
        internal int PageCount =>
            CleartextLength <= 0
                ? 0
                : (int)((CleartextLength + PageSize - 1L) / PageSize);

        /// <summary>
        /// Every page is full except possibly the last; in the example above, page 2 holds 150,000
        /// - 131,072 = 18,928 bytes. An out-of-range index yields 0 rather than throwing.
        /// </summary>
        internal int PlaintextLength(int pageIndex)
        {
            if (pageIndex < 0 || pageIndex >= PageCount)
            {
                return 0;
            }

            long start = (long)pageIndex * PageSize;
            return (int)Math.Min(PageSize, CleartextLength - start);
        }

        /// <summary>
        /// Multiplies by the full sealed page size, which holds because only the final page can be
        /// short and nothing follows it.
        /// </summary>
        internal long SealedPageOffset(int pageIndex) =>
            HeaderBytes + (long)pageIndex * SealedFullPageSize(PageSize);

        /// <summary>
        /// Each sealed page is its plaintext plus 28 bytes of overhead from LorrovexAesGcmSeal; a
        /// 100-byte tail page occupies 128 bytes on disk.
        /// </summary>
        internal int SealedPlaintextPageBytes(int pageIndex) => PlaintextLength(pageIndex) + LorrovexAesGcmSeal.SealOverheadByteLength;
    }

    /// <summary>
    /// On-disk size of a full page: its plaintext plus the seal overhead.
    /// </summary>
    internal static int SealedFullPageSize(int pageSize) => pageSize + LorrovexAesGcmSeal.SealOverheadByteLength;

    /// <summary>
    /// 22 is the smallest possible header: 10 bytes before the key id, then 4 for the page size and
    /// 8 for the cleartext length, with an empty key id.
    /// </summary>
    internal static bool TryReadHeader(ReadOnlySpan<byte> prefix, out Header header)
    {
        header = default;
        if (prefix.Length < 22
            || !LorrovexAtRestEncryptionCodec.IsEncryptedPrimary(prefix))
        {
            return false;
        }

        if (BinaryPrimitives.ReadInt32LittleEndian(prefix[4..]) != FormatVersion)
        {
            return false;
        }

        short keyLength = BinaryPrimitives.ReadInt16LittleEndian(prefix[8..]);
        int offset = 10 + keyLength;
        // The key id length is a signed 16-bit value, so a negative count is rejected here before
        // it is used to slice. This also checks room for both trailing fields: a 2-byte key id
        // puts the page size at offset 12 and needs 24 bytes in total.
        if (keyLength < 0 || prefix.Length < offset + sizeof(int) + sizeof(long))
        {
            return false;
        }

        string keyId = Utf8Strict.GetString(prefix.Slice(10, keyLength));
        int pageSize = BinaryPrimitives.ReadInt32LittleEndian(prefix[offset..]);
        long cleartextLength = BinaryPrimitives.ReadInt64LittleEndian(prefix[(offset + 4)..]);
        if (pageSize <= 0 || cleartextLength < 0)
        {
            return false;
        }

        // HeaderBytes is offset + 12, which matches the 22 + key-length size that WriteHeader
        // emits.
        header = new Header(keyId, pageSize, cleartextLength, offset + 4 + 8);
        return true;
    }

    /// <summary>
    /// The layout must match TryReadHeader: tag at 0, version at 4, key id length at 8, key id at
    /// 10, then the page size and the cleartext length.
    /// </summary>
    internal static byte[] WriteHeader(string keyId, int pageSize, long cleartextLength)
    {
        byte[] keyBytes = Utf8Strict.GetBytes(keyId);
        byte[] output = new byte[22 + keyBytes.Length];
        "MENC"u8.CopyTo(output);
        BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(4), FormatVersion);
        BinaryPrimitives.WriteInt16LittleEndian(output.AsSpan(8), (short)keyBytes.Length);
        keyBytes.CopyTo(output.AsSpan(10));
        int offset = 10 + keyBytes.Length;
        BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(offset), pageSize);
        BinaryPrimitives.WriteInt64LittleEndian(output.AsSpan(offset + 4), cleartextLength);
        return output;
    }

    /// <summary>
    /// Produces the whole file image: the header, then the sealed pages in index order. Each page
    /// is sealed independently, so OpenPage can later decrypt any one of them on its own.
    /// </summary>
    internal static byte[] Seal(
        ReadOnlySpan<byte> cleartext,
        LorrovexAtRestEncryptionContext context,
        int pageSize = DefaultPageSize)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (pageSize <= 0)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.InvalidArgument,
                "MENC page size must be positive.");
        }

        byte[] header = WriteHeader(context.KeyId, pageSize, cleartext.Length);
        // Empty cleartext yields only the header, with no pages.
        int pageCount = cleartext.Length == 0
            ? 0
            : (cleartext.Length + pageSize - 1) / pageSize;
        byte[][] sealedPages = pageCount == 0
            ? Array.Empty<byte[]>()
            : new byte[pageCount][];
        if (pageCount > 0)
        {
            // Copy once; workers only slice + seal disjoint ranges (no
            // ToArray per page while other threads already seal other ranges).
            byte[] pagesSource = cleartext.ToArray();
            // Each iteration reads its own slice and writes only sealedPages[i], so the workers
            // share no mutable state.
            Parallel.For(
                0,
                pageCount,
                new ParallelOptions
                {
                    MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount),
                },
                i =>
                {
                    int start = i * pageSize;
                    int length = Math.Min(pageSize, pagesSource.Length - start);
                    sealedPages[i] = LorrovexAesGcmSeal.Seal(
                        context.KeyBytes,
                        pagesSource.AsSpan(start, length),
                        BuildPageAad(context.KeyId, i));
                });
        }

        // The sealed lengths are summed first so the output is allocated once and the pages are
        // laid out in index order, matching SealedPageOffset.
        int sealedBytes = 0;
        foreach (byte[] @sealed in sealedPages)
        {
            sealedBytes += @sealed.Length;
        }

        byte[] output = new byte[header.Length + sealedBytes];
        header.CopyTo(output, 0);
        int cursor = header.Length;
        foreach (byte[] @sealed in sealedPages)
        {
            @sealed.CopyTo(output, cursor);
            cursor += @sealed.Length;
        }

        return output;
    }

    /// <summary>
    /// Verifies the format and key id, checks that the input is long enough for every page, then
    /// decrypts all pages in parallel into one cleartext buffer.
    /// </summary>
    internal static byte[] OpenAll(ReadOnlySpan<byte> onDisk, LorrovexAtRestEncryptionContext context)
    {
        if (!TryReadHeader(onDisk, out Header header))
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.EncryptionTamper,
                "Encrypted primary is not MENC v2.");
        }

        // Ordinal comparison: the key id stored in the header must exactly match the context's key
        // id before any decryption is attempted.
        if (!string.Equals(header.KeyId, context.KeyId, StringComparison.Ordinal))
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.EncryptionKeyInvalid,
                $"Encrypted primary key id '{header.KeyId}' does not match open options '{context.KeyId}'.");
        }

        // A zero-length primary has no pages, so it returns before the length checks.
        if (header.CleartextLength == 0)
        {
            return Array.Empty<byte>();
        }

        // Checks both the raw cleartext length and the cleartext plus per-page overhead, so input
        // too short to hold every sealed page is reported as truncation here.
        long available = onDisk.Length - (long)header.HeaderBytes;
        if (header.CleartextLength > available
            || ExpectedSealedBytes(header) > available)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.EncryptionTamper,
                "Encrypted primary is truncated.");
        }

        // A span cannot be captured by the parallel lambda, so the input is copied to an array
        // first.
        byte[] copy = onDisk.ToArray();
        byte[] clear = new byte[header.CleartextLength];
        int pageCount = header.PageCount;
        try
        {
            Parallel.For(
                0,
                pageCount,
                new ParallelOptions
                {
                    MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount),
                },
                i =>
                {
                    byte[] plain = OpenPage(copy, header, i, context);
                    // Page i lands at i * PageSize; the ranges are disjoint, so concurrent writes
                    // into clear do not overlap.
                    plain.CopyTo(clear, i * header.PageSize);
                });
        }
        catch (AggregateException ex)
        {
            // Parallel.For wraps failures in AggregateException. The first
            // LorrovexPersistenceException found is rethrown directly so callers see its error
            // code; otherwise the aggregate propagates.
            foreach (Exception inner in ex.InnerExceptions)
            {
                if (inner is LorrovexPersistenceException persistence)
                {
                    throw persistence;
                }
            }

            throw;
        }

        return clear;
    }

    /// <summary>
    /// Same ceiling as PageCount, written with division and remainder: 150,000 bytes at 65,536
    /// gives 2 + 1 = 3 pages, so the expected size is 150,000 plus three seal overheads.
    /// </summary>
    private static long ExpectedSealedBytes(Header header)
    {
        long pages = header.CleartextLength / header.PageSize
            + (header.CleartextLength % header.PageSize != 0 ? 1 : 0);
        return header.CleartextLength + pages * LorrovexAesGcmSeal.SealOverheadByteLength;
    }

    /// <summary>
    /// Decrypts one page by index using only the header, so a reader can touch a single page
    /// without reading the others. An out-of-range index returns an empty array.
    /// </summary>
    internal static byte[] OpenPage(
        ReadOnlySpan<byte> onDisk,
        Header header,
        int pageIndex,
        LorrovexAtRestEncryptionContext context)
    {
        int plainLength = header.PlaintextLength(pageIndex);
        if (plainLength == 0)
        {
            return Array.Empty<byte>();
        }

        long offset = header.SealedPageOffset(pageIndex);
        int sealedLength = plainLength + LorrovexAesGcmSeal.SealOverheadByteLength;
        // Rejects a page whose sealed bytes would run past the end of the input, reporting it as
        // tamper rather than as an index error.
        if (offset < 0 || offset + sealedLength > onDisk.Length)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.EncryptionTamper,
                "Encrypted primary page is truncated.");
        }

        return LorrovexAesGcmSeal.Open(
            context.KeyBytes,
            onDisk.Slice((int)offset, sealedLength),
            BuildPageAad(context.KeyId, pageIndex));
    }

    /// <summary>
    /// Seals one page under the AAD for pageIndex. For OpenPage to open it later, the result must
    /// sit at SealedPageOffset(pageIndex), and the header's lengths must give that page the same
    /// plaintext length used here.
    /// </summary>
    internal static byte[] SealPage(
        ReadOnlySpan<byte> plaintext,
        LorrovexAtRestEncryptionContext context,
        int pageIndex) =>
        LorrovexAesGcmSeal.Seal(
            context.KeyBytes,
            plaintext,
            BuildPageAad(context.KeyId, pageIndex));

    /// <summary>
    /// The AAD is the prefix, the UTF-8 key id and the page index as a little-endian int32, so a
    /// page sealed under another key id or index fails authentication when opened.
    /// </summary>
    internal static byte[] BuildPageAad(string keyId, int pageIndex)
    {
        byte[] keyBytes = Utf8Strict.GetBytes(keyId);
        byte[] aad = new byte[AadPrefix.Length + keyBytes.Length + sizeof(int)];
        AadPrefix.CopyTo(aad, 0);
        keyBytes.CopyTo(aad.AsSpan(AadPrefix.Length));
        BinaryPrimitives.WriteInt32LittleEndian(
            aad.AsSpan(AadPrefix.Length + keyBytes.Length),
            pageIndex);
        return aad;
    }
}
