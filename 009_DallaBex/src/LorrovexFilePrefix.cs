/*
 * Reads up to maxBytes from the start of a file, but only through a port that also supports random
 * access. Both methods report false with an empty array when that support is missing, when
 * maxBytes is not positive, or when the file length is zero or less.
 */
using DallaBex.IO;

namespace DallaBex;

internal static class LorrovexFilePrefix
{
    internal static bool TryRead(IFileAccessPort files, string path, int maxBytes, out byte[] prefix)
    {
        prefix = Array.Empty<byte>();
        if (files is not IRandomAccessFilePort random || maxBytes <= 0)
        {
            return false;
        }

        var length = files.GetFileLengthBytes(path);
        if (length <= 0)
        {
            return false;
        }

        // The minimum never exceeds maxBytes, so the int cast cannot overflow; for example, a
        // 10-byte file with maxBytes 4096 yields 10 bytes.
        var take = (int)Math.Min(length, maxBytes);
        prefix = new byte[take];
        random.ReadAt(path, 0, prefix);
        return true;
    }

    internal static async ValueTask<(bool Ok, byte[] Prefix)> TryReadAsync(
        IAsyncFileAccessPort files,
        string path,
        int maxBytes,
        CancellationToken cancellationToken)
    {
        if (files is not IRandomAccessFilePort random || maxBytes <= 0)
        {
            return (false, Array.Empty<byte>());
        }

        var length = await files.GetFileLengthBytesAsync(path, cancellationToken).ConfigureAwait(false);
        if (length <= 0)
        {
            return (false, Array.Empty<byte>());
        }

        var take = (int)Math.Min(length, maxBytes);
        var prefix = new byte[take];
        await random.ReadAtAsync(path, 0, prefix, cancellationToken).ConfigureAwait(false);
        return (true, prefix);
    }
}
