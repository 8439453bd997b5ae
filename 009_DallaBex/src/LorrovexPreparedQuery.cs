/*
 * Holds a named, index-backed query on one field of a collection. It can only be built inside this
 * assembly, and its AccessPath is always "index".
 */
namespace DallaBex;

public sealed class LorrovexPreparedQuery
{
    internal LorrovexPreparedQuery(
        string name,
        string collectionName,
        string fieldName,
        LorrovexIndexedFieldQuery query,
        string indexKey)
    {
        Name = name;
        CollectionName = collectionName;
        FieldName = fieldName;
        Query = query;
        IndexKey = indexKey;
        AccessPath = "index";
    }

    public string Name { get; }
    public string CollectionName { get; }
    public string FieldName { get; }
    public LorrovexIndexedFieldQuery Query { get; }
    public string AccessPath { get; }
    internal string IndexKey { get; }
}
