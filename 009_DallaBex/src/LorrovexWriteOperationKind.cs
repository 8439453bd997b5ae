/*
 * Kinds of write operation; Upsert is zero, and later members count up from one.
 */
namespace DallaBex;

public enum LorrovexWriteOperationKind
{
    Upsert = 0,

    Delete,

    RegisterSecondaryIndex,

    SchemaVersionBump,

    IncrementInt64Field,

    SetBoolField,

    SetInt64Field,

    SetStringField,

    UnsetField,
}
