/*
 * Adapts a pair of delegates into a pull iterator. TryMoveNext advances first and reads the
 * current row only when the advance succeeds.
 */
using System;

namespace TalreVio;

internal sealed class LorrovexIndexPostingIterator
{
    private readonly Func<bool> _moveNext;
    private readonly Func<LorrovexRowRecord> _current;

    internal LorrovexIndexPostingIterator(Func<bool> moveNext, Func<LorrovexRowRecord> current)
    {
        _moveNext = moveNext;
        _current = current;
    }

    internal bool TryMoveNext(out LorrovexRowRecord row)
    {
        if (_moveNext())
        {
            row = _current();
            return true;
        }

        // When the sequence is exhausted the row is default and must not be used.
        row = default!;
        return false;
    }
}
