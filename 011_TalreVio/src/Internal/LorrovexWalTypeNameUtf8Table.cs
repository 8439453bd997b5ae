/*
 * Maps each schema type's logical name, compared ordinally, to its UTF-8 bytes in an exactly sized
 * array; a repeated name keeps the last type's bytes.
 */
using System.Collections.Immutable;
using System.Text;

namespace TalreVio.Internal;

internal static class LorrovexWalTypeNameUtf8Table
{
    internal static Dictionary<string, byte[]> FromSchema(ImmutableArray<LorrovexTypeDescriptor> types)
    {
        var map = new Dictionary<string, byte[]>(types.Length, StringComparer.Ordinal);
        foreach (var type in types)
        {
            var name = type.LogicalTypeName;
            var encoded = new byte[Encoding.UTF8.GetByteCount(name)];
            _ = Encoding.UTF8.GetBytes(name.AsSpan(), encoded);
            map[name] = encoded;
        }

        return map;
    }
}
