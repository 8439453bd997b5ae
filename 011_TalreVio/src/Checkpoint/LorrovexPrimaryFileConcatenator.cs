/*
 * Builds a primary file image by copying the header, the schema bytes and the slab bytes, in that
 * order, into one new array.
 */
using System.Diagnostics.CodeAnalysis;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Checkpoint;

internal static class LorrovexPrimaryFileConcatenator {
    internal static Result<byte[]> TryConcat(byte[] header512, ReadOnlySpan<byte> schemaBytes, ReadOnlySpan<byte> slabBytes) {
        ArgumentNullException.ThrowIfNull(header512);
        try {
            // The checked context turns an overflowing total of the three lengths into an
            // OverflowException. That exception is mapped to the checkpoint size error, so no
            // allocation is attempted with a wrapped negative size.
            checked {
                byte[] combined = new byte[header512.Length + schemaBytes.Length + slabBytes.Length];
                header512.AsSpan().CopyTo(combined);
                schemaBytes.CopyTo(combined.AsSpan(header512.Length));
                // The slab bytes begin right after the header and the schema.
                slabBytes.CopyTo(combined.AsSpan(header512.Length + schemaBytes.Length));
                return Result.Success(combined);
            }
        } catch (OverflowException) {
            return ConcatBufferOverflowError();
        }
    }

    [ExcludeFromCodeCoverage]
    private static Result<byte[]> ConcatBufferOverflowError() {
        return Result.Error<byte[]>(new SimpleError("Checkpoint primary file buffer size overflow.",
            "MDB_CHECKPOINT_SIZE"));
    }
}
