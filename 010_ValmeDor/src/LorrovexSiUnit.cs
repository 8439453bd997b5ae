namespace ValmeDor;

/// <summary>
/// A typed physical quantity whose dimensions are fixed in exponent order:
/// <c>s^t · m^(l) · kg^(m) · A^(i) · K^(θ) · mol^(n) · cd^(J)</c>.
/// <para>
/// Row blobs are a physical cube; this is the cell payload, not an external record field.
/// Aligned 36-byte row body for read-only SoA bulk reads.
/// </para>
/// </summary>
public readonly struct LorrovexSiUnit : IEquatable<LorrovexSiUnit>
{
    /// <summary>Encoded cell size in bytes.</summary>
    public const int CellByteLength = 36;

    /// <summary>
    /// Constructs a quantity from magnitude and SI exponents <c>(t,l,m,i,θ,n,J)</c>.
    /// </summary>
    public LorrovexSiUnit(double value, float second, float metre, float kilogram,
        float ampere, float kelvin, float mole, float candela)
    {
        // Every component is canonicalised, so equal physical values compare and hash identically.
        Value = CanonicalMagnitude(value);
        Second = CanonicalPower(second, nameof(second));
        Metre = CanonicalPower(metre, nameof(metre));
        Kilogram = CanonicalPower(kilogram, nameof(kilogram));
        Ampere = CanonicalPower(ampere, nameof(ampere));
        Kelvin = CanonicalPower(kelvin, nameof(kelvin));
        Mole = CanonicalPower(mole, nameof(mole));
        Candela = CanonicalPower(candela, nameof(candela));
    }

    /// <summary>Magnitude in SI base-unit terms.</summary>
    public double Value { get; }

    /// <summary>Exponent of second <c>t</c>.</summary>
    public float Second { get; }

    /// <summary>Exponent of metre <c>l</c>.</summary>
    public float Metre { get; }

    /// <summary>Exponent of kilogram <c>m</c>.</summary>
    public float Kilogram { get; }

    /// <summary>Exponent of ampere <c>i</c>.</summary>
    public float Ampere { get; }

    /// <summary>Exponent of kelvin <c>θ</c>.</summary>
    public float Kelvin { get; }

    /// <summary>Exponent of mole <c>n</c>.</summary>
    public float Mole { get; }

    /// <summary>Exponent of candela <c>J</c>.</summary>
    public float Candela { get; }

    /// <inheritdoc />
    public bool Equals(LorrovexSiUnit other) =>
        Value.Equals(other.Value) &&
        Second.Equals(other.Second) &&
        Metre.Equals(other.Metre) &&
        Kilogram.Equals(other.Kilogram) &&
        Ampere.Equals(other.Ampere) &&
        Kelvin.Equals(other.Kelvin) &&
        Mole.Equals(other.Mole) &&
        Candela.Equals(other.Candela);

    /// <inheritdoc />
    public override bool Equals(object? obj) =>
        obj is LorrovexSiUnit u && Equals(u);

    /// <inheritdoc />
    public override int GetHashCode() =>
        HashCode.Combine(Value, Second, Metre, Kilogram, Ampere, Kelvin, Mole, Candela);

    /// <inheritdoc />
    public static bool operator ==(LorrovexSiUnit left, LorrovexSiUnit right) =>
        left.Equals(right);

    /// <inheritdoc />
    public static bool operator !=(LorrovexSiUnit left, LorrovexSiUnit right) =>
        !left.Equals(right);

    /// <inheritdoc />
    public override string ToString()
    {
        // Invariant culture keeps the decimal separator as '.', whatever the thread culture.
        return FormattableString.Invariant(
            $"{Value} [s^{Second} m^{Metre} kg^{Kilogram} A^{Ampere} K^{Kelvin} mol^{Mole} cd^{Candela}]");
    }

    /// <summary>
    /// A non-finite magnitude is rejected, so NaN never reaches Equals.
    /// </summary>
    private static double CanonicalMagnitude(double value)
    {
        if (!double.IsFinite(value))
        {
            throw new ArgumentOutOfRangeException(nameof(value), "Value must be a finite double.");
        }

        // -0.0 == 0.0 is true, so this maps -0 to +0. Without it, double.Equals would treat a
        // quantity of 0 and one of -0 as equal while their stored bit patterns differ.
        return value == 0d ? 0d : value;
    }

    private static float CanonicalPower(float power, string name)
    {
        if (!float.IsFinite(power))
        {
            throw new ArgumentOutOfRangeException(name, "A power must be a finite float.");
        }

        // A -0 exponent becomes +0, so, for example, s^-0 and s^0 store identical bytes.
        return power == 0f ? 0f : power;
    }
}
