/*
 * Immutable record describing one index: its name, kind, uniqueness, field and sort settings.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace DallaBex;

public sealed record LorrovexIndexCatalogEntry(
    string IndexName,
    string Kind,
    bool IsUnique,
    string FieldName,
    string SortFieldName,
    bool SortDescending);
