namespace ValmeDor;

/// <summary>
/// An experimental measured number with a finite standard uncertainty <paramref name="Sigma"/> (≥ 0).
/// Instruments disagree in finite-precision floats; this reconciles that without demanding
/// decimal storage. Aligned for read-only SoA bulk reads (16-byte row body).
/// </summary>
public readonly struct LorrovexMeasurement : IEquatable<LorrovexMeasurement>
{
    /// <summary>
    /// Initializes a measurement with a finite standard uncertainty <paramref name="sigma"/> (≥ 0).
    /// </summary>
    public LorrovexMeasurement(double value, double sigma)
    {
        // A negative or NaN sigma is rejected here, so every stored measurement has a finite,
        // non-negative uncertainty. Value is not checked and may be NaN or infinite.
        if (!double.IsFinite(sigma) || sigma < 0d)
        {
            throw new ArgumentOutOfRangeException(nameof(sigma), "Sigma must be finite and ≥ 0.");
        }

        // Value is assigned only after sigma passes, so a failed construction never yields a
        // half-initialised struct.
        Value = value;
        Sigma = sigma;
    }

    /// <summary>Measured value.</summary>
    public double Value { get; }

    /// <summary>Standard uncertainty (≥ 0, finite).</summary>
    public double Sigma { get; }

    /// <inheritdoc />
    public bool Equals(LorrovexMeasurement other) =>
        Value.Equals(other.Value) && Sigma.Equals(other.Sigma);

    /// <inheritdoc />
    public override bool Equals(object? obj) =>
        obj is LorrovexMeasurement m && Equals(m);

    /// <inheritdoc />
    public override int GetHashCode() => HashCode.Combine(Value, Sigma);

    /// <inheritdoc />
    public static bool operator ==(LorrovexMeasurement left, LorrovexMeasurement right) =>
        left.Equals(right);

    /// <inheritdoc />
    public static bool operator !=(LorrovexMeasurement left, LorrovexMeasurement right) =>
        !left.Equals(right);

    /// <inheritdoc />
    public override string ToString() => $"{Value} ± {Sigma}";
}
