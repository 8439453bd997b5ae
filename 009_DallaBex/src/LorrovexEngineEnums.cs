namespace DallaBex;

/// <summary>Phases of a checkpoint (primary rewrite) as reported to instrumentation and progress.</summary>
public enum LorrovexCheckpointPhase
{
    Idle = 0,

    /// <summary>The live state is being written to the new primary image.</summary>
    Serializing = 1,

    /// <summary>The new primary image is replacing the old one.</summary>
    Swapping = 2,

    Completed = 3,
}

/// <summary>
/// Compression of a stored document payload. The value is written as one byte in the primary
/// catalog and the directory, so values must never change; a catalog without the compression
/// extension reads as <see cref="None"/>.
/// </summary>
public enum LorrovexCompressionAlgorithm : byte
{
    None = 0,

    Zstd = 1,
}

/// <summary>How the secondary indexes were materialized when a database opened.</summary>
public enum LorrovexIndexMaterializationKind
{
    /// <summary>No index is registered.</summary>
    NotApplicable = 0,

    /// <summary>Rebuilt by scanning the stored documents.</summary>
    RebuiltFromCorpus = 1,

    /// <summary>Loaded from the index catalog sidecar.</summary>
    HydratedFromSidecar = 2,

    /// <summary>Loaded from the paged document directory.</summary>
    HydratedFromDirectory = 3,
}

/// <summary>How reads see concurrent commits.</summary>
public enum LorrovexIsolationLevel
{
    /// <summary>Every read takes the read lock on its own.</summary>
    PerCallReadLock = 0,

    /// <summary>Reads see one generation, held under the read lock for the epoch.</summary>
    ReadEpochSnapshot = 1,

    /// <summary>Reads see one pinned page generation without holding a lock.</summary>
    MvccPageSnapshot = 2,
}
