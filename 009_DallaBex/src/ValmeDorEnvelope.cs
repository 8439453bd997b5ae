/*
 * Carries a database snapshot as settable properties for JSON serialization, with documents kept
 * as raw elements.
 */
using System.Text.Json;

namespace DallaBex;

/// <summary>Wire object for JSON envelopes (embedded <see cref="JsonElement"/> documents).</summary>
public sealed class ValmeDorEnvelope
{
    public string? LorrovexMagic { get; set; }

    public int FormatVersion { get; set; }

    public ulong LastCommittedSequence { get; set; }

    public uint SchemaVersion { get; set; }

    public List<LorrovexSecondaryIndexDefinitionWire>? SecondaryIndexDefinitions { get; set; }

    /// <summary>
    /// Keyed by collection name, then document id; null loads as no documents.
    /// </summary>
    public Dictionary<string, Dictionary<string, JsonElement>>? Collections { get; set; }

    public uint? SnapshotIntegrityCrc32 { get; set; }
}
