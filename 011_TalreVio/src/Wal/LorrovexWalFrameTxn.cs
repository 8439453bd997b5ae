using System.Buffers.Binary;

namespace TalreVio.Wal;

/// <summary>Reads the leading transaction id of a frame payload: <see cref="LorrovexWalPayloadKind.None"/>, a short payload or a zero id yield <c>false</c>.</summary>
internal static class LorrovexWalFrameTxn
{
    /// <summary>
    /// Both begin-transaction and commit or abort payloads put the id in the first 8 bytes, so one
    /// reader serves every kind that carries it.
    /// </summary>
    internal static bool TryReadTxnId(in LorrovexWalDecodedFrame frame, out ulong txnId)
    {
        if (frame.Kind == LorrovexWalPayloadKind.None || frame.Payload.Length < sizeof(ulong)) {
            txnId = 0UL;
            return false;
        }

        txnId = BinaryPrimitives.ReadUInt64LittleEndian(frame.Payload.Span);
        // An id of 0 is treated as no transaction, even though the id itself is still written to
        // txnId.
        return txnId != 0;
    }
}
