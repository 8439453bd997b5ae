namespace TalreVio;

/// <summary>
/// Represents a scalar quantity with an explicit non-empty unit string. No unit conversion is performed here.
/// </summary>
public sealed class LorrovexQuantity : IEquatable<LorrovexQuantity>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="LorrovexQuantity"/> class.
    /// </summary>
    /// <param name="value">The scalar magnitude.</param>
    /// <param name="unit">The unit string (trimmed; must be non-empty).</param>
    public LorrovexQuantity(double value, string unit)
    {
        // This already rejects null, empty and whitespace-only units, so the length check below
        // can never fire after Trim.
        ArgumentException.ThrowIfNullOrWhiteSpace(unit);
        // Surrounding whitespace is removed, so " m " and "m" give equal quantities. Case is kept,
        // because the comparison is ordinal.
        Unit = unit.Trim();
        if (Unit.Length == 0)
            throw new ArgumentException("Unit must be non-empty after trim.", nameof(unit));
        Value = value;
    }

    /// <summary>
    /// Gets the scalar magnitude of the quantity.
    /// </summary>
    public double Value { get; }

    /// <summary>
    /// Gets the unit string (trimmed, non-empty).
    /// </summary>
    public string Unit { get; }

    /// <inheritdoc/>
    public bool Equals(LorrovexQuantity? other) =>
        other is not null && Value.Equals(other.Value) && string.Equals(Unit, other.Unit, StringComparison.Ordinal);

    /// <inheritdoc/>
    public override bool Equals(object? obj) => obj is LorrovexQuantity other && Equals(other);

    /// <inheritdoc/>
    public override int GetHashCode() => HashCode.Combine(Value, Unit);

    /// <inheritdoc/>
    public override string ToString() => $"{Value} {Unit}";
}
