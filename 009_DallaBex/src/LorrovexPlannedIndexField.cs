namespace DallaBex;

/// <summary>
/// 计划要登记的字段路径（相对集合根）。
/// </summary>
public sealed record LorrovexPlannedIndexField(string CollectionName, string JsonFieldName);
