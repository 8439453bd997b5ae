/*
 * Saves and restores derived index state in a sidecar file stored next to the primary file. The
 * file holds an 18-byte header followed by a JSON payload. The header has a 4-byte magic, a 2-byte
 * format version, an 8-byte committed sequence and a CRC32 of the payload. When a database is
 * opened, FinalizeIndexesAfterOpen chooses one of three routes: load the lanes from this sidecar,
 * reattach them from the document directory, or rebuild them from the documents. It reports which
 * route it took. A sidecar is used only if it decodes, its checksum matches, and both its sequence
 * and its definition list equal the live state's. Write failures that raise IOException are
 * swallowed.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DallaBex.IO;
using ValmeDor.Hashing;

namespace DallaBex;

internal static class LorrovexIndexCatalogSidecar
{
    /// <summary>
    /// Four bytes at offset 0, checked first in TryDecode.
    /// </summary>
    private static readonly byte[] Magic = "MDIX"u8.ToArray();
    /// <summary>
    /// Written at offset 4; any other value makes TryDecode reject the file.
    /// </summary>
    private const ushort FormatVersion = 1;
    private static readonly JsonSerializerOptions WireOptions = LorrovexJsonPersistenceFormatter.EnvelopeWireOptions;

    internal static string GetSidecarPath(string primaryPath)
    {
        // For example, "data.db" gives "data.db.indexes".
        return primaryPath + ".indexes";
    }

    internal static LorrovexIndexMaterializationKind FinalizeIndexesAfterOpen(
        IFileAccessPort files,
        string primaryPath,
        LorrovexInMemoryDatabaseState state,
        bool journalReplayed)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(state);

        // With no index definitions, the equality, typed and compound stores are emptied. A
        // matching sidecar can still restore hot columns and the change feed.
        if (state.SecondaryIndexDefinitions.Count == 0)
        {
            state.SecondaryIndexes.Clear();
            state.TypedInt64Indexes.Clear();
            state.CompoundIndexes.Clear();

            if (!journalReplayed)
            {
                // The result is discarded: an absent or mismatching sidecar just leaves hot
                // columns and the change feed as they were.
                _ = TryHydrateIndexes(files, primaryPath, state);
            }

            // Sorted keys are rebuilt from state only when no directory is attached; every branch
            // below follows the same rule.
            if (state.Directory is null)
            {
                state.SortedKeys.RebuildFromState(state);
            }

            return LorrovexIndexMaterializationKind.NotApplicable;
        }

        // After a journal replay the indexes are rebuilt from the documents instead of being
        // loaded, and then both the index sidecar and the directory sidecar are written again.
        if (journalReplayed)
        {
            state.RebuildAllIndexes();
            if (state.Directory is null)
            {
                state.SortedKeys.RebuildFromState(state);
            }

            TryPersistIndexes(files, primaryPath, state, true);
            LorrovexDirectorySidecarPersistence.TryPersist(files, primaryPath, state, null, false, true);
            return LorrovexIndexMaterializationKind.RebuiltFromCorpus;
        }

        if (TryHydrateIndexes(files, primaryPath, state))
        {
            // A loaded sidecar whose equality index is empty while its collection has documents is
            // treated as incomplete, and everything is rebuilt.
            if (HasVacantEqualityIndexForPopulatedCollection(state))
            {
                state.RebuildAllIndexes();
                if (state.Directory is null)
                {
                    state.SortedKeys.RebuildFromState(state);
                }
                TryPersistIndexes(files, primaryPath, state, true);
                return LorrovexIndexMaterializationKind.RebuiltFromCorpus;
            }

            if (state.Directory is null)
            {
                state.SortedKeys.RebuildFromState(state);
            }
            else
            {
                // With a directory attached, TryHydrateIndexes skipped the wire lanes, so the
                // vector and spatial lanes are reattached from directory runs here.
                HydrateQueryAccelerators(state);
            }

            return LorrovexIndexMaterializationKind.HydratedFromSidecar;
        }

        // Fallback when the sidecar is missing or does not match the state.
        if (TryHydrateFromDirectory(state))
        {
            if (state.Directory is null)
            {
                state.SortedKeys.RebuildFromState(state);
            }
            else
            {
                HydrateQueryAccelerators(state);
            }

            // Only the directory sidecar is rewritten here; the index sidecar is left untouched.
            LorrovexDirectorySidecarPersistence.TryPersist(files, primaryPath, state, null, false, true);
            return LorrovexIndexMaterializationKind.HydratedFromDirectory;
        }

        // Last resort: no usable sidecar and no complete set of directory lanes.
        state.RebuildAllIndexes();
        if (state.Directory is null)
        {
            state.SortedKeys.RebuildFromState(state);
        }

        TryPersistIndexes(files, primaryPath, state, true);
        LorrovexDirectorySidecarPersistence.TryPersist(files, primaryPath, state, null, false, true);
        return LorrovexIndexMaterializationKind.RebuiltFromCorpus;
    }

    internal static bool TryHydrateIndexes(
        IFileAccessPort files,
        string primaryPath,
        LorrovexInMemoryDatabaseState state)
    {
        string path = GetSidecarPath(primaryPath);
        // A missing file is not an error; the caller falls back to another route.
        if (!files.FileExists(path))
        {
            return false;
        }

        try
        {
            // Covers a wrong magic, wrong version, short file, checksum mismatch, or a payload
            // that deserializes to null.
            if (!TryDecode(files.ReadAllBytes(path), out LorrovexIndexCatalogSidecarWire? wire) || wire is null)
            {
                return false;
            }

            // The sidecar must come from exactly the live committed sequence; a sidecar at 41 is
            // rejected when the state is at 42.
            if (wire.LastCommittedSequence != state.LastCommittedSequence)
            {
                return false;
            }

            // A changed definition list makes the stored lanes unusable.
            if (!DefinitionsMatch(wire.Definitions, state.SecondaryIndexDefinitions))
            {
                return false;
            }

            // When a directory is attached, lane postings live in directory runs, so the wire
            // lanes are ignored; hot columns and the change feed are imported either way.
            if (state.Directory is null)
            {
                state.SecondaryIndexes.ImportLanes(wire.EqualityLanes);
                state.TypedInt64Indexes.ImportLanes(wire.TypedInt64Lanes);
                state.CompoundIndexes.ImportLanes(wire.CompoundLanes);
                state.VectorIndexes.Import(wire.VectorLanes);
                state.SpatialIndexes.Import(wire.SpatialLanes);
            }
            state.HotColumns.Import(wire.HotColumns);
            // The change feed is replaced. Rows with empty names, or a kind that does not parse as
            // an operation kind name (case-insensitive), are dropped.
            state.ChangeFeed.Clear();
            foreach (LorrovexIndexCatalogSidecarWire.ChangeFeedEntry row in wire.ChangeFeed)
            {
                if (string.IsNullOrEmpty(row.CollectionName) ||
                    string.IsNullOrEmpty(row.DocumentId) ||
                    !Enum.TryParse(row.Kind, ignoreCase: true, out LorrovexWriteOperationKind kind))
                {
                    continue;
                }

                state.ChangeFeed.Add(new LorrovexChangeRecord(row.Sequence, row.CollectionName, row.DocumentId, kind));
            }

            return true;
        }
        catch (IOException)
        {
            // I/O or JSON failures count as "not hydrated", so the caller can rebuild.
            return false;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reattach lanes whose postings live in directory runs after sidecar import (including copy-forward compaction).
    /// </summary>
    internal static void HydrateQueryAccelerators(LorrovexInMemoryDatabaseState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (state.Directory is null)
        {
            return;
        }

        foreach (LorrovexSecondaryIndexDefinitionWire def in state.SecondaryIndexDefinitions)
        {
            // A vector definition stores its dimension in SortFieldName as an invariant-culture
            // integer, for example "384" gives 384. A definition whose value does not parse is not
            // registered.
            if (LorrovexSecondaryIndexDefinitionWire.IsVector(def) &&
                def.CollectionName is { } collection &&
                def.FieldName is { } field &&
                int.TryParse(def.SortFieldName, NumberStyles.Integer, CultureInfo.InvariantCulture, out int dimension))
            {
                state.VectorIndexes.Register(collection, field, dimension);
            }

            if (LorrovexSecondaryIndexDefinitionWire.IsSpatial(def) && def.CollectionName is { } spatialCollection)
            {
                state.SpatialIndexes.Register(spatialCollection);
            }
        }

        // Hydration runs only after every vector and spatial definition has been registered.
        state.VectorIndexes.HydrateFromDirectory(state.Directory);
        state.SpatialIndexes.HydrateFromDirectory(state.Directory);
    }

    /// <summary>
    /// Reattach lanes from directory tables when no valid catalog sidecar exists (common after compaction).
    /// </summary>
    internal static bool TryHydrateFromDirectory(LorrovexInMemoryDatabaseState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // This route needs an attached directory and at least one definition.
        if (state.Directory is null || state.SecondaryIndexDefinitions.Count == 0)
        {
            return false;
        }

        foreach (LorrovexSecondaryIndexDefinitionWire def in state.SecondaryIndexDefinitions)
        {
            // All or nothing: a single definition without a directory lane fails the whole route.
            if (!DirectoryHasLane(state.Directory, def))
            {
                return false;
            }
        }

        return true;
    }

    private static bool DirectoryHasLane(
        LorrovexDocumentDirectory directory,
        LorrovexSecondaryIndexDefinitionWire def)
    {
        // The kind checks run in order; a compound definition keeps its field tuple in FieldName.
        if (LorrovexSecondaryIndexDefinitionWire.IsEquality(def) && def.CollectionName is { } c && def.FieldName is { } f)
        {
            return directory.HasEqualityLane(c, f);
        }

        if (LorrovexSecondaryIndexDefinitionWire.IsTypedInt64(def) && def.CollectionName is { } tc && def.FieldName is { } tf)
        {
            return directory.HasTypedLane(tc, tf);
        }

        if (LorrovexSecondaryIndexDefinitionWire.IsCompound(def) && def.CollectionName is { } compoundCollection &&
            def.FieldName is { } compoundTuple)
        {
            return directory.HasCompoundLane(compoundCollection, compoundTuple);
        }

        if (LorrovexSecondaryIndexDefinitionWire.IsSpatial(def) && def.CollectionName is { } spatial)
        {
            return directory.HasSpatialLane(spatial);
        }

        if (LorrovexSecondaryIndexDefinitionWire.IsVector(def) && def.CollectionName is { } vec && def.FieldName is { } field)
        {
            return directory.HasVectorLane(vec, field);
        }

        // An unrecognized kind or missing names report no lane, which pushes the caller toward a
        // rebuild.
        return false;
    }

    internal static void TryPersistIndexes(
        IFileAccessPort files,
        string primaryPath,
        LorrovexInMemoryDatabaseState state,
        bool durable = true)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(state);

        try
        {
            byte[] encoded = Encode(Export(state));
            // A non-durable write uses the visible-write path only when the port supports it;
            // otherwise it falls through to the atomic write.
            if (!durable && files is IVisibleFileWrite visible)
            {
                visible.WriteAllBytesVisible(GetSidecarPath(primaryPath), encoded);
                return;
            }

            files.WriteAllBytesAtomic(GetSidecarPath(primaryPath), encoded);
        }
        catch (IOException)
        {
            // Losing a derivable sidecar is safe; the exact primary image remains authoritative.
        }
    }

    internal static async Task TryPersistIndexesAsync(
        IAsyncFileAccessPort files,
        string primaryPath,
        LorrovexInMemoryDatabaseState state,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(state);

        try
        {
            byte[] encoded = Encode(Export(state));
            // Only IOException is swallowed, so a cancellation still reaches the caller.
            await files.WriteAllBytesAtomicAsync(GetSidecarPath(primaryPath), encoded, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (IOException)
        {
            // Losing a derivable sidecar is safe; the exact primary image remains authoritative.
        }
    }

    private static LorrovexIndexCatalogSidecarWire Export(LorrovexInMemoryDatabaseState state)
    {
        // This sequence is what TryHydrateIndexes later compares against the live state.
        LorrovexIndexCatalogSidecarWire wire = new() { LastCommittedSequence = state.LastCommittedSequence };
        foreach (LorrovexSecondaryIndexDefinitionWire definition in state.SecondaryIndexDefinitions)
        {
            wire.Definitions.Add(definition.Clone());
        }

        state.SecondaryIndexes.ExportLanes(wire.EqualityLanes);
        state.TypedInt64Indexes.ExportLanes(wire.TypedInt64Lanes);
        state.CompoundIndexes.ExportLanes(wire.CompoundLanes);
        state.VectorIndexes.Export(wire.VectorLanes);
        state.SpatialIndexes.Export(wire.SpatialLanes);
        state.HotColumns.Export(wire.HotColumns);
        foreach (LorrovexChangeRecord change in state.ChangeFeed)
        {
            // The kind is stored as its enum name and parsed back by name in TryHydrateIndexes.
            wire.ChangeFeed.Add(new LorrovexIndexCatalogSidecarWire.ChangeFeedEntry
            {
                Sequence = change.Sequence,
                CollectionName = change.CollectionName,
                DocumentId = change.DocumentId,
                Kind = change.Kind.ToString(),
            });
        }

        return wire;
    }

    internal static bool HasVacantEqualityIndexForPopulatedCollection(LorrovexInMemoryDatabaseState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        foreach (LorrovexSecondaryIndexDefinitionWire definition in state.SecondaryIndexDefinitions)
        {
            // Only equality definitions that name both a collection and a field are checked.
            if (!LorrovexSecondaryIndexDefinitionWire.IsEquality(definition) ||
                string.IsNullOrEmpty(definition.CollectionName) ||
                string.IsNullOrEmpty(definition.FieldName))
            {
                continue;
            }

            // Returns on the first equality index that covers no documents although its collection
            // is populated.
            if (EqualityCorpusIsVacant(state, definition) &&
                state.SecondaryIndexes.CountIndexedDocuments(definition.CollectionName, definition.FieldName) == 0)
            {
                return true;
            }
        }

        return false;
    }

    private static bool EqualityCorpusIsVacant(
        LorrovexInMemoryDatabaseState state,
        LorrovexSecondaryIndexDefinitionWire definition)
    {
        string collection = definition.CollectionName!;
        string field = definition.FieldName!;
        if (string.IsNullOrEmpty(collection) || string.IsNullOrEmpty(field))
        {
            return false;
        }

        // Live in-memory documents count as populated whether or not a directory exists.
        if (state.Collections.TryGetValue(collection, out Dictionary<string, LorrovexStoredDocument>? liveDocuments) &&
            liveDocuments.Count > 0)
        {
            return true;
        }

        // For a directory-backed collection, the index counts as vacant only if the directory
        // holds ids and has no equality lane for this field; an existing lane means the postings
        // are in the directory.
        return state.Directory is not null &&
            state.Directory.CountIds(collection, null, null) > 0 &&
            !state.Directory.HasEqualityLane(collection, field);
    }

    private static bool DefinitionsMatch(
        IReadOnlyList<LorrovexSecondaryIndexDefinitionWire> left,
        IReadOnlyList<LorrovexSecondaryIndexDefinitionWire> right)
    {
        // The comparison is order-sensitive: the same definitions in a different order do not
        // match. IndexName is not compared.
        if (left.Count != right.Count)
        {
            return false;
        }

        for (int i = 0; i < left.Count; i++)
        {
            LorrovexSecondaryIndexDefinitionWire a = left[i];
            LorrovexSecondaryIndexDefinitionWire b = right[i];
            if (!string.Equals(a.CollectionName, b.CollectionName, StringComparison.Ordinal) ||
                !string.Equals(a.FieldName, b.FieldName, StringComparison.Ordinal) ||
                !string.Equals(a.Kind, b.Kind, StringComparison.Ordinal) ||
                !string.Equals(a.SortFieldName, b.SortFieldName, StringComparison.Ordinal) ||
                a.SortDescending != b.SortDescending)
            {
                return false;
            }
        }

        return true;
    }

    private static byte[] Encode(LorrovexIndexCatalogSidecarWire wire)
    {
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(wire, WireOptions);
        uint crc = LorrovexIeeeCrc32.Compute(payload);
        // The header is 4 + 2 + 8 + 4 = 18 bytes, so a 100-byte payload produces a 118-byte file.
        byte[] file = new byte[Magic.Length + 2 + 8 + 4 + payload.Length];
        Magic.CopyTo(file, 0);
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(4), FormatVersion);
        BinaryPrimitives.WriteUInt64LittleEndian(file.AsSpan(6), wire.LastCommittedSequence);
        // The CRC covers only the payload, not the header fields.
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(14), crc);
        payload.CopyTo(file, 18);
        return file;
    }

    private static bool TryDecode(ReadOnlySpan<byte> bytes, out LorrovexIndexCatalogSidecarWire? wire)
    {
        wire = null;
        // Anything shorter than the 18-byte header is rejected. The header sequence at offset 6 is
        // never read back; the caller compares the payload's sequence instead.
        if (bytes.Length < 4 + 2 + 8 + 4 || !bytes[..4].SequenceEqual(Magic))
        {
            return false;
        }

        if (BinaryPrimitives.ReadUInt16LittleEndian(bytes[4..]) != FormatVersion)
        {
            return false;
        }

        uint expectedCrc = BinaryPrimitives.ReadUInt32LittleEndian(bytes[14..]);
        ReadOnlySpan<byte> payload = bytes[18..];
        if (LorrovexIeeeCrc32.Compute(payload) != expectedCrc)
        {
            return false;
        }

        // Malformed JSON throws JsonException here, which TryHydrateIndexes catches.
        wire = JsonSerializer.Deserialize<LorrovexIndexCatalogSidecarWire>(payload, WireOptions);
        return wire is not null;
    }
}
