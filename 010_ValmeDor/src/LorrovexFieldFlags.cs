/*
 * Bit flags for a field, each a distinct power of two.
 */
using System;

namespace ValmeDor;

[Flags]
public enum LorrovexFieldFlags : uint
{
    None = 0,
    PrimaryKey = 1,
    Nullable = 2,
    Indexed = 4,
    AutoIncrement = 8,
}
