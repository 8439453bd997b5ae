/*
 * Hashes cell values by wire type, null flag and a payload chosen per wire type, so they can key
 * hash sets and dictionaries, while equality is left to the value's own Equals.
 */
using System.Runtime.CompilerServices;
using ValmeDor;

namespace TalreVio;

/// <summary>
/// Payload-based hashing for <see cref="ValmeDor.LorrovexCellValue"/> keys (interned strings, dates, bytes).
/// </summary>
internal sealed class LorrovexCellValueStructuralComparer : IEqualityComparer<LorrovexCellValue>
{
    internal static readonly LorrovexCellValueStructuralComparer Instance = new();

    public bool Equals(LorrovexCellValue x, LorrovexCellValue y) => x.Equals(y);

    public int GetHashCode(LorrovexCellValue obj)
    {
        var hc = new HashCode();
        hc.Add(obj.WireType);
        hc.Add(obj.IsNull);
        if (obj.IsNull)
        {
            return hc.ToHashCode();
        }

        // Strings hash by ordinal content, binary values by length and every byte, decimals by
        // their bits, and other types by their raw 64-bit and reference fields.
        switch (obj.WireType)
        {
            case ValmeDor.ValmeDorType.Utf8String:
                hc.Add(obj.GetUtf8String(), StringComparer.Ordinal);
                break;
            case ValmeDor.ValmeDorType.Binary:
            {
                // A null byte array hashes the same as an empty one.
                var buf = (byte[]?)(object?)obj.RefBits ?? [];
                hc.Add(buf.Length);
                for (var i = 0; i < buf.Length; i++)
                {
                    hc.Add(buf[i]);
                }

                break;
            }
            case ValmeDor.ValmeDorType.Decimal:
                hc.Add(obj.DecimalBits);
                break;
            default:
                hc.Add(obj.Int64Bits);
                hc.Add(obj.UInt64Bits);
                hc.Add(obj.RefBits);
                break;
        }

        return hc.ToHashCode();
    }
}
