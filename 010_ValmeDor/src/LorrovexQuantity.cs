namespace ValmeDor;

/// <summary>
/// A number paired with an explicit unit (e.g. seconds after ZT, metres, °C), for recording
/// physical values in logs that other tools can trust. <see cref="Unit"/> is non-empty UTF-8
/// text trimmed on construction.
/// </summary>
public sealed class LorrovexQuantity : IEquatable<LorrovexQuantity>
{
    /// <summary>
    /// Initializes a quantity. <paramref name="unit"/> must contain at least one non-whitespace
    /// UTF-8 byte after trimming.
    /// </summary>
    public LorrovexQuantity(double value, string unit)
    {
        // This throws on a null, empty or whitespace-only unit. The Length check below is a second
        // guard for the same rule.
        ArgumentException.ThrowIfNullOrWhiteSpace(unit);
        // The unit is stored trimmed, so "m" and " m " construct equal quantities.
        Unit = unit.Trim();
        if (Unit.Length == 0)
        {
            throw new ArgumentException("Unit must be non-empty after trim.", nameof(unit));
        }

        // Value is not range-checked; NaN and infinities are accepted.
        Value = value;
    }

    /// <summary>Numeric magnitude.</summary>
    public double Value { get; }

    /// <summary>Non-empty unit string (UTF-8).</summary>
    public string Unit { get; }

    /// <inheritdoc />
    public bool Equals(LorrovexQuantity? other) =>
        other is not null &&
        Value.Equals(other.Value) &&
        string.Equals(Unit, other.Unit, StringComparison.Ordinal);

    /// <inheritdoc />
    public override bool Equals(object? obj) =>
        obj is LorrovexQuantity q && Equals(q);

    /// <inheritdoc />
    public override int GetHashCode() => HashCode.Combine(Value, Unit);

    /// <inheritdoc />
    public override string ToString() => $"{Value} {Unit}";
}
