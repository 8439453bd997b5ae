/*
 * Seals one cleartext journal line with the active context and hands it to the given append
 * delegate.
 */
using DallaBex.IO;

namespace DallaBex.Security;

internal sealed partial class AtRestEncryptingFileAccessPort
{
    private void AppendEncryptedJournalLine(Action<string, System.ReadOnlyMemory<byte>> append, string path, System.ReadOnlySpan<byte> cleartextLine)
    {
        AtRestEncryptingJournalIo.AppendSealedLine(append, _context, path, cleartextLine);
    }
}
