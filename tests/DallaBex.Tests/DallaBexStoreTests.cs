/*
 * Tests the file-backed stores opened by DallaBexPersistenceFactory against one database file in a
 * temporary directory. Each test writes through one set of stores, then calls Reopen, which closes
 * or abandons the database and opens the same path again. The test then continues with the fresh
 * stores. The asserts mirror the in-memory store tests, so the file stores must keep the same
 * revision, tenant and lease rules across a reopen.
 */
using BriveRel;
using BriveRel.Persistence;
using BriveRel.Persistence.DallaBex;
using BriveRel.Sdk.CSharp;
using DallaBex;
using Robotico.Result;
using Stores = (
    DallaBex.ILorrovexDatabase Database,
    BriveRel.Persistence.DallaBex.DallaBexEventStore EventStore,
    BriveRel.Persistence.DallaBex.DallaBexDefinitionStore DefinitionStore,
    BriveRel.Persistence.DallaBex.DallaBexInstanceStore InstanceStore,
    BriveRel.Persistence.DallaBex.DallaBexTaskStore TaskStore,
    BriveRel.Persistence.DallaBex.DallaBexWorkflowSnapshotStore SnapshotStore);

namespace DallaBex.Tests;

/// <summary>
/// An empty activity type that gives the builder an Activity&lt;Ship&gt; step to register.
/// </summary>
public sealed class Ship { }

/// <summary>
/// Every store of 002 on a temporary file opened with <see cref="DallaBexPersistenceFactory.OpenOrCreate(string)"/> as
/// the CLI opens it; each test writes, then reads back after a reopen (with Dispose, or after dropping the handle
/// without Dispose as a process exit would).
/// </summary>
public sealed class DallaBexStoreTests : IDisposable
{
    private static readonly TenantId A = new("a");
    private static readonly TenantId B = new("b");
    private static readonly WorkflowInstanceId Id = new("i-1");
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own temporary
    /// directory and file.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("dallabex-stores-").FullName;
    /// <summary>
    /// Stores of the currently open database; null before the first Open and briefly during Reopen.
    /// </summary>
    private Stores? _open;

    private string StorePath => Path.Combine(_dir, "wf.lorrovex");

    public void Dispose()
    {
        // The database is closed before the directory is deleted, because deleting a directory
        // that still holds an open file can fail.
        _open?.Database.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>
    /// Unwraps a success, or fails the test with the error's code and message.
    /// </summary>
    private static T Ok<T>(Result<T> result)
    {
        Assert.False(result.IsError(out var error), $"{error?.Code}: {error?.Message}");
        return result.GetValue();
    }

    private static void Ok(Result result) =>
        Assert.False(result.IsError(out var error), $"{error?.Code}: {error?.Message}");

    private static string? CodeOf(Result result) => result.IsError(out var error) ? error.Code : null;

    private static string? CodeOf<T>(Result<T> result) => result.IsError(out var error) ? error.Code : null;

    private static HistoryEvent Signal(string name) =>
        new SignalReceivedEvent { Revision = 0, RecordedAt = default, SignalName = name, PayloadJson = "{}" };

    /// <summary>
    /// Records the opened stores in _open, replacing the handle that Reopen and Dispose will use.
    /// </summary>
    private Stores Open() => (_open = DallaBexPersistenceFactory.OpenOrCreate(StorePath)).Value;

    /// <summary>Disposes the open database (or, with <paramref name="crash"/>, drops it undisposed) and opens the file again.</summary>
    private Stores Reopen(bool crash = false)
    {
        if (!crash)
        {
            // Requires that Open has already run; with _open still null, .Value throws.
            _open!.Value.Database.Dispose();
        }

        // In the crash case the old database is simply forgotten, so the reopen must cope with
        // whatever an undisposed database left on disk.
        _open = null;
        return Open();
    }

    [Fact]
    public async Task Definition_saved_on_a_new_file_loads_after_reopen()
    {
        var definition = Workflow.Define("w", 1).Sequence(s => s.Activity<Ship>()).Build();
        Ok(await Open().DefinitionStore.SaveAsync(A, definition));
        // The save alone creates the file.
        Assert.True(File.Exists(StorePath));

        var store = Reopen().DefinitionStore;
        var loaded = Ok(await store.LoadAsync(A, new WorkflowId("w"), 1));
        // A reloaded definition is a new object, so it is compared through the JSON serializer
        // instead of by reference.
        Assert.Equal(WorkflowJsonSerializer.SerializeDefinition(definition), WorkflowJsonSerializer.SerializeDefinition(loaded));
        Assert.Equal(BriveRelErrors.DefinitionNotFound, CodeOf(await store.LoadAsync(B, new WorkflowId("w"), 1)));
        Assert.Equal(BriveRelErrors.DefinitionNotFound, CodeOf(await store.LoadAsync(A, new WorkflowId("w"), 2)));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Events_append_under_a_revision_check_and_survive_reopen(bool crash)
    {
        var events = Open().EventStore;
        Ok(await events.AppendAsync(A, Id, 0, [Signal("x"), Signal("y")]));
        // The revision check already applies before any reopen.
        Assert.Equal(BriveRelErrors.RevisionConflict, CodeOf(await events.AppendAsync(A, Id, 0, [Signal("z")])));

        events = Reopen(crash).EventStore;
        // The stream reopens at revision 2, so 1 is stale and 2 is the expectation that succeeds.
        Assert.Equal(BriveRelErrors.RevisionConflict, CodeOf(await events.AppendAsync(A, Id, 1, [Signal("z")])));
        Ok(await events.AppendAsync(A, Id, 2, [Signal("z")]));
        // Tenant ownership of the instance also survives the reopen.
        Assert.Equal(BriveRelErrors.Forbidden, CodeOf(await events.AppendAsync(B, Id, 0, [Signal("w")])));

        var all = Ok(await events.LoadHistoryAsync(A, Id));
        Assert.Equal([1L, 2L, 3L], all.Select(e => e.Revision));
        // Order and payload are kept as well as the count.
        Assert.Equal(["x", "y", "z"], all.Select(e => Assert.IsType<SignalReceivedEvent>(e).SignalName));
        var tail = Ok(await events.LoadHistoryAsync(A, Id, fromRevision: 2));
        Assert.Equal("z", Assert.IsType<SignalReceivedEvent>(Assert.Single(tail)).SignalName);
    }

    [Fact]
    public async Task Instance_upserted_twice_is_listed_once_and_refused_to_another_tenant()
    {
        var header = new WorkflowInstanceHeader(A, Id, new WorkflowId("w"), 1, WorkflowInstanceStatus.Running, null, 1);
        var instances = Open().InstanceStore;
        Ok(await instances.UpsertAsync(header));
        // Same tenant and instance id, so this updates the one row to Waiting at revision 2.
        Ok(await instances.UpsertAsync(header with { Status = WorkflowInstanceStatus.Waiting, Revision = 2 }));
        // A different tenant and id make this a separate row.
        Ok(await instances.UpsertAsync(header with { TenantId = B, InstanceId = new WorkflowInstanceId("i-2") }));

        instances = Reopen().InstanceStore;
        // A lists a single row, carrying the second upsert's status.
        Assert.Equal(WorkflowInstanceStatus.Waiting, Assert.Single(Ok(await instances.ListAsync(A))).Status);
        Assert.Equal("i-2", Assert.Single(Ok(await instances.ListAsync(B))).InstanceId.Value);
        Assert.Equal(2, Ok(await instances.GetAsync(A, Id)).Revision);
        Assert.Equal(BriveRelErrors.Forbidden, CodeOf(await instances.GetAsync(B, Id)));
        Assert.Equal(BriveRelErrors.InstanceNotFound, CodeOf(await instances.GetAsync(A, new WorkflowInstanceId("other"))));
        Assert.Equal(A, Ok(await instances.TryResolveTenantAsync(Id)));
    }

    [Fact]
    public async Task Task_upsert_and_get_after_reopen()
    {
        var task = new WorkflowTaskRecord(A, Id, "t1", "approve", null, WorkflowTaskStatus.Pending);
        var tasks = Open().TaskStore;
        Ok(await tasks.UpsertAsync(task));
        // The second upsert replaces the row, now with an assignee.
        Ok(await tasks.UpsertAsync(task with { Assignee = "bob" }));

        tasks = Reopen().TaskStore;
        var loaded = Ok(await tasks.GetAsync(A, Id, "t1"));
        Assert.Equal(("approve", "bob"), (loaded.TaskName, loaded.Assignee));
        // An unknown task id and another tenant both read as InstanceNotFound.
        Assert.Equal(BriveRelErrors.InstanceNotFound, CodeOf(await tasks.GetAsync(A, Id, "t2")));
        Assert.Equal(BriveRelErrors.InstanceNotFound, CodeOf(await tasks.GetAsync(B, Id, "t1")));
    }

    [Fact]
    public async Task Snapshot_save_keeps_the_latest_per_tenant()
    {
        var snapshots = Open().SnapshotStore;
        // A missing snapshot is a successful null.
        Assert.Null(Ok(await snapshots.TryLoadLatestAsync(A, Id)));
        Ok(await snapshots.SaveAsync(A, Id, 4, "{\"r\":4}"));
        Ok(await snapshots.SaveAsync(A, Id, 8, "{\"r\":8}"));

        snapshots = Reopen().SnapshotStore;
        // After the reopen the snapshot with revision 8, the latest, is returned.
        Assert.Equal(new WorkflowSnapshotRecord(8, "{\"r\":8}"), Ok(await snapshots.TryLoadLatestAsync(A, Id)));
        Assert.Null(Ok(await snapshots.TryLoadLatestAsync(B, Id)));
    }

    [Fact]
    public async Task Audit_lists_the_newest_rows_of_the_tenant()
    {
        var audit = new DallaBexAdminAuditStore(Open().Database);
        var t0 = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        foreach (var (tenant, minute) in new[] { (A, 1), (A, 3), (B, 4), (A, 2) })
        {
            Ok(await audit.AppendAsync(new AdminAuditEvent(tenant, "cancel", "ops", "i", "{}", t0.AddMinutes(minute))));
        }

        audit = new DallaBexAdminAuditStore(Reopen().Database);
        // A new store instance over the same file continues the ids instead of reusing them.
        Ok(await audit.AppendAsync(new AdminAuditEvent(A, "cancel", "ops", "i", "{}", t0.AddMinutes(5))));
        var rows = Ok(await audit.ListAsync(A, limit: 2));
        // With a limit of 2, A's newest rows are minute 5, written after the reopen, and minute 3,
        // written before it. Rows from both sides of the reopen are therefore listed together.
        Assert.Equal([t0.AddMinutes(5), t0.AddMinutes(3)], rows.Select(r => r.RecordedAt));
    }

    [Fact]
    public async Task Lease_is_held_across_reopen_until_its_owner_releases_it()
    {
        var later = DateTimeOffset.UtcNow.AddMinutes(5);
        var locks = new DallaBexInstanceLockStore(Open().Database);
        // The token identifies this acquisition and is needed to release it.
        var token = Ok(await locks.TryAcquireLeaseAsync(A, Id, "w1", later));
        Assert.Equal(BriveRelErrors.RevisionConflict, CodeOf(await locks.TryAcquireLeaseAsync(A, Id, "w2", later)));

        locks = new DallaBexInstanceLockStore(Reopen().Database);
        // The lease was persisted, so another owner still conflicts after the reopen.
        Assert.Equal(BriveRelErrors.RevisionConflict, CodeOf(await locks.TryAcquireLeaseAsync(A, Id, "w2", later)));
        // A release with the wrong token succeeds as a call but leaves the lease in place.
        Ok(await locks.ReleaseLeaseAsync(A, Id, "w1", token + 100));
        Assert.Equal(BriveRelErrors.RevisionConflict, CodeOf(await locks.TryAcquireLeaseAsync(A, Id, "w2", later)));
        Ok(await locks.ReleaseLeaseAsync(A, Id, "w1", token));
        // Only after the matching release can w2 acquire.
        Ok(await locks.TryAcquireLeaseAsync(A, Id, "w2", later));
    }

    [Fact]
    public async Task A_release_with_a_token_from_before_reopen_leaves_the_renewed_lease()
    {
        var later = DateTimeOffset.UtcNow.AddMinutes(5);
        var token = Ok(await new DallaBexInstanceLockStore(Open().Database).TryAcquireLeaseAsync(A, Id, "w1", later));

        var locks = new DallaBexInstanceLockStore(Reopen().Database);
        // The same owner acquiring again succeeds and renews its lease.
        Ok(await locks.TryAcquireLeaseAsync(A, Id, "w1", later));
        // Releasing with the token from before the renewal is accepted but does not free the
        // renewed lease, as the conflict for w2 then shows.
        Ok(await locks.ReleaseLeaseAsync(A, Id, "w1", token));
        Assert.Equal(BriveRelErrors.RevisionConflict, CodeOf(await locks.TryAcquireLeaseAsync(A, Id, "w2", later)));
    }
}
