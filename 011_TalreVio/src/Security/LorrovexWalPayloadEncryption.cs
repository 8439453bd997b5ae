using System.Buffers.Binary;
using Robotico.Result;

namespace TalreVio.Security;

/// <summary>
/// Encrypts the payload bytes of a checksummed WAL mutation frame with AES-256-GCM, binding the
/// frame sequence and message kind as associated data (so a relocated or re-tagged ciphertext fails
/// authentication).
/// </summary>
public static class LorrovexWalPayloadEncryption
{
    /// <summary>
    /// Writes the WAL frame fields that are authenticated as AAD: LE64 sequence + LE16 kind (10 bytes).
    /// </summary>
    public static void WriteFrameAad(Span<byte> aad8Plus2, ulong sequence, ushort kind)
    {
        // Only the first 10 bytes are written; any extra space in the buffer is left as it is.
        if (aad8Plus2.Length < 10)
        {
            throw new ArgumentException("AAD buffer must be at least 10 bytes.", nameof(aad8Plus2));
        }

        BinaryPrimitives.WriteUInt64LittleEndian(aad8Plus2, sequence);
        BinaryPrimitives.WriteUInt16LittleEndian(aad8Plus2[8..], kind);
    }

    public static Result<byte[]> TrySealPayload(
        ReadOnlySpan<byte> key,
        ulong sequence,
        ushort kind,
        ReadOnlySpan<byte> plaintext)
    {
        Span<byte> aad = stackalloc byte[10];
        WriteFrameAad(aad, sequence, kind);
        // A payload sealed for one sequence or kind will fail authentication if opened with
        // another.
        return LorrovexAesGcmSeal.TrySeal(key, plaintext, aad);
    }

    public static Result<byte[]> TryOpenPayload(
        ReadOnlySpan<byte> key,
        ulong sequence,
        ushort kind,
        ReadOnlySpan<byte> sealedPayload)
    {
        Span<byte> aad = stackalloc byte[10];
        WriteFrameAad(aad, sequence, kind);
        return LorrovexAesGcmSeal.TryOpen(key, sealedPayload, aad);
    }

    /// <summary>True when <paramref name="sealedLength"/> can plausibly hold a legacy or sealed payload.</summary>
    public static bool LooksLikeSealedPayloadLength(int sealedLength)
    {
        // Zero is accepted so empty payloads pass; any other length below the seal overhead cannot
        // be a sealed payload.
        return sealedLength == 0 || sealedLength >= LorrovexAesGcmSeal.SealOverheadByteLength;
    }
}
