// Stand-in for the outside library Robotico.Result (errors part), which no registry serves.
// Only the members that this repository calls, written from their callers.
namespace Robotico.Result.Errors;

public enum ErrorSeverity
{
    Warning,
    Recoverable,
    Error,
    Invalid,
    Failure,
    Permanent,
    Unrecoverable,
    Critical,
    Fatal,
    Hard,
}

public interface IError
{
    string Message { get; }

    string Code { get; }

    ErrorSeverity Severity { get; }

    bool Is(string code);
}

public sealed class SimpleError : IError
{
    public SimpleError(string message, string code)
        : this(message, code, ErrorSeverity.Error)
    {
    }

    public SimpleError(
        string message,
        string code,
        ErrorSeverity severity,
        IError? innerError = null,
        IReadOnlyDictionary<string, object?>? metadata = null)
    {
        Message = message;
        Code = code;
        Severity = severity;
        InnerError = innerError;
        Metadata = metadata;
    }

    public string Message { get; }

    public string Code { get; }

    public ErrorSeverity Severity { get; }

    public IError? InnerError { get; }

    public IReadOnlyDictionary<string, object?>? Metadata { get; }

    public bool Is(string code) => string.Equals(Code, code, StringComparison.Ordinal);
}
