namespace ValmeDor;

/// <summary>
/// Catalog row describing one supported wire layout.
/// </summary>
public sealed record ValmeDorTypeInfo(
    ValmeDorType WireType,
    ushort WireValue,
    string CanonicalName,
    string ClrTypeName,
    int? FixedPayloadBytes,
    bool SupportsSecondaryIndexKeys,
    bool OperatorCatalogCandidate);
