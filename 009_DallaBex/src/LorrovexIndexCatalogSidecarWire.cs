/*
 * A plain data shape for an index catalog: the last committed sequence number, the index
 * definitions, and one list per lane kind that maps values or coordinates to document ids, plus
 * hot column values and change feed entries. It has no behaviour of its own. Each collection
 * starts as an empty list, and each string starts as an empty string, so a freshly constructed
 * instance holds no nulls.
 */
using System.Text.Json;
using Robotico.Result;

namespace DallaBex;

internal sealed class LorrovexIndexCatalogSidecarWire
{
    /// <summary>
    /// Unsigned, so a new instance starts at zero.
    /// </summary>
    public ulong LastCommittedSequence { get; set; }
    public List<LorrovexSecondaryIndexDefinitionWire> Definitions { get; set; } = new();
    public List<EqualityLane> EqualityLanes { get; set; } = new();
    public List<TypedInt64Lane> TypedInt64Lanes { get; set; } = new();
    public List<CompoundLane> CompoundLanes { get; set; } = new();
    public List<VectorLane> VectorLanes { get; set; } = new();
    public List<SpatialLane> SpatialLanes { get; set; } = new();
    public List<HotColumn> HotColumns { get; set; } = new();
    public List<ChangeFeedEntry> ChangeFeed { get; set; } = new();

    /// <summary>
    /// Keyed by LaneKey. Each posting pairs one canonical value string with the ids of the
    /// documents that hold it.
    /// </summary>
    internal sealed class EqualityLane
    {
        public string LaneKey { get; set; } = string.Empty;
        public List<EqualityPosting> Postings { get; set; } = new();
    }

    internal sealed class EqualityPosting
    {
        public string CanonicalValue { get; set; } = string.Empty;
        public List<string> DocumentIds { get; set; } = new();
    }

    /// <summary>
    /// Holds the same lane and posting structure as EqualityLane, but keeps the raw long value
    /// instead of a canonical string.
    /// </summary>
    internal sealed class TypedInt64Lane
    {
        public string LaneKey { get; set; } = string.Empty;
        public List<TypedInt64Posting> Postings { get; set; } = new();
    }

    internal sealed class TypedInt64Posting
    {
        public long Value { get; set; }
        public List<string> DocumentIds { get; set; } = new();
    }

    /// <summary>
    /// Entries are grouped into buckets by the EqCanonical string, and each entry pairs a long sort
    /// key with one document id. SortDescending records the sort direction of the lane, and nothing
    /// here orders the entries.
    /// </summary>
    internal sealed class CompoundLane
    {
        public string LaneKey { get; set; } = string.Empty;
        public List<CompoundBucket> Buckets { get; set; } = new();
        public bool SortDescending { get; set; }
    }

    internal sealed class CompoundBucket
    {
        public string EqCanonical { get; set; } = string.Empty;
        public List<CompoundEntry> Entries { get; set; } = new();
    }

    internal sealed class CompoundEntry
    {
        public long SortKey { get; set; }
        public string DocumentId { get; set; } = string.Empty;
    }

    /// <summary>
    /// Dimensions is stored beside the postings. Nothing in this class checks it against the length
    /// of each Values array.
    /// </summary>
    internal sealed class VectorLane
    {
        public int Dimensions { get; set; }
        public string CollectionName { get; set; } = string.Empty;
        public string FieldName { get; set; } = string.Empty;
        public List<VectorPosting> Postings { get; set; } = new();
    }

    internal sealed class VectorPosting
    {
        public string DocumentId { get; set; } = string.Empty;
        public float[] Values { get; set; } = Array.Empty<float>();
        /// <summary>
        /// Holds the ids of other documents kept alongside this vector.
        /// </summary>
        public List<string> NeighborIds { get; set; } = new();
    }

    internal sealed class SpatialLane
    {
        public string CollectionName { get; set; } = string.Empty;
        public List<SpatialBox> Boxes { get; set; } = new();
    }

    /// <summary>
    /// An axis-aligned box given by its minimum and maximum corners. Nothing here enforces that Min
    /// is no greater than Max.
    /// </summary>
    internal sealed class SpatialBox
    {
        public string DocumentId { get; set; } = string.Empty;
        public double MinX { get; set; }
        public double MinY { get; set; }
        public double MaxX { get; set; }
        public double MaxY { get; set; }
    }

    internal sealed class ChangeFeedEntry
    {
        public ulong Sequence { get; set; }
        public string CollectionName { get; set; } = string.Empty;
        public string DocumentId { get; set; } = string.Empty;
        /// <summary>
        /// Kind is a free-form string with no validation here.
        /// </summary>
        public string Kind { get; set; } = string.Empty;
    }

    /// <summary>
    /// Holds one long value for each combination of collection, document and field.
    /// </summary>
    internal sealed class HotColumn
    {
        public string CollectionName { get; set; } = string.Empty;
        public string DocumentId { get; set; } = string.Empty;
        public string FieldName { get; set; } = string.Empty;
        public long Value { get; set; }
    }
}
