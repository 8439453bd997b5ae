/*
 * Mutable JSON shape of one journal operation; every member is nullable, so ParseOperations checks
 * presence itself.
 */
using System.Text.Json;

namespace DallaBex;

internal sealed class LorrovexJournalOperationWireDto
{
    public string? Kind { get; set; }

    public string? CollectionName { get; set; }

    public string? DocumentId { get; set; }

    public JsonElement? Payload { get; set; }
}
