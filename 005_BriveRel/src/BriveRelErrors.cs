/*
 * Holds the string error codes that the interpreter's error results carry, such as
 * InterpreterInvariant and TerminalState. Each is a compile-time constant, so callers can match on
 * it in switch cases or compare it directly.
 */
namespace BriveRel;

public static class BriveRelErrors
{
    public const string DefinitionNotFound = "MWF_DEFINITION_NOT_FOUND";
    public const string InstanceNotFound = "MWF_INSTANCE_NOT_FOUND";
    public const string RevisionConflict = "MWF_REVISION_CONFLICT";
    public const string Forbidden = "MWF_FORBIDDEN";
    public const string UnknownEvent = "MWF_UNKNOWN_EVENT";
    public const string InterpreterInvariant = "MWF_INTERPRETER_INVARIANT";
    public const string TerminalState = "MWF_TERMINAL_STATE";
    public const string ActivityNotFound = "MWF_ACTIVITY_NOT_FOUND";
    public const string InvalidDefinition = "MWF_INVALID_DEFINITION";
    public const string StoreSlow = "MWF_STORE_SLOW";
}
