namespace ValmeDor;

/// <summary>
/// Describes a single logical field inside a row blob (schema order = blob order).
/// </summary>
public sealed record LorrovexFieldDescriptor(
    string NameUtf8,
    ValmeDorType WireType,
    LorrovexFieldFlags Flags,
    ushort Ordinal);
