/*
 * Bit flags for field attributes, combined with bitwise OR; None is empty.
 */
using System;

namespace TalreVio;

[System.Flags]
public enum LorrovexFieldFlags : uint
{
    None = 0,
    PrimaryKey = 1 << 0,
    Nullable = 1 << 1,
    Indexed = 1 << 2,
    AutoIncrement = 1 << 3,
}
