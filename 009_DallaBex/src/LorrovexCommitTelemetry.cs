/*
 * Commit metrics: sequence, operation count, duration, journal-line and snapshot sizes, touched
 * documents.
 */
using System;

namespace DallaBex;

public readonly record struct LorrovexCommitTelemetry(
    ulong NewSequence,
    int OperationCount,
    TimeSpan Duration,
    int JournalLineLengthBytes,
    int SnapshotLengthBytes,
    int TouchDocumentCount = 0);
