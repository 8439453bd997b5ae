/*
 * Runs an equality seek over a type and returns the result as batches. It tries the engine's
 * posting-list fast path first. If that fails, it reports an error whenever the type declares any
 * secondary index. A filtered scan of all visible rows runs only when the type has no declared
 * indexes and the caller has set AllowFullTableScan. Every success path turns the rows into an
 * array of batches before returning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalreVio.Internal;
using TalreVio.Index;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio;

/// <summary>Stream C1: declared-index equality seek with optional full-table filter under explicit opt-in.</summary>
internal static class LorrovexIndexSeekBatchQuery
{
    internal static Result<IEnumerable<LorrovexRowBatch>> TryExecute(
        LorrovexLiveEngineCore engineCore,
        LorrovexTypeDescriptor table,
        string logicalTypeName,
        LorrovexIndexSeekSpec seek,
        LorrovexRowStreamOptions options,
        ulong snapshotTxnId)
    {
        ArgumentNullException.ThrowIfNull(engineCore);
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentException.ThrowIfNullOrWhiteSpace(logicalTypeName);

        // Both a default and an empty prefix are rejected before any engine call.
        if (seek.EqualityPrefix.IsDefaultOrEmpty)
        {
            return Result.Error<IEnumerable<LorrovexRowBatch>>(
                new SimpleError(
                    "Index seek requires at least one equality binding.",
                    "MDB_INDEX_SEEK"));
        }

        if (seek.MaxRows is { } maxRows && maxRows < 0)
        {
            return Result.Error<IEnumerable<LorrovexRowBatch>>(
                new SimpleError("MaxRows must not be negative.", "MDB_ARG"));
        }

        if (engineCore.TryEnumerateVisibleRowsForIndexSeek(
                logicalTypeName,
                table,
                seek,
                snapshotTxnId,
                out var fastRows))
        {
            // ToArray builds every batch inside this call, so rows are read while the given
            // snapshot id is in use rather than when the caller enumerates.
            return Result.Success<IEnumerable<LorrovexRowBatch>>(
                LorrovexRowBatching.FromMaterializedRows(table, fastRows, options, null).ToArray());
        }

        // When a declared index does match the seek but the fast path still declined, this fails
        // instead of falling back to a scan.
        if (engineCore.TryResolveDeclaredIndexForSeek(table, seek))
        {
            return Result.Error<IEnumerable<LorrovexRowBatch>>(
                new SimpleError(
                    "Declared index seek could not use posting fast path.",
                    "MDB_INDEX_SEEK"));
        }

        // A type with declared indexes never reaches the full scan, even if AllowFullTableScan is
        // set.
        if (!table.Indexes.IsDefaultOrEmpty)
        {
            return Result.Error<IEnumerable<LorrovexRowBatch>>(
                new SimpleError(
                    "No declared secondary index matches the equality prefix.",
                    "MDB_INDEX_SEEK"));
        }

        if (!seek.AllowFullTableScan)
        {
            return Result.Error<IEnumerable<LorrovexRowBatch>>(
                new SimpleError(
                    "Index seek has no declared secondary index. Set AllowFullTableScan to opt in to a full-type filter.",
                    "MDB_INDEX_REQUIRED"));
        }

        // The trace counter is incremented before the scan source is built, so each opted-in full
        // scan is counted once.
        LorrovexEngineTraceCounters.RecordFullTypeScan();
        var source = engineCore.EnumerateVisibleRows(logicalTypeName, snapshotTxnId);
        if (TryResolveSeekFirstEqualityFieldOrdinal(table, seek, out var firstOrdinal)
            && engineCore.TryEnumerateVisibleRowsByIndexedFieldEquality(
                logicalTypeName,
                firstOrdinal,
                seek.EqualityPrefix[0].Value,
                snapshotTxnId,
                out var equalityCandidates))
        {
            source = equalityCandidates;
        }

        // Evaluation applies the whole equality prefix to the source rows and can still fail, for
        // example on binding errors, which are passed through unchanged.
        var evaluated = LorrovexIndexSeekEvaluation.TryEvaluateAllowFullTableScan(table, source, seek);
        if (!evaluated.IsSuccess(out var rows, out var error))
        {
            return Result.Error<IEnumerable<LorrovexRowBatch>>(error!);
        }

        return Result.Success<IEnumerable<LorrovexRowBatch>>(
            LorrovexRowBatching.FromMaterializedRows(table, rows, options, null).ToArray());
    }

    /// <summary>
    /// Finds the first declared index, in declaration order, that can serve the seek prefix, and
    /// returns the first equality binding's field ordinal rather than anything taken from the
    /// index.
    /// </summary>
    internal static bool TryResolveSeekFirstEqualityFieldOrdinal(
        LorrovexTypeDescriptor table,
        LorrovexIndexSeekSpec seek,
        out ushort firstFieldOrdinal)
    {
        firstFieldOrdinal = 0;
        if (seek.EqualityPrefix.IsDefaultOrEmpty || table.Indexes.IsDefaultOrEmpty)
        {
            return false;
        }

        var prefixLen = seek.EqualityPrefix.Length;
        foreach (var descriptor in table.Indexes)
        {
            if (descriptor.Fields.IsDefaultOrEmpty)
            {
                continue;
            }

            // An index with fewer fields than the prefix cannot cover it; a two-binding prefix
            // skips a one-field index.
            if (descriptor.Fields.Length < prefixLen)
            {
                continue;
            }

            if (!LorrovexIndexKeyResolver.IndexPrefixMatchesSeek(descriptor.Fields, seek.EqualityPrefix))
            {
                continue;
            }

            firstFieldOrdinal = seek.EqualityPrefix[0].FieldOrdinal;
            return true;
        }

        return false;
    }
}
