/*
 * Converts workflow definitions and history events to and from JSON through one shared set of
 * serializer options. Each Try method rejects blank input, deserializes, and turns a null result
 * or a JsonException into an error Result with a fixed code. Each throwing variant wraps its Try
 * method and rethrows the error message as a JsonException. Reads and writes share the same
 * options, so property names and enum text match in both directions.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BriveRel;

public static class WorkflowJsonSerializer
{
    /// <summary>
    /// Built once and reused by every call, which lets System.Text.Json cache its type metadata.
    /// </summary>
    private static readonly JsonSerializerOptions Options = CreateOptions();

    public static string SerializeDefinition(WorkflowDefinition definition)
        => JsonSerializer.Serialize(definition, Options);

    public static WorkflowDefinition DeserializeDefinition(string json)
    {
        var result = TryDeserializeDefinition(json);
        if (result.IsError(out var error))
        {
            throw new JsonException(error.Message);
        }

        return result.GetValue();
    }

    public static Result<WorkflowDefinition> TryDeserializeDefinition(string json)
    {
        // Null, empty or whitespace input throws instead of producing an error result.
        ArgumentException.ThrowIfNullOrWhiteSpace(json);

        try
        {
            var definition = JsonSerializer.Deserialize<WorkflowDefinition>(json, Options);
            // The JSON literal null deserializes to a null reference without throwing, so it is
            // reported as an error here.
            if (definition is null)
            {
                return Result.Error<WorkflowDefinition>(new SimpleError(
                    "Workflow definition deserialization returned null.",
                    "MWF_INVALID_DEFINITION"));
            }

            return Result.Success(definition);
        }
        catch (JsonException ex)
        {
            // Only JsonException is mapped to an error; other exception types reach the caller.
            return Result.Error<WorkflowDefinition>(new SimpleError(
                "Workflow definition JSON is corrupt: " + ex.Message,
                "MWF_INVALID_DEFINITION"));
        }
    }

    public static HistoryEvent DeserializeEvent(string json)
    {
        var result = TryDeserializeEvent(json);
        if (result.IsError(out var error))
        {
            throw new JsonException(error.Message);
        }

        return result.GetValue();
    }

    public static Result<HistoryEvent> TryDeserializeEvent(string json)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(json);

        try
        {
            var historyEvent = JsonSerializer.Deserialize<HistoryEvent>(json, Options);
            if (historyEvent is null)
            {
                return Result.Error<HistoryEvent>(new SimpleError(
                    "History event deserialization returned null.",
                    "MWF_UNKNOWN_EVENT"));
            }

            return Result.Success(historyEvent);
        }
        catch (JsonException ex)
        {
            return Result.Error<HistoryEvent>(new SimpleError(
                "History event JSON is corrupt: " + ex.Message,
                "MWF_UNKNOWN_EVENT"));
        }
    }

    public static string SerializeEvent(HistoryEvent historyEvent)
        => JsonSerializer.Serialize(historyEvent, Options);

    /// <summary>
    /// Names are camel-cased, nulls are omitted on write, output is compact, and enums are written
    /// as names instead of numbers.
    /// </summary>
    private static JsonSerializerOptions CreateOptions() => new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
        Converters =
        {
            new JsonStringEnumConverter()
        }
    };
}
