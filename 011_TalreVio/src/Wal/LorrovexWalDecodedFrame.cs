using System.Runtime.InteropServices;

namespace TalreVio.Wal;

/// <summary>A single decoded WAL frame.</summary>
#pragma warning disable CA1815
[StructLayout(LayoutKind.Auto)]
public readonly record struct LorrovexWalDecodedFrame(
    ulong Sequence,
    LorrovexWalPayloadKind Kind,
    ReadOnlyMemory<byte> Payload);
#pragma warning restore CA1815
