namespace TalreVio;

/// <summary>
/// Represents a metrological scalar measurement: a floating-point value paired with a one-sigma standard
/// uncertainty. The <see cref="Sigma"/> component MUST be finite and non-negative.
/// </summary>
public readonly struct LorrovexMeasurement : IEquatable<LorrovexMeasurement>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="LorrovexMeasurement"/> struct.
    /// </summary>
    /// <param name="value">The scalar value.</param>
    /// <param name="sigma">The one-sigma standard uncertainty (finite, ≥ 0).</param>
    public LorrovexMeasurement(double value, double sigma)
    {
        // The negated form also rejects NaN, since every comparison with NaN is false; a plain
        // sigma < 0 check would let NaN through. Value is not checked, so NaN or infinite values
        // are accepted.
        if (!double.IsFinite(sigma) || sigma < 0d)
            throw new ArgumentOutOfRangeException(nameof(sigma), "Sigma must be finite and ≥ 0.");

        // Equality uses double.Equals, so two measurements with NaN values compare equal to each
        // other, and 0.0 equals -0.0. Both fields must match exactly; there is no tolerance.
        Value = value;
        Sigma = sigma;
    }

    /// <summary>
    /// Gets the scalar value of the measurement.
    /// </summary>
    public double Value { get; }

    /// <summary>
    /// Gets the one-sigma standard uncertainty.
    /// </summary>
    public double Sigma { get; }

    /// <inheritdoc/>
    public bool Equals(LorrovexMeasurement other) =>
        Value.Equals(other.Value) && Sigma.Equals(other.Sigma);

    /// <inheritdoc/>
    public override bool Equals(object? obj) =>
        obj is LorrovexMeasurement other && Equals(other);

    /// <inheritdoc/>
    public override int GetHashCode() => HashCode.Combine(Value, Sigma);

    /// <summary>
    /// Determines whether two measurements are equal.
    /// </summary>
    /// <param name="left">The left operand.</param>
    /// <param name="right">The right operand.</param>
    /// <returns><see langword="true"/> if the measurements are equal; otherwise, <see langword="false"/>.</returns>
    public static bool operator ==(LorrovexMeasurement left, LorrovexMeasurement right) => left.Equals(right);

    /// <summary>
    /// Determines whether two measurements are not equal.
    /// </summary>
    /// <param name="left">The left operand.</param>
    /// <param name="right">The right operand.</param>
    /// <returns><see langword="true"/> if the measurements are not equal; otherwise, <see langword="false"/>.</returns>
    public static bool operator !=(LorrovexMeasurement left, LorrovexMeasurement right) => !left.Equals(right);

    /// <inheritdoc/>
    public override string ToString() => $"{Value} ± {Sigma}";
}
