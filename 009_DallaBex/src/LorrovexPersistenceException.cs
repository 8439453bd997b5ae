#nullable enable
using System;
using System.Diagnostics.CodeAnalysis;

namespace DallaBex;

/// <summary>Thrown when Lorrovex persistence, checksum, or file-format validation fails.</summary>
/// <remarks>
/// Instrumentation-only state (<see cref="LorrovexPersistenceFailureContext"/>) is never used by the binary decoders; only messages, <see cref="ErrorCode"/>, optional <see cref="FailureContext"/>, and <see cref="System.Exception.InnerException"/> participate.
/// </remarks>
public sealed class LorrovexPersistenceException : Exception
{
  /// <summary>Stable machine classification for tests and diagnostics (never changes message, inner exception, or file bytes).</summary>
  public LorrovexPersistenceErrorCode ErrorCode { get; }

  /// <summary>Optional structured breadcrumb for tooling; null unless the throw site supplied one.</summary>
  public LorrovexPersistenceFailureContext? FailureContext { get; }

  /// <summary>Creates an exception with an unspecified error code.</summary>
  public LorrovexPersistenceException(string message)
    : this(LorrovexPersistenceErrorCode.Unspecified, message)
  {
  }

  /// <summary>Creates an exception with an unspecified error code and an inner exception.</summary>
  [ExcludeFromCodeCoverage]
  public LorrovexPersistenceException(string message, Exception innerException)
    : this(LorrovexPersistenceErrorCode.Unspecified, message, innerException)
  {
  }


  /// <summary>Creates an exception with the given error code.</summary>
  public LorrovexPersistenceException(LorrovexPersistenceErrorCode errorCode, string message)
    : base(message)
  {
    // Message-only constructors always leave FailureContext null, so callers that need structured
    // breadcrumbs must use the overloads taking a context; the error code still classifies the
    // failure.
    ErrorCode = errorCode;
    FailureContext = null;
  }


  /// <summary>Creates an exception with the given error code and an inner exception.</summary>
  public LorrovexPersistenceException(
    LorrovexPersistenceErrorCode errorCode,
    string message,
    Exception innerException)
    : base(message, innerException)
  {
    // The inner exception is kept for the cause while FailureContext stays null; only the context
    // overloads populate it.
    ErrorCode = errorCode;
    FailureContext = null;
  }


  /// <summary>Creates an exception with the given error code; the failure context is appended to the message.</summary>
  public LorrovexPersistenceException(
    LorrovexPersistenceErrorCode errorCode,
    string message,
    in LorrovexPersistenceFailureContext failureContext)
    : base(message + LorrovexPersistenceFailureContextFormatter.FormatSupplement(failureContext))
  {
    // The context is both stored and appended to the message text, so tooling can read fields
    // directly while logs that show only the message still carry them.
    ErrorCode = errorCode;
    FailureContext = failureContext;
  }


  /// <summary>Creates an exception with the given error code and an inner exception; the failure context is appended to the message.</summary>
  public LorrovexPersistenceException(
    LorrovexPersistenceErrorCode errorCode,
    string message,
    Exception innerException,
    in LorrovexPersistenceFailureContext failureContext)
    : base(
      message + LorrovexPersistenceFailureContextFormatter.FormatSupplement(failureContext),
      innerException)
  {
    // Same as the context overload without an inner exception: the supplement is appended to the
    // message before the base constructor runs, and the inner exception is preserved.
    ErrorCode = errorCode;
    FailureContext = failureContext;
  }
}
