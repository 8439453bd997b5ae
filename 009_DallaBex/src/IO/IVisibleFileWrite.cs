/*
 * Writes a file's whole content to a path in one call.
 */
using System;

namespace DallaBex.IO;

internal interface IVisibleFileWrite
{
    void WriteAllBytesVisible(string path, ReadOnlyMemory<byte> content);
}
