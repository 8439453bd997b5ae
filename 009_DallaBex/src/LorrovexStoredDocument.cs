using System.Buffers;
using System.Text.Json;

namespace DallaBex;

/// <summary>
/// One in-memory document row: compact UTF-8 JSON or arena-locator paged,
/// exposed as a <see cref="JsonElement"/> on demand.
/// </summary>
internal sealed class LorrovexStoredDocument
{
    private static readonly JsonSerializerOptions PayloadUtf8Options = LorrovexJsonPersistenceFormatter.EnvelopeWireOptions;

    private JsonElement? _materializedElement;
    private JsonDocument? _ownedDocument;
    private readonly LorrovexDocumentPager? _pager;
    private readonly LorrovexPrimaryV3Codec.BlobRef _blob;

    /// <summary>Compact UTF-8 JSON body; materialized from arena locator when paged.</summary>
    private byte[]? _utf8Payload;

    public JsonElement Element
    {
        get
        {
            if (_materializedElement is { } element)
            {
                return element;
            }

            if (_ownedDocument != null)
            {
                return _ownedDocument.RootElement;
            }

            // The parsed document is cached on first access and reused; for a paged cell this
            // parse may trigger a pager read.
            _ownedDocument = JsonDocument.Parse(Utf8Payload);
            return _ownedDocument.RootElement;
        }
    }

    public byte[] Utf8Payload => _utf8Payload ?? LoadPagedUtf8();

    /// <summary>
    /// UTF-8 body when the arena locator is readable; <c>false</c> when reading it raised a persistence error,
    /// so callers may fall back without tearing the process down.
    /// </summary>
    internal bool TryCopyUtf8Payload(out byte[] utf8)
    {
        // Only persistence errors are absorbed; any other exception from the pager still
        // propagates.
        try
        {
            utf8 = Utf8Payload;
            return true;
        }
        catch (LorrovexPersistenceException)
        {
            utf8 = Array.Empty<byte>();
            return false;
        }
    }

    /// <summary>Locator length without decompressing (for query byte-satisfied filtering).</summary>
    internal int PeekUtf8ByteLength() =>
        _utf8Payload is { } hot
            ? hot.Length
            : _pager != null && _blob.CompressionAlgorithm == LorrovexCompressionAlgorithm.None
                ? _blob.Length
                : Utf8Payload.Length;

    /// <summary>True when this cell still references an arena locator without a resident UTF-8 copy.</summary>
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal bool IsPagedLocator => _pager != null && _utf8Payload == null;

    /// <summary>Directory blob reference when this cell is pager-backed.</summary>
    internal bool TryGetLocatorBlob(out LorrovexPrimaryV3Codec.BlobRef blob)
    {
        blob = _blob;
        return _pager != null;
    }

    /// <summary>Resident UTF-8 bytes when present — never triggers a pager decompress.</summary>
    internal bool TryGetResidentUtf8(out byte[] utf8)
    {
        utf8 = _utf8Payload ?? Array.Empty<byte>();
        return _utf8Payload != null;
    }

    private LorrovexStoredDocument(byte[] utf8Payload, JsonElement? materializedElement)
    {
        _utf8Payload = utf8Payload;
        _materializedElement = materializedElement;
    }

    private LorrovexStoredDocument(LorrovexDocumentPager pager, LorrovexPrimaryV3Codec.BlobRef blob)
    {
        _pager = pager;
        _blob = blob;
    }

    public static LorrovexStoredDocument FromIncoming(JsonElement document)
    {
        byte[] utf8 = JsonSerializer.SerializeToUtf8Bytes(document, PayloadUtf8Options);
        return new LorrovexStoredDocument(utf8, null);
    }

    public static LorrovexStoredDocument FromPersisted(JsonElement element)
    {
        byte[] utf8 = JsonSerializer.SerializeToUtf8Bytes(element, PayloadUtf8Options);
        return new LorrovexStoredDocument(utf8, null);
    }

    public static LorrovexStoredDocument FromUtf8Payload(ReadOnlySpan<byte> utf8Payload)
    {
        ValidateUtf8ObjectPayload(utf8Payload);
        return new LorrovexStoredDocument(utf8Payload.ToArray(), null);
    }

    /// <summary>Consumes <paramref name="ownedUtf8Payload"/> without the extra copy from <see cref="FromUtf8Payload"/>.</summary>
    /// <param name="ownedUtf8Payload">Caller must treat the array as immutable after ownership transfers.</param>
    public static LorrovexStoredDocument FromOwnedUtf8Payload(byte[] ownedUtf8Payload)
    {
        ArgumentNullException.ThrowIfNull(ownedUtf8Payload);
        ValidateUtf8ObjectPayload(ownedUtf8Payload);
        return new LorrovexStoredDocument(ownedUtf8Payload, null);
    }

    /// <summary>Takes ownership of allocator-provided UTF-8 without validation; packed arena UTF-8 may be shorter than <see cref="ArrayPool"/> length.</summary>
    internal static LorrovexStoredDocument FromAllocatorUtf8(byte[] ownedUtf8Payload)
    {
        ArgumentNullException.ThrowIfNull(ownedUtf8Payload);
        return new LorrovexStoredDocument(ownedUtf8Payload, null);
    }

    private static void ValidateUtf8ObjectPayload(ReadOnlySpan<byte> utf8Payload)
    {
        if (utf8Payload.Length == 0)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.InvalidArgument,
                "Document UTF-8 payload must not be empty.");
        }

        // Only the first byte is checked, so a body starting with '{' passes even if the rest is
        // malformed JSON.
        if (utf8Payload[0] != (byte)'{')
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.InvalidArgument,
                "Document UTF-8 payload must be a JSON object.");
        }
    }

    public static LorrovexStoredDocument FromLocator(LorrovexDocumentPager pager, LorrovexPrimaryV3Codec.BlobRef blob)
    {
        ArgumentNullException.ThrowIfNull(pager);
        return new LorrovexStoredDocument(pager, blob);
    }

    internal LorrovexStoredDocument WithUtf8Payload(byte[] newUtf8) => new(newUtf8, null);

    /// <summary>Copies a committed bucket row for a staged generation — resident UTF-8 must be byte-array owned.</summary>
    internal LorrovexStoredDocument CloneCell()
    {
        // A paged cell without a resident copy stays paged in the clone, so cloning never forces a
        // decompress.
        if (_pager != null && _utf8Payload == null)
        {
            return FromLocator(_pager, _blob);
        }

        if (_utf8Payload != null)
        {
            // The resident array is shared, not copied, which relies on payload arrays never being
            // mutated after creation.
            return new LorrovexStoredDocument(_utf8Payload, null);
        }

        return FromUtf8Payload(Utf8Payload);
    }

    private byte[] LoadPagedUtf8()
    {
        if (_pager == null)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.InvalidOperation,
                "Paged document locator is missing a pager.");
        }

        return _pager.GetUtf8(_blob);
    }

    internal JsonElement CloneForCaller() => Element;
}
