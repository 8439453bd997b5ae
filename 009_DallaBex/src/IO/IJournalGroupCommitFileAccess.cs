/*
 * Journal append contract keyed by journal path: each append states whether it needs a durable
 * flush, or appends can be followed by one explicit FlushJournalDurable call, sync or async;
 * OnJournalRemoved reports that a journal is gone.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DallaBex.IO;

public interface IJournalGroupCommitFileAccess
{
    void AppendJournalWithDurability(string journalPath, ReadOnlyMemory<byte> data, bool durableFlush);

    Task AppendJournalWithDurabilityAsync(
        string journalPath,
        ReadOnlyMemory<byte> data,
        bool durableFlush,
        CancellationToken cancellationToken = default);

    void FlushJournalDurable(string journalPath);

    Task FlushJournalDurableAsync(string journalPath, CancellationToken cancellationToken = default);

    void OnJournalRemoved(string journalPath);
}
