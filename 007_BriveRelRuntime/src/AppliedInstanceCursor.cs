/*
 * Pairs an InterpreterState with a long StreamRevision in one immutable value.
 */
namespace BriveRel.Runtime;

internal readonly record struct AppliedInstanceCursor(InterpreterState State, long StreamRevision);
