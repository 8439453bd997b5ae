/*
 * Builds a catalog snapshot of a live store: inside one Read callback it walks the merged
 * collection names and counts each collection's documents. It attaches the secondary index
 * definitions whose collection name matches, and pairs the list with the state's schema version.
 * Each index definition maps to a catalog entry of kind compound, int64 or secondary, with a name
 * derived from the collection and field names.
 */
namespace DallaBex;

/// <summary>Catalog capture from a published live snapshot.</summary>
internal static class LorrovexCatalogSnapshotBuilder
{
    internal static LorrovexDatabaseCatalogSnapshot Capture(LorrovexLiveStore live)
    {
        ArgumentNullException.ThrowIfNull(live);

        // Every read of state happens inside this one Read callback, and the callback's return
        // value becomes the snapshot.
        return live.Read(state =>
        {
            var collections = new List<LorrovexCollectionCatalogEntry>();
            foreach (var name in state.EnumerateCollectionNamesMerged())
            {
                var docCount = state.CountDocumentsMerged(name, null, null);
                var indexes = new List<LorrovexIndexCatalogEntry>();
                // Each collection rescans the full definition list with an ordinal comparison, so
                // collection names that differ only in case do not match.
                foreach (var def in state.SecondaryIndexDefinitions)
                {
                    if (!string.Equals(def.CollectionName, name, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    indexes.Add(MapIndexCatalogEntry(def));
                }

                collections.Add(new LorrovexCollectionCatalogEntry(
                    name,
                    docCount,
                    indexes));
            }

            return new LorrovexDatabaseCatalogSnapshot(state.SchemaVersion, collections);
        });
    }

    private static LorrovexIndexCatalogEntry MapIndexCatalogEntry(
        LorrovexSecondaryIndexDefinitionWire definition)
    {
        // A null field name becomes empty so that the name still forms: collection users with no
        // field name gives idx_users_.
        var fieldName = definition.FieldName ?? string.Empty;
        // Compound is tested before typed Int64, so a definition that passes both checks maps as
        // compound; every entry reports IsUnique false.
        if (LorrovexSecondaryIndexDefinitionWire.IsCompound(definition))
        {
            var sortName = definition.SortFieldName ?? string.Empty;
            return new LorrovexIndexCatalogEntry(
                $"idx_{definition.CollectionName}_{fieldName}_{sortName}",
                "compound",
                IsUnique: false,
                fieldName,
                sortName,
                definition.SortDescending);
        }

        if (LorrovexSecondaryIndexDefinitionWire.IsTypedInt64(definition))
        {
            return new LorrovexIndexCatalogEntry(
                $"idx_{definition.CollectionName}_{fieldName}_int64",
                "int64",
                false,
                fieldName,
                null,
                false);
        }

        return new LorrovexIndexCatalogEntry(
            $"idx_{definition.CollectionName}_{fieldName}",
            "secondary",
            false,
            fieldName,
            null,
            false);
    }
}
