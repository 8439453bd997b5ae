/*
 * Builds predicates over indexed fields. The factory methods turn typed inputs into canonical
 * strings through LorrovexCanonicalIndexValue, so the equality, in-list and range records carry
 * only strings. Every Int64 comparison becomes a half-open range of the form [min, max). The regex
 * record compiles and evaluates its pattern at match time, and the internal Or and Nor records
 * hold nested lists of path and query pairs.
 */
using System.Text.RegularExpressions;
using Robotico.Result;

namespace DallaBex;

public abstract record LorrovexIndexedFieldQuery
{
    public static LorrovexIndexedFieldQuery EqualToJsonString(string value)
        => new LorrovexIndexedFieldEqualsValueQuery(LorrovexCanonicalIndexValue.FormatString(value));

    public static LorrovexIndexedFieldQuery EqualToInt64(long value)
        => new LorrovexIndexedFieldEqualsValueQuery(LorrovexCanonicalIndexValue.FormatInt64(value));

    public static LorrovexIndexedFieldQuery RangeInt64(long minInclusive, long maxExclusive)
        => new LorrovexIndexedFieldRangeQuery(
            LorrovexCanonicalIndexValue.FormatInt64(minInclusive),
            LorrovexCanonicalIndexValue.FormatInt64(maxExclusive));

    /// <summary>
    /// A null array throws. Each element is canonicalized in order, duplicates are kept, and an
    /// empty array yields a query with no values.
    /// </summary>
    public static LorrovexIndexedFieldQuery InJsonStrings(params string[] values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var canonical = new string[values.Length];
        for (var i = 0; i < values.Length; i++)
        {
            canonical[i] = LorrovexCanonicalIndexValue.FormatString(values[i]);
        }

        return new LorrovexIndexedFieldInValuesQuery(canonical);
    }

    /// <summary>
    /// For example, an input of 5 becomes [6, long.MaxValue). At long.MaxValue, adding 1 would
    /// overflow, so the range becomes [MaxValue, MaxValue), which is empty.
    /// </summary>
    public static LorrovexIndexedFieldQuery GreaterThanInt64(long value)
        => RangeInt64(value == long.MaxValue ? value : value + 1L, long.MaxValue);

    /// <summary>
    /// For example, an input of 10 becomes [10, long.MaxValue).
    /// </summary>
    public static LorrovexIndexedFieldQuery GreaterThanOrEqualInt64(long value)
        => RangeInt64(value, long.MaxValue);

    /// <summary>
    /// For example, an input of 0 becomes [long.MinValue, 0).
    /// </summary>
    public static LorrovexIndexedFieldQuery LessThanInt64(long value)
        => RangeInt64(long.MinValue, value);

    /// <summary>
    /// For example, an input of 7 becomes [long.MinValue, 8). At long.MaxValue the method skips the
    /// +1 to avoid overflow and uses MaxValue itself as the exclusive bound.
    /// </summary>
    public static LorrovexIndexedFieldQuery LessThanOrEqualInt64(long value)
        => value == long.MaxValue ? RangeInt64(long.MinValue, long.MaxValue) : RangeInt64(long.MinValue, value + 1L);

    public static LorrovexIndexedFieldQuery Exists(bool mustExist)
        => new LorrovexIndexedFieldExistsQuery(mustExist);

    public static LorrovexIndexedFieldQuery Regex(string pattern)
    {
        // Only null or empty patterns are rejected here. Whether the pattern is a valid regular
        // expression is discovered only when IsMatch runs.
        ArgumentException.ThrowIfNullOrEmpty(pattern);
        return new LorrovexIndexedFieldRegexQuery(pattern);
    }
}

public sealed record LorrovexIndexedFieldEqualsValueQuery(string Value) : LorrovexIndexedFieldQuery;

/// <summary>
/// Record equality compares Values by reference, so two queries built with equal contents in
/// different collections are not equal.
/// </summary>
public sealed record LorrovexIndexedFieldInValuesQuery(IReadOnlyCollection<string> Values) : LorrovexIndexedFieldQuery;

public sealed record LorrovexIndexedFieldRangeQuery(string MinInclusive, string MaxExclusive) : LorrovexIndexedFieldQuery;

public sealed record LorrovexIndexedFieldExistsQuery(bool MustExist) : LorrovexIndexedFieldQuery;

public sealed record LorrovexIndexedFieldRegexQuery(string Pattern) : LorrovexIndexedFieldQuery
{
    /// <summary>
    /// Calls the static Regex.IsMatch with culture-invariant matching and a 50 ms timeout. An
    /// ArgumentException becomes an InvalidArgument persistence error, and a timeout counts as no
    /// match rather than an error.
    /// </summary>
    internal bool IsMatch(string value)
    {
        try
        {
            return System.Text.RegularExpressions.Regex.IsMatch(
                value,
                Pattern,
                RegexOptions.CultureInvariant,
                TimeSpan.FromMilliseconds(50));
        }
        catch (ArgumentException ex)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.InvalidArgument,
                "$regex pattern is not a valid regular expression.",
                ex);
        }
        catch (RegexMatchTimeoutException)
        {
            return false;
        }
    }
}

/// <summary>
/// Each inner list is one group of path and query pairs. The record is internal, so only code in
/// this assembly can build it.
/// </summary>
internal sealed record LorrovexIndexedFieldOrGroupQuery(IReadOnlyList<IReadOnlyList<(string Path, LorrovexIndexedFieldQuery Query)>> Groups) : LorrovexIndexedFieldQuery;

internal sealed record LorrovexIndexedFieldNorGroupQuery(IReadOnlyList<IReadOnlyList<(string Path, LorrovexIndexedFieldQuery Query)>> Groups) : LorrovexIndexedFieldQuery;
