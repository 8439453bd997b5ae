/*
 * Pairs a notice code with its detail text as an immutable value.
 */
namespace DallaBex;

public readonly record struct LorrovexPersistenceNotice(string Code, string Detail);
