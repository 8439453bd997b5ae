namespace DallaBex;

/// <summary>
/// Stable codes for supportability and operator triage.
/// </summary>
public enum LorrovexPersistenceErrorCode
{
    /// <summary>
    /// Codes are explicit and grouped by tens so operators can triage by range; changing a value
    /// breaks any stored or logged reference to it.
    /// </summary>
    Unspecified = 0,

    DatabaseFileNotFound = 1,

    /// <summary>Snapshot JSON failed to parse or did not match the snapshot envelope shape.</summary>
    InvalidSnapshotJson = 2,

    /// <summary>Envelope field checks failed (content hash mismatch, negative counters, invariant breaks).</summary>
    CorruptSnapshotEnvelope = 3,

    UnsupportedSnapshotFormatVersion = 4,

    /// <summary>Journal tail line failed JSON parse.</summary>
    JournalInvalidJson = 10,

    JournalCorrupt = 11,

    UnsupportedJournalFormatVersion = 12,

    JournalSequenceGap = 13,

    JournalIntegrityMismatch = 14,

    SnapshotIntegrityMismatch = 15,

    DocumentNotFound = 20,

    DocumentAlreadyExists = 21,

    InvalidArgument = 30,

    InvalidOperation = 31,

    FilePathResolutionFailed = 40,

    /// <summary>
    /// Raised when the snapshot write fails during a durable commit; paired with stage
    /// WritePrimarySnapshotDuringCommit.
    /// </summary>
    DurableCommitPrimarySnapshotFailed = 41,

    DurableCommitJournalAppendFailed = 42,

    EncryptionRequired = 50,

    EncryptionKeyInvalid = 51,

    EncryptionTamper = 52,

    EncryptionCryptoFailed = 53,

    InternalInvariant = 99,

    /// <summary>Primary file structure: a blob, catalog or footer checksum did not match.</summary>
    ChecksumMismatch = 100,

    CorruptedPrimaryFile = 101,

    MalformedPrimarySnapshot = 102,

    PrimaryDataFileNotFound = 103,

    UnsupportedFormat = 104,

    UnsupportedFormatVersion = 105,

    InvalidFormat = 106,

    /// <summary>Snapshot and paged-primary decoding.</summary>
    CorruptSnapshot = 110,

    IncompleteSnapshot = 111,

    SnapshotCorrupted = 112,

    SnapshotTruncated = 113,

    SnapshotIntegrityFailure = 114,

    SnapshotDeserializationFailed = 115,

    /// <summary>Journal replay and journal line decoding.</summary>
    JournalReplayFailed = 120,

    JournalUnsupportedFormatVersion = 121,

    CorruptJournalChecksum = 122,

    LineIntegrityMismatch = 123,

    PersistenceCorruption = 124,

    PersistenceInvalidJson = 125,

    PersistenceSequenceGap = 126,

    /// <summary>Commit-time primary writes.</summary>
    WritePrimarySnapshotFailed = 130,

    PackedVolumeInPlaceCommitFailed = 131,

    /// <summary>The live file did not have the length the commit seam expected.</summary>
    LiveFileSeamUnexpectedFileLength = 132,

    LorrovexTechnicalFailure = 140,
}

/// <summary>
/// Names the step that failed, so the same error code can be told apart by where it surfaced.
/// </summary>
public enum LorrovexPersistenceStage
{
    Unknown = 0,

    OpenReadPrimaryFile = 1,

    DeserializeSnapshotEnvelope = 2,

    VerifySnapshotIntegrity = 3,

    JournalReplay = 4,

    WritePrimarySnapshotDuringCommit = 5,

    WriteJournalDuringCommit = 6,
}
