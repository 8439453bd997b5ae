using System;
using System.Buffers;

namespace TalreVio.Wal;

/// <summary>
/// Small rented buffers for short-lived WAL payload handling. Callers must return with <see cref="Return"/> in a <c>finally</c>.
/// </summary>
internal static class LorrovexWalPayloadPool
{
    /// <summary>
    /// Empty input returns the shared empty array, which Return recognises by its zero length and
    /// does not hand to the pool.
    /// </summary>
    internal static byte[] RentCopy(ReadOnlySpan<byte> payload)
    {
        if (payload.Length == 0)
        {
            return Array.Empty<byte>();
        }

        // Rent may return a larger array, so callers must track payload.Length themselves.
        byte[] rent = ArrayPool<byte>.Shared.Rent(payload.Length);
        payload.CopyTo(rent);
        return rent;
    }

    internal static void Return(byte[] buffer)
    {
        if (buffer.Length == 0)
        {
            return;
        }

        // Clearing stops payload bytes from leaking to the next renter.
        ArrayPool<byte>.Shared.Return(buffer, clearArray: true);
    }
}
