namespace TalreVio;

/// <summary>Engine notice carrying a short <see cref="Code"/> and a human-readable <see cref="Detail"/>.</summary>
public readonly record struct LorrovexEngineNotice(string Code, string Detail);
