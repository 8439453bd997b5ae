/*
 * Carries one projected field value of type long, bool or string, and Kind names the property that
 * holds it. The constructors leave the other properties at 0, false or null, and the string
 * constructor rejects null.
 */
namespace DallaBex;

public readonly struct LorrovexProjectedFieldValue
{
    public LorrovexProjectedFieldValue(long int64)
    {
        Kind = LorrovexProjectedFieldKind.Int64;
        Int64 = int64;
        Boolean = false;
        String = null;
    }

    public LorrovexProjectedFieldValue(bool boolean)
    {
        Kind = LorrovexProjectedFieldKind.Boolean;
        Int64 = 0;
        Boolean = boolean;
        String = null;
    }

    public LorrovexProjectedFieldValue(string text)
    {
        Kind = LorrovexProjectedFieldKind.String;
        Int64 = 0;
        Boolean = false;
        String = text ?? throw new ArgumentNullException(nameof(text));
    }

    public LorrovexProjectedFieldKind Kind { get; }
    public long Int64 { get; }
    public bool Boolean { get; }
    public string? String { get; }
}
