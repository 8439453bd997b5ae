using Robotico.Result;
using System;
using System.Globalization;

namespace BriveRel.Interpretation;

/// <summary>Evaluates 5-field Unix cron expressions (<c>* * * * *</c>) into a forward timer delay.</summary>
internal static class CronSchedule
{
    /// <summary>Delay from now until the next cron firing time (one-minute granularity).</summary>
    internal static Result<TimeSpan> DelayUntilNext(string expression, DateTimeOffset from)
    {
        if (!IsWellFormed(expression))
        {
            return Result.Error<TimeSpan>(new Robotico.Result.Errors.SimpleError(
                "Cron expression must be 5 Unix fields (minute hour day-of-month month day-of-week).",
                BriveRelErrors.InvalidDefinition,
                Robotico.Result.Errors.ErrorSeverity.Critical));
        }

        // The parse result is ignored because IsWellFormed has just run the same parse.
        TryParse(expression, out var fields);

        // Start one minute out so an exact match still produces a positive delay.
        var candidate = from.AddMinutes(1);
        // Seconds and fractions are dropped while keeping the start's offset, so fields match that
        // offset's local time; for example, a start of 10:15:30 gives a first candidate of
        // 10:16:00.
        candidate = new DateTimeOffset(
            candidate.Year,
            candidate.Month,
            candidate.Day,
            candidate.Hour,
            candidate.Minute,
            second: 0,
            from.Offset);

        // Stepping stops once the candidate passes 366 days after the start, so an expression such
        // as "0 0 31 2 *" that never fires returns an error instead of looping.
        var limit = from.AddDays(366);

        while (candidate <= limit)
        {
            if (Matches(fields, candidate))
            {
                var delay = candidate - from;
                return Result.Success(delay <= TimeSpan.Zero ? TimeSpan.FromSeconds(1) : delay);
            }

            candidate = candidate.AddMinutes(1);
        }

        return Result.Error<TimeSpan>(new Robotico.Result.Errors.SimpleError(
            "Cron expression does not fire within a year.",
            BriveRelErrors.InvalidDefinition,
            Robotico.Result.Errors.ErrorSeverity.Critical));
    }

    internal static bool IsWellFormed(string expression)
    {
        return TryParse(expression, out _);
    }

    private static bool TryParse(string expression, out CronFields fields)
    {
        fields = default;
        var parts = expression.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length != 5)
        {
            return false;
        }

        fields = new CronFields(parts[0], parts[1], parts[2], parts[3], parts[4]);
        return true;
    }

    private static bool Matches(CronFields fields, DateTimeOffset t)
    {
        // Day-of-month and day-of-week must both match, and day-of-week counts 0 as Sunday.
        return FieldMatches(fields.Minute, t.Minute, min: 0, max: 59)
            && FieldMatches(fields.Hour, t.Hour, min: 0, max: 23)
            && FieldMatches(fields.DayOfMonth, t.Day, min: 1, max: 31)
            && FieldMatches(fields.Month, t.Month, min: 1, max: 12)
            && FieldMatches(fields.DayOfWeek, (int)t.DayOfWeek, min: 0, max: 6);
    }

    private static bool FieldMatches(string field, int value, int min, int max)
    {
        if (field == "*")
        {
            return true;
        }

        if (field.StartsWith("*/", StringComparison.Ordinal))
        {
            var stepText = field[2..];
            if (int.TryParse(stepText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var step) && step > 0)
            {
                return (value - min) % step == 0;
            }
        }

        if (int.TryParse(field, NumberStyles.Integer, CultureInfo.InvariantCulture, out var literal))
        {
            return literal == value && literal >= min && literal <= max;
        }

        return false;
    }

    private readonly record struct CronFields(
        string Minute,
        string Hour,
        string DayOfMonth,
        string Month,
        string DayOfWeek);
}
