/*
 * Picks a plan for a filtered, sorted and paged query. A compound index that matches the filter
 * field, sort field and direction wins first. Next comes a typed Int64 index when the filter and
 * the sort use the same field. Otherwise no ids are produced and the legacy plan id is returned.
 */
namespace DallaBex;

/// <summary>Chooses ordered compound / typed scans before the legacy materialize-sort path.</summary>
internal static class LorrovexIndexQueryPlanner
{
    internal static (LorrovexQueryPlanId PlanId, IReadOnlyList<string> OrderedIds) ExecuteOrderedWindow(
        LorrovexInMemoryDatabaseState state,
        string collectionName,
        string indexFieldName,
        LorrovexIndexedFieldQuery query,
        string orderByFieldName,
        bool descending,
        int skip,
        int limit)
    {
        if (state.CompoundIndexes.TryFindCompoundDefinition(
                state.SecondaryIndexDefinitions,
                collectionName,
                indexFieldName,
                orderByFieldName,
                descending,
                out _))
        {
            var ids = state.CompoundIndexes.OrderedWindow(
                collectionName,
                indexFieldName,
                orderByFieldName,
                descending,
                query,
                skip,
                limit,
                state.Directory);
            return (LorrovexQueryPlanId.CompoundOrderedScan, ids);
        }

        // The typed scan only serves a query that filters and sorts on one field, compared
        // ordinally: filter on age with orderBy age qualifies, while filter on age with orderBy
        // name does not.
        if (string.Equals(indexFieldName, orderByFieldName, StringComparison.Ordinal) &&
            LorrovexSecondaryIndexDefinitionWire.HasTypedInt64(
                state.SecondaryIndexDefinitions,
                collectionName,
                orderByFieldName))
        {
            var ids = state.TypedInt64Indexes.OrderedWindow(
                collectionName,
                orderByFieldName,
                query,
                descending,
                skip,
                limit,
                state.Directory);
            return (LorrovexQueryPlanId.TypedInt64OrderedScan, ids);
        }

        // A real scan can also return no ids, so callers must read PlanId rather than test the
        // list for emptiness to tell this fallback from zero matches.
        return (LorrovexQueryPlanId.LegacyMaterializeSort, Array.Empty<string>());
    }
}
