// Stand-in for the outside library Robotico.Result, which no registry serves.
// Only the members that this repository calls, written from their callers.
using System.Diagnostics.CodeAnalysis;
using Robotico.Result.Errors;

namespace Robotico.Result;

public sealed class Result
{
    private static readonly Result SuccessInstance = new(null);

    private readonly IError? _error;

    private Result(IError? error) => _error = error;

    public static Result Success() => SuccessInstance;

    public static Result Error(IError error) => new(error ?? throw new ArgumentNullException(nameof(error)));

    public static Result<T> Success<T>(T value) => Result<T>.Success(value);

    public static Result<T> Error<T>(IError error) => Result<T>.Error(error);

    public bool IsSuccess() => _error is null;

    public bool IsError([NotNullWhen(true)] out IError? error)
    {
        error = _error;
        return error is not null;
    }
}

public sealed class Result<T>
{
    private readonly T _value;
    private readonly IError? _error;

    private Result(T value, IError? error)
    {
        _value = value;
        _error = error;
    }

    public static Result<T> Success(T value) => new(value, null);

    public static Result<T> Error(IError error) => new(default!, error ?? throw new ArgumentNullException(nameof(error)));

    /// <summary>The value of a successful result; throws on an error result.</summary>
    public T Value => GetValue();

    public bool IsSuccess() => _error is null;

    public bool IsSuccess(out T value)
    {
        value = _value;
        return _error is null;
    }

    public bool IsSuccess(out T value, out IError? error)
    {
        value = _value;
        error = _error;
        return error is null;
    }

    public bool IsError([NotNullWhen(true)] out IError? error)
    {
        error = _error;
        return error is not null;
    }

    public T GetValue() =>
        _error is null
            ? _value
            : throw new InvalidOperationException($"Result holds an error, not a value: {_error.Code}: {_error.Message}");

    public T UnwrapOrThrow(string code, string message) =>
        _error is null ? _value : throw new InvalidOperationException($"{code}: {message} ({_error.Code}: {_error.Message})");
}
