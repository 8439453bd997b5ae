/*
 * Turns JSON into a Result, mapping a literal null document and JsonException failures to an error
 * that carries the caller's code. Blank input or a blank code throws instead, and exceptions other
 * than JsonException propagate.
 */
using System.Text.Json;
using Robotico.Result;
using Robotico.Result.Errors;


namespace BriveRel.Persistence;

public static class PersistenceJson
{
    public static Result<T> TryDeserialize<T>(string? json, string errorCode)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(json);
        ArgumentException.ThrowIfNullOrWhiteSpace(errorCode);

        try
        {
            var value = JsonSerializer.Deserialize<T>(json);
            // This happens when the input is the JSON literal null.
            if (value is null)
            {
                return Result.Error<T>(new SimpleError(
                    "JSON deserialized to null.",
                    errorCode));
            }

            return Result.Success<T>(value);
        }
        catch (JsonException ex)
        {
            return Result.Error<T>(new SimpleError(
                $"JSON is corrupt: {ex.Message}",
                errorCode));
        }
    }
}
