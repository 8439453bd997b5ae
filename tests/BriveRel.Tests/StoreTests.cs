/*
 * Tests the in-memory stores for events, instances, definitions, tasks, leases, admin audit rows
 * and snapshots through their async result-returning methods. Each store is keyed by tenant as
 * well as by instance or workflow id. The tests put two tenants on one instance id to show that
 * one tenant's rows are refused or invisible to the other. Optimistic concurrency appears as
 * expected revisions, task versions and lease tokens, and a mismatch is reported as
 * RevisionConflict.
 */
using BriveRel.Persistence;
using BriveRel.Sdk.CSharp;

namespace BriveRel.Tests;

public class StoreTests
{
    /// <summary>
    /// Two tenants that share one instance id, so isolation is tested on a key that collides.
    /// </summary>
    private static readonly TenantId A = new("a");
    private static readonly TenantId B = new("b");
    private static readonly WorkflowInstanceId Id = new("i-1");

    /// <summary>
    /// Revision and RecordedAt are left at zero and default. The append test shows the store
    /// numbers the events and stamps their time itself.
    /// </summary>
    private static HistoryEvent Signal(string name) =>
        new SignalReceivedEvent { Revision = 0, RecordedAt = default, SignalName = name, PayloadJson = "{}" };

    /// <summary>
    /// Null means success, so each assert compares the code against null or one expected error
    /// constant.
    /// </summary>
    private static string? CodeOf(Robotico.Result.Result r) => r.IsError(out var e) ? e.Code : null;

    private static string? CodeOf<T>(Robotico.Result.Result<T> r) => r.IsError(out var e) ? e.Code : null;

    [Fact]
    public async Task Event_append_numbers_events_and_refuses_a_stale_revision()
    {
        var store = new InMemoryEventStore();

        // Expected revision 0 means an empty stream; the two events receive revisions 1 and 2.
        Assert.Null(CodeOf(await store.AppendAsync(A, Id, 0, [Signal("x"), Signal("y")])));
        // Once the stream has reached revision 2, expected revision 0 is stale and the append is
        // refused.
        Assert.Equal(BriveRelErrors.RevisionConflict, CodeOf(await store.AppendAsync(A, Id, 0, [Signal("z")])));
        // With the current revision 2 as the expectation, z is appended as revision 3.
        Assert.Null(CodeOf(await store.AppendAsync(A, Id, 2, [Signal("z")])));

        var all = (await store.LoadHistoryAsync(A, Id)).GetValue();
        Assert.Equal([1L, 2L, 3L], all.Select(e => e.Revision));
        Assert.All(all, e => Assert.NotEqual(default, e.RecordedAt));
        // fromRevision is exclusive: reading after revision 2 returns only z, at revision 3.
        var tail = (await store.LoadHistoryAsync(A, Id, fromRevision: 2)).GetValue();
        Assert.Equal("z", Assert.IsType<SignalReceivedEvent>(Assert.Single(tail)).SignalName);
    }

    [Fact]
    public async Task Another_tenant_can_neither_read_nor_write_an_instance()
    {
        var events = new InMemoryEventStore();
        var instances = new InMemoryInstanceStore();
        await events.AppendAsync(A, Id, 0, [Signal("x")]);
        await instances.UpsertAsync(new WorkflowInstanceHeader(A, Id, new WorkflowId("w"), 1, WorkflowInstanceStatus.Running, null, 1));

        // B writing to A's instance is Forbidden, even though 0 would be a valid expectation for
        // an empty stream.
        Assert.Equal(BriveRelErrors.Forbidden, CodeOf(await events.AppendAsync(B, Id, 0, [Signal("y")])));
        Assert.Equal(BriveRelErrors.Forbidden, CodeOf(await events.LoadHistoryAsync(B, Id)));
        // An instance that no tenant has written to reads as an empty history for B, not as an
        // error.
        Assert.Empty((await events.LoadHistoryAsync(B, new WorkflowInstanceId("other"))).GetValue());
        Assert.Single((await events.LoadHistoryAsync(A, Id)).GetValue());

        Assert.Equal(BriveRelErrors.Forbidden, CodeOf(await instances.GetAsync(B, Id)));
        // An unknown instance gives InstanceNotFound, whereas another tenant's known instance
        // gives Forbidden.
        Assert.Equal(BriveRelErrors.InstanceNotFound, CodeOf(await instances.GetAsync(B, new WorkflowInstanceId("other"))));
        Assert.Empty((await instances.ListAsync(B)).GetValue());
        // Resolving by instance id alone returns the owning tenant.
        Assert.Equal(A, (await instances.TryResolveTenantAsync(Id)).GetValue());
        Assert.Equal(Id, (await instances.GetAsync(A, Id)).GetValue().InstanceId);
    }

    [Fact]
    public async Task Definition_is_found_only_by_its_tenant_id_and_version()
    {
        var store = new InMemoryDefinitionStore();
        var def = Workflow.Define("w", 1).Sequence(s => s.Activity<Ship>()).Build();
        await store.SaveAsync(A, def);

        // Same reference: the in-memory store hands back the saved object itself.
        Assert.Same(def, (await store.LoadAsync(A, new WorkflowId("w"), 1)).GetValue());
        Assert.Equal(BriveRelErrors.DefinitionNotFound, CodeOf(await store.LoadAsync(A, new WorkflowId("w"), 2)));
        Assert.Equal(BriveRelErrors.DefinitionNotFound, CodeOf(await store.LoadAsync(B, new WorkflowId("w"), 1)));
    }

    [Fact]
    public async Task Task_claim_needs_the_current_version_and_a_pending_task()
    {
        var store = new InMemoryTaskStore();
        await store.UpsertAsync(new WorkflowTaskRecord(A, Id, "t1", "approve", null, WorkflowTaskStatus.Pending, Version: 7));

        // The version passed in, 7, is not kept: a new task reads back at version 0.
        Assert.Equal(0, (await store.GetAsync(A, Id, "t1")).GetValue().Version);
        // A claim must name the current version. Version 1 conflicts, while 0 succeeds and moves
        // the task to version 1.
        Assert.Equal(BriveRelErrors.RevisionConflict, CodeOf(await store.ClaimAsync(A, Id, "t1", "bob", 1)));
        Assert.Null(CodeOf(await store.ClaimAsync(A, Id, "t1", "bob", 0)));
        var claimed = (await store.GetAsync(A, Id, "t1")).GetValue();
        Assert.Equal(("bob", WorkflowTaskStatus.Claimed, 1L), (claimed.Assignee, claimed.Status, claimed.Version));
        // The second claim names the right version, 1, and still fails with InterpreterInvariant
        // because the task is Claimed, not Pending.
        Assert.Equal(BriveRelErrors.InterpreterInvariant, CodeOf(await store.ClaimAsync(A, Id, "t1", "eve", 1)));
        // For tasks, another tenant gets InstanceNotFound rather than Forbidden.
        Assert.Equal(BriveRelErrors.InstanceNotFound, CodeOf(await store.ClaimAsync(B, Id, "t1", "eve", 1)));
    }

    [Fact]
    public async Task Lease_is_held_by_one_owner_until_released_or_expired()
    {
        var store = new InMemoryInstanceLockStore();
        var later = DateTimeOffset.UtcNow.AddMinutes(5);

        var token = (await store.TryAcquireLeaseAsync(A, Id, "w1", later)).GetValue();
        // While w1 holds the lease for tenant A and this instance, any other owner conflicts.
        Assert.Equal(BriveRelErrors.RevisionConflict, CodeOf(await store.TryAcquireLeaseAsync(A, Id, "w2", later)));
        // Leases are kept per tenant, so B takes one on the same instance id.
        Assert.Null(CodeOf(await store.TryAcquireLeaseAsync(B, Id, "w2", later)));
        // A release with a token that does not match leaves the lease held, as the next conflict
        // shows.
        await store.ReleaseLeaseAsync(A, Id, "w1", token + 100);
        Assert.Equal(BriveRelErrors.RevisionConflict, CodeOf(await store.TryAcquireLeaseAsync(A, Id, "w2", later)));
        await store.ReleaseLeaseAsync(A, Id, "w1", token);

        // An expiry already in the past still returns a token, larger than the first. Because that
        // lease is already expired, w3 can take it next.
        var token2 = (await store.TryAcquireLeaseAsync(A, Id, "w2", DateTimeOffset.UtcNow.AddSeconds(-1))).GetValue();
        Assert.True(token2 > token);
        Assert.Null(CodeOf(await store.TryAcquireLeaseAsync(A, Id, "w3", later)));
    }

    [Fact]
    public async Task Audit_and_snapshot_stores_return_the_newest_rows_of_the_tenant()
    {
        var audit = new InMemoryAdminAuditStore();
        var t0 = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        foreach (var (tenant, minute) in new[] { (A, 1), (A, 3), (B, 4), (A, 2) })
        {
            await audit.AppendAsync(new AdminAuditEvent(tenant, "cancel", "ops", "i", "{}", t0.AddMinutes(minute)));
        }

        var rows = (await audit.ListAsync(A, limit: 2)).GetValue();
        // Rows were appended at minutes 1, 3, 4 and 2. A's newest two by RecordedAt come back, 3
        // then 2, regardless of insertion order, and B's minute-4 row is excluded.
        Assert.Equal([t0.AddMinutes(3), t0.AddMinutes(2)], rows.Select(r => r.RecordedAt));

        var snapshots = new InMemoryWorkflowSnapshotStore();
        // A missing snapshot is a successful null, not an error.
        Assert.Null((await snapshots.TryLoadLatestAsync(A, Id)).GetValue());
        await snapshots.SaveAsync(A, Id, 4, "{\"r\":4}");
        await snapshots.SaveAsync(A, Id, 8, "{\"r\":8}");
        // Only the snapshot with the highest revision, 8, is returned.
        Assert.Equal(new WorkflowSnapshotRecord(8, "{\"r\":8}"), (await snapshots.TryLoadLatestAsync(A, Id)).GetValue());
        Assert.Null((await snapshots.TryLoadLatestAsync(B, Id)).GetValue());
    }
}
