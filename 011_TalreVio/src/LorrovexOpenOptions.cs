using TalreVio.Buffers;
using TalreVio.IO;
using TalreVio.Security;

namespace TalreVio;

/// <summary>
/// Options for opening a primary data file with a read-only memory mapping.
/// </summary>
/// <param name="DatabaseFilePath">Absolute or relative path to the file on disk.</param>
/// <param name="FilePort">Optional file abstraction for tests.</param>
/// <param name="AsyncFilePort">Optional async file abstraction; when null, sync <paramref name="FilePort" /> is used.</param>
/// <param name="BufferPool">Optional buffer pool (managed or native-backed).</param>
/// <param name="ValidateSlabDataRegionCrcOnOpen">
/// When <c>true</c>, validates the data region checksum while opening.
/// </param>
/// <param name="EncryptionAtRest">Required when the on-disk primary is encrypted (DEK source); ignored for plaintext files.</param>
public sealed record LorrovexOpenOptions(
    string DatabaseFilePath,
    ILorrovexReadOnlyFilePort? FilePort = null,
    ILorrovexAsyncReadOnlyFilePort? AsyncFilePort = null,
    ILorrovexBufferPool? BufferPool = null,
    bool ValidateSlabDataRegionCrcOnOpen = true,
    LorrovexEncryptionAtRestOptions? EncryptionAtRest = null);
