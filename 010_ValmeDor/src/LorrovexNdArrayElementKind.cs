using System;
using System.Numerics;

namespace ValmeDor;

/// <summary>NDArray element kind on v2 slab body.</summary>
public enum LorrovexNdArrayElementKind : byte
{
    None = 0,
    Double = 1,
    Single = 2,
    Half = 3,
    Complex = 4,
    Int32 = 5,
    Int16 = 6,
    Byte = 7,
}
