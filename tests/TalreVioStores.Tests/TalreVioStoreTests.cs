/*
 * Checks the workflow persistence stores over a TalreVio file by writing through stores from
 * Create and reading through new stores from Reopen. This way each assertion sees only state that
 * survived closing and replaying the file. The Stores tuple alias groups the database with the
 * stores the factory returns. The open tuple is kept in _open, so Reopen can dispose the database
 * before opening the file again, and Dispose can close whatever is still open. The tests check
 * tenant separation, revision and version checks, id counters that continue after reopen, and
 * lease tokens.
 */
using BriveRel;
using BriveRel.Persistence;
using BriveRel.Persistence.TalreVio;
using BriveRel.Sdk.CSharp;
using Robotico.Result;
using Stores = (
    TalreVio.LorrovexLiveDatabase Database,
    BriveRel.Persistence.TalreVio.TalreVioEventStore EventStore,
    BriveRel.Persistence.TalreVio.TalreVioDefinitionStore DefinitionStore,
    BriveRel.Persistence.TalreVio.TalreVioInstanceStore InstanceStore,
    BriveRel.Persistence.TalreVio.TalreVioTaskStore TaskStore,
    BriveRel.Persistence.TalreVio.TalreVioWorkflowSnapshotStore WorkflowSnapshotStore);

namespace TalreVioStores.Tests;

/// <summary>
/// An empty type, used only as the activity type in the test workflow definition.
/// </summary>
public sealed class Ship { }

/// <summary>
/// Every store is created with <see cref="TalreVioPersistenceFactory.TryCreate"/> on a temporary file, written, closed
/// and opened again with <see cref="TalreVioPersistenceFactory.TryOpen"/> as the CLI does, so reads see what the WAL
/// replay brought back.
/// </summary>
public sealed class TalreVioStoreTests : IDisposable
{
    private static readonly TenantId A = new("a");
    /// <summary>
    /// A second tenant, used to show that access to tenant A's data is refused or finds nothing.
    /// </summary>
    private static readonly TenantId B = new("b");
    private static readonly WorkflowInstanceId Id = new("i-1");
    private readonly string _dir = Directory.CreateTempSubdirectory("talrevio-stores-").FullName;
    /// <summary>
    /// Null before Create and briefly inside Reopen; it holds the tuple whose database Dispose must
    /// close.
    /// </summary>
    private Stores? _open;

    private string StorePath => Path.Combine(_dir, "wf");

    public void Dispose()
    {
        _open?.Database.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    private static T Ok<T>(Result<T> result)
    {
        Assert.False(result.IsError(out var error), $"{error?.Code}: {error?.Message}");
        return result.GetValue();
    }

    private static void Ok(Result result) =>
        Assert.False(result.IsError(out var error), $"{error?.Code}: {error?.Message}");

    /// <summary>
    /// Returns null on success, so an Assert.Equal against an expected code also fails when the
    /// call succeeds unexpectedly.
    /// </summary>
    private static string? CodeOf(Result result) => result.IsError(out var error) ? error.Code : null;

    private static string? CodeOf<T>(Result<T> result) => result.IsError(out var error) ? error.Code : null;

    /// <summary>
    /// The event is built with revision 0. The loaded revisions 1, 2 and 3 show that the store
    /// assigns revisions itself.
    /// </summary>
    private static HistoryEvent Signal(string name) =>
        new SignalReceivedEvent { Revision = 0, RecordedAt = default, SignalName = name, PayloadJson = "{}" };

    /// <summary>
    /// _open is assigned before .Value is taken, so Dispose can close the database even if a later
    /// step fails.
    /// </summary>
    private Stores Create() => (_open = Ok(TalreVioPersistenceFactory.TryCreate(StorePath))).Value;

    private Stores Reopen()
    {
        // The database is closed before TryOpen opens the same file. _open is cleared first so a
        // failed open is not followed by a second dispose.
        _open!.Value.Database.Dispose();
        _open = null;
        return (_open = Ok(TalreVioPersistenceFactory.TryOpen(StorePath))).Value;
    }

    [Fact]
    public void Open_needs_an_existing_file_and_create_a_new_one()
    {
        // Open fails before any create; create writes a file named with the ".lorrovex" suffix; a
        // second create on the same path fails.
        Assert.Equal("MWF_STORE_NOT_FOUND", CodeOf(TalreVioPersistenceFactory.TryOpen(StorePath)));
        Create();
        Assert.True(File.Exists(StorePath + ".lorrovex"));
        Assert.Equal("MDB_FILE_EXISTS", CodeOf(TalreVioPersistenceFactory.TryCreate(StorePath)));
    }

    [Fact]
    public async Task Definition_saved_on_a_new_file_loads_after_reopen()
    {
        var definition = Workflow.Define("w", 1).Sequence(s => s.Activity<Ship>()).Build();
        Ok(await Create().DefinitionStore.SaveAsync(A, definition));

        var store = Reopen().DefinitionStore;
        var loaded = Ok(await store.LoadAsync(A, new WorkflowId("w"), 1));
        // Definitions are compared through their serialized JSON rather than by object equality.
        Assert.Equal(WorkflowJsonSerializer.SerializeDefinition(definition), WorkflowJsonSerializer.SerializeDefinition(loaded));
        // The same id and version under tenant B is not found, so definitions are scoped per
        // tenant.
        Assert.Equal(BriveRelErrors.DefinitionNotFound, CodeOf(await store.LoadAsync(B, new WorkflowId("w"), 1)));
    }

    [Fact]
    public async Task Events_append_under_a_revision_check_and_load_from_a_revision()
    {
        var events = Create().EventStore;
        Ok(await events.AppendAsync(A, Id, 0, [Signal("x"), Signal("y")]));
        // Two events move the stream head from 0 to 2, so a second append that still expects 0
        // conflicts.
        Assert.Equal(BriveRelErrors.RevisionConflict, CodeOf(await events.AppendAsync(A, Id, 0, [Signal("z")])));

        // After reopen the stream head, the event id counter and the owner row are updated in place.
        events = Reopen().EventStore;
        // Expecting head 2 after reopen succeeds and stores the event as revision 3. Tenant B is
        // refused even with a matching expected revision.
        Ok(await events.AppendAsync(A, Id, 2, [Signal("z")]));
        Assert.Equal(BriveRelErrors.Forbidden, CodeOf(await events.AppendAsync(B, Id, 0, [Signal("w")])));

        var all = Ok(await events.LoadHistoryAsync(A, Id));
        Assert.Equal([1L, 2L, 3L], all.Select(e => e.Revision));
        // fromRevision: 2 returns only later events, here the single "z" at revision 3.
        var tail = Ok(await events.LoadHistoryAsync(A, Id, fromRevision: 2));
        Assert.Equal("z", Assert.IsType<SignalReceivedEvent>(Assert.Single(tail)).SignalName);
        Assert.Equal(BriveRelErrors.Forbidden, CodeOf(await events.LoadHistoryAsync(B, Id)));
    }

    [Fact]
    public async Task Concurrent_appends_on_several_instances_get_distinct_event_ids()
    {
        var stores = Create();
        var ids = Enumerable.Range(0, 8).Select(i => new WorkflowInstanceId($"c-{i}")).ToArray();
        // Eight instances each append three events in parallel on the thread pool, so event ids
        // are allocated concurrently.
        await Task.WhenAll(ids.Select(id => Task.Run(async () =>
            Ok(await stores.EventStore.AppendAsync(A, id, 0, [Signal("x"), Signal("y"), Signal("z")])))));

        var database = Reopen().Database;
        using (var snapshot = Ok(database.TryBeginReadSnapshot()))
        {
            // 8 instances × 3 events = 24, so every event row has its own value in the first cell.
            Assert.Equal(24, snapshot.MaterializeRows("MwfEvent").Select(r => r.Cells[0].GetInt64()).Distinct().Count());
        }

        foreach (var id in ids)
        {
            // _open is read here because the stores local still points at stores whose database
            // Reopen disposed.
            Assert.Equal([1L, 2L, 3L], Ok(await _open!.Value.EventStore.LoadHistoryAsync(A, id)).Select(e => e.Revision));
        }
    }

    [Fact]
    public async Task Instance_upserted_twice_is_listed_once_and_refused_to_another_tenant()
    {
        var header = new WorkflowInstanceHeader(A, Id, new WorkflowId("w"), 1, WorkflowInstanceStatus.Running, null, 1);
        var instances = Create().InstanceStore;
        Ok(await instances.UpsertAsync(header));
        // The second upsert has the same tenant and instance, so it replaces the row; the list
        // then holds one entry with Waiting and revision 2.
        Ok(await instances.UpsertAsync(header with { Status = WorkflowInstanceStatus.Waiting, Revision = 2 }));

        instances = Reopen().InstanceStore;
        Assert.Equal(WorkflowInstanceStatus.Waiting, Assert.Single(Ok(await instances.ListAsync(A))).Status);
        // The Waiting instance is returned when due instances are polled at the current time.
        Assert.Equal(Id, Assert.Single(Ok(await instances.PollDueInstancesAsync(A, DateTimeOffset.UtcNow))).InstanceId);
        Assert.Equal(2, Ok(await instances.GetAsync(A, Id)).Revision);
        Assert.Equal(BriveRelErrors.Forbidden, CodeOf(await instances.GetAsync(B, Id)));
        Assert.Equal(BriveRelErrors.InstanceNotFound, CodeOf(await instances.GetAsync(A, new WorkflowInstanceId("other"))));
        // The owning tenant is resolved from the instance id alone.
        Assert.Equal(A, Ok(await instances.TryResolveTenantAsync(Id)));
    }

    [Fact]
    public async Task Task_upsert_counts_versions_and_claim_updates_the_row()
    {
        var task = new WorkflowTaskRecord(A, Id, "t1", "approve", null, WorkflowTaskStatus.Pending);
        var tasks = Create().TaskStore;
        Ok(await tasks.UpsertAsync(task));
        // The same record is upserted twice, and after reopen its version reads 1, so each upsert
        // counts up from 0.
        Ok(await tasks.UpsertAsync(task));

        tasks = Reopen().TaskStore;
        Assert.Equal(1, Ok(await tasks.GetAsync(A, Id, "t1")).Version);
        // Another tenant gets InstanceNotFound here rather than Forbidden.
        Assert.Equal(BriveRelErrors.InstanceNotFound, CodeOf(await tasks.GetAsync(B, Id, "t1")));
        // A claim must name the current version: 0 conflicts and 1 succeeds, and the successful
        // claim raises the version to 2.
        Assert.Equal(BriveRelErrors.RevisionConflict, CodeOf(await tasks.ClaimAsync(A, Id, "t1", "bob", 0)));
        Ok(await tasks.ClaimAsync(A, Id, "t1", "bob", 1));
        var claimed = Ok(await tasks.GetAsync(A, Id, "t1"));
        Assert.Equal(("bob", WorkflowTaskStatus.Claimed, 2L), (claimed.Assignee, claimed.Status, claimed.Version));
    }

    [Fact]
    public async Task Snapshot_save_keeps_the_latest_per_tenant()
    {
        var snapshots = Create().WorkflowSnapshotStore;
        Assert.Null(Ok(await snapshots.TryLoadLatestAsync(A, Id)));
        Ok(await snapshots.SaveAsync(A, Id, 4, "{\"r\":4}"));
        Ok(await snapshots.SaveAsync(A, Id, 8, "{\"r\":8}"));

        snapshots = Reopen().WorkflowSnapshotStore;
        // Only the revision 8 snapshot is returned, and tenant B sees none for the same instance
        // id.
        Assert.Equal(new WorkflowSnapshotRecord(8, "{\"r\":8}"), Ok(await snapshots.TryLoadLatestAsync(A, Id)));
        Assert.Null(Ok(await snapshots.TryLoadLatestAsync(B, Id)));
    }

    [Fact]
    public async Task Audit_lists_the_newest_rows_of_the_tenant()
    {
        var audit = new TalreVioAdminAuditStore(Create().Database);
        var t0 = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        // Rows are appended out of time order, with a tenant B row between them, so the listing
        // must sort by time rather than by insertion order.
        foreach (var (tenant, minute) in new[] { (A, 1), (A, 3), (B, 4), (A, 2) })
        {
            Ok(await audit.AppendAsync(new AdminAuditEvent(tenant, "cancel", "ops", "i", "{}", t0.AddMinutes(minute))));
        }

        audit = new TalreVioAdminAuditStore(Reopen().Database);
        // A new store instance over the same file continues the ids instead of reusing them.
        Ok(await audit.AppendAsync(new AdminAuditEvent(A, "cancel", "ops", "i", "{}", t0.AddMinutes(5))));
        var rows = Ok(await audit.ListAsync(A, limit: 2));
        // With limit 2, tenant A's newest rows are minutes 5 and 3; B's minute 4 row is excluded.
        Assert.Equal([t0.AddMinutes(5), t0.AddMinutes(3)], rows.Select(r => r.RecordedAt));
    }

    [Fact]
    public async Task Lease_is_held_across_reopen_until_its_owner_releases_it()
    {
        var later = DateTimeOffset.UtcNow.AddMinutes(5);
        var locks = new TalreVioInstanceLockStore(Create().Database);
        // The returned token must be given back to release the lease; until then a second worker
        // conflicts, also after reopen.
        var token = Ok(await locks.TryAcquireLeaseAsync(A, Id, "w1", later));
        Assert.Equal(BriveRelErrors.RevisionConflict, CodeOf(await locks.TryAcquireLeaseAsync(A, Id, "w2", later)));

        locks = new TalreVioInstanceLockStore(Reopen().Database);
        Assert.Equal(BriveRelErrors.RevisionConflict, CodeOf(await locks.TryAcquireLeaseAsync(A, Id, "w2", later)));
        // A release with a wrong token still returns success but leaves the lease held, as the
        // next acquire shows.
        Ok(await locks.ReleaseLeaseAsync(A, Id, "w1", token + 100));
        Assert.Equal(BriveRelErrors.RevisionConflict, CodeOf(await locks.TryAcquireLeaseAsync(A, Id, "w2", later)));
        Ok(await locks.ReleaseLeaseAsync(A, Id, "w1", token));
        Ok(await locks.TryAcquireLeaseAsync(A, Id, "w2", later));
    }

    [Fact]
    public async Task A_release_with_a_token_from_before_reopen_leaves_the_renewed_lease()
    {
        var later = DateTimeOffset.UtcNow.AddMinutes(5);
        var token = Ok(await new TalreVioInstanceLockStore(Create().Database).TryAcquireLeaseAsync(A, Id, "w1", later));

        var locks = new TalreVioInstanceLockStore(Reopen().Database);
        // The same worker acquires again after reopen, renewing its lease. Because the older token
        // then no longer releases it, the renewal must have replaced the token.
        Ok(await locks.TryAcquireLeaseAsync(A, Id, "w1", later));
        Ok(await locks.ReleaseLeaseAsync(A, Id, "w1", token));
        Assert.Equal(BriveRelErrors.RevisionConflict, CodeOf(await locks.TryAcquireLeaseAsync(A, Id, "w2", later)));
    }
}
