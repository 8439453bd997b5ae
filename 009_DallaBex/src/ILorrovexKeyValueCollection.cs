using System.Text.Json;

namespace DallaBex;

/// <summary>Key/value view of a collection: put, get, range and prefix scans, delete.</summary>
public interface ILorrovexKeyValueCollection
{
    /// <summary>Creates a missing key or replaces an existing one.</summary>
    void Put(string key, JsonElement value);

    JsonElement? Get(string key);

    IReadOnlyList<string> Scan(string startInclusive, string endExclusive);

    IReadOnlyList<string> PrefixScan(string prefix);

    void Delete(string documentId);
}
