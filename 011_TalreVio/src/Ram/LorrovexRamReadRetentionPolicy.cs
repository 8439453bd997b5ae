namespace TalreVio.Ram;

/// <summary>
/// How raw row bytes behave when they leave memory under <see cref="LorrovexRamPressurePolicyKind.LocalSpillover"/>.
/// Strict LIFO archive plus mmap for durability; the production on-demand path for
/// consumers is read+evict against that archive rather than disk-only reads alone.
/// </summary>
public enum LorrovexRamReadRetentionPolicy
{
    /// <summary>Committed rows stay in the LIFO archive until the next successful disk checkpoint.</summary>
    RetainUntilDurable = 0,

    /// <summary>Eligible committed types may evict to disk before flush; missing rows hydrate by reading the canonical tier.</summary>
    TieredDiskFallback = 1,
}
