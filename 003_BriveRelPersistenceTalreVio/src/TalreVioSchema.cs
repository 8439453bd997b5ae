/*
 * Describes the eight record types the workflow file holds: events, stream heads, definitions,
 * instances, tasks, snapshots, instance locks and admin audit entries. CreateSchemaTypes returns a
 * new array of type descriptors, each with a distinct numeric id, its field list and no indexes,
 * and the factory passes it when creating a new file. The name constants are the keys stores use
 * to address these types. RowNotFoundCode is the error code a store compares against to treat a
 * missing row as absent rather than as a failure.
 */
using TalreVio;
using ValmeDor;
using LorrovexTypeDescriptor = TalreVio.LorrovexTypeDescriptor;
using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace BriveRel.Persistence.TalreVio;

public static class TalreVioSchema
{
    public const string MwfEventTypeName = "MwfEvent";
    public const string MwfStreamHeadTypeName = "MwfStreamHead";
    public const string MwfDefinitionTypeName = "MwfDefinition";
    public const string MwfInstanceTypeName = "MwfInstance";
    /// <summary>
    /// The task store compares a read's error code with this value so that only a missing row
    /// counts as "no task"; a read that fails with any other code is passed back to the caller.
    /// </summary>
    public const string RowNotFoundCode = "MDB_ROW_NOT_FOUND";
    public const string MwfTaskTypeName = "MwfTask";
    public const string MwfSnapshotTypeName = "MwfSnapshot";
    public const string MwfInstanceLockTypeName = "MwfInstanceLock";
    public const string MwfAdminAuditTypeName = "MwfAdminAudit";

    public static ImmutableArray<LorrovexTypeDescriptor> CreateSchemaTypes()
    {
        // Each field's last argument is its position, and stores read and write cells by that
        // position: the task store builds cells in the order DocumentId then TaskJson, and reads
        // the JSON back as Cells[1]. AsImmutableArray wraps the new array without copying it, and
        // nothing else here keeps a reference to that array.
        var eventFields = ImmutableCollectionsMarshal.AsImmutableArray(new[]
        {
            new LorrovexFieldDescriptor("EventId", ValmeDorType.Int64, LorrovexFieldFlags.PrimaryKey, 0),
            new LorrovexFieldDescriptor("StreamKey", ValmeDorType.Utf8String, LorrovexFieldFlags.None, 1),
            new LorrovexFieldDescriptor("Revision", ValmeDorType.Int64, LorrovexFieldFlags.None, 2),
            new LorrovexFieldDescriptor("PayloadJson", ValmeDorType.Utf8String, LorrovexFieldFlags.None, 3)
        });
        // Stream heads are keyed by StreamKey, a field the event rows also carry, and add a
        // CurrentRevision counter plus three id strings.
        var headFields = ImmutableCollectionsMarshal.AsImmutableArray(new[]
        {
            new LorrovexFieldDescriptor("StreamKey", ValmeDorType.Utf8String, LorrovexFieldFlags.PrimaryKey, 0),
            new LorrovexFieldDescriptor("CurrentRevision", ValmeDorType.Int64, LorrovexFieldFlags.None, 1),
            new LorrovexFieldDescriptor("TenantId", ValmeDorType.Utf8String, LorrovexFieldFlags.None, 2),
            new LorrovexFieldDescriptor("InstanceId", ValmeDorType.Utf8String, LorrovexFieldFlags.None, 3),
            new LorrovexFieldDescriptor("WorkflowId", ValmeDorType.Utf8String, LorrovexFieldFlags.None, 4)
        });
        // Definition, instance, task and snapshot rows share one shape: a text DocumentId key at
        // position 0 and a single JSON text column at position 1.
        var definitionFields = ImmutableCollectionsMarshal.AsImmutableArray(new[]
        {
            new LorrovexFieldDescriptor("DocumentId", ValmeDorType.Utf8String, LorrovexFieldFlags.PrimaryKey, 0),
            new LorrovexFieldDescriptor("PayloadJson", ValmeDorType.Utf8String, LorrovexFieldFlags.None, 1)
        });
        var instanceFields = ImmutableCollectionsMarshal.AsImmutableArray(new[]
        {
            new LorrovexFieldDescriptor("DocumentId", ValmeDorType.Utf8String, LorrovexFieldFlags.PrimaryKey, 0),
            new LorrovexFieldDescriptor("HeaderJson", ValmeDorType.Utf8String, LorrovexFieldFlags.None, 1)
        });
        var taskFields = ImmutableCollectionsMarshal.AsImmutableArray(new[]
        {
            new LorrovexFieldDescriptor("DocumentId", ValmeDorType.Utf8String, LorrovexFieldFlags.PrimaryKey, 0),
            new LorrovexFieldDescriptor("TaskJson", ValmeDorType.Utf8String, LorrovexFieldFlags.None, 1)
        });
        var snapshotFields = ImmutableCollectionsMarshal.AsImmutableArray(new[]
        {
            new LorrovexFieldDescriptor("DocumentId", ValmeDorType.Utf8String, LorrovexFieldFlags.PrimaryKey, 0),
            new LorrovexFieldDescriptor("SnapshotJson", ValmeDorType.Utf8String, LorrovexFieldFlags.None, 1)
        });
        var lockFields = ImmutableCollectionsMarshal.AsImmutableArray(new[]
        {
            new LorrovexFieldDescriptor("LockKey", ValmeDorType.Utf8String, LorrovexFieldFlags.PrimaryKey, 0),
            new LorrovexFieldDescriptor("PayloadJson", ValmeDorType.Utf8String, LorrovexFieldFlags.None, 1)
        });
        // Audit entries and events are the only types keyed by a 64-bit integer; every other type
        // uses a text key.
        var auditFields = ImmutableCollectionsMarshal.AsImmutableArray(new[]
        {
            new LorrovexFieldDescriptor("AuditId", ValmeDorType.Int64, LorrovexFieldFlags.PrimaryKey, 0),
            new LorrovexFieldDescriptor("PayloadJson", ValmeDorType.Utf8String, LorrovexFieldFlags.None, 1)
        });

        // Each descriptor pairs a type name with its own id from 1 to 8 and an empty index list.
        return ImmutableCollectionsMarshal.AsImmutableArray(new[]
        {
            new LorrovexTypeDescriptor(MwfEventTypeName, 1, eventFields, ImmutableArray<LorrovexIndexDescriptor>.Empty, false),
            new LorrovexTypeDescriptor(MwfStreamHeadTypeName, 2, headFields, ImmutableArray<LorrovexIndexDescriptor>.Empty, false),
            new LorrovexTypeDescriptor(MwfDefinitionTypeName, 3, definitionFields, ImmutableArray<LorrovexIndexDescriptor>.Empty, false),
            new LorrovexTypeDescriptor(MwfInstanceTypeName, 4, instanceFields, ImmutableArray<LorrovexIndexDescriptor>.Empty, false),
            new LorrovexTypeDescriptor(MwfTaskTypeName, 5, taskFields, ImmutableArray<LorrovexIndexDescriptor>.Empty, false),
            new LorrovexTypeDescriptor(MwfSnapshotTypeName, 6, snapshotFields, ImmutableArray<LorrovexIndexDescriptor>.Empty, false),
            new LorrovexTypeDescriptor(MwfInstanceLockTypeName, 7, lockFields, ImmutableArray<LorrovexIndexDescriptor>.Empty, false),
            new LorrovexTypeDescriptor(MwfAdminAuditTypeName, 8, auditFields, ImmutableArray<LorrovexIndexDescriptor>.Empty, false)
        });
    }
}
