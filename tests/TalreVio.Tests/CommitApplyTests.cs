/*
 * Commits batched writes to two tables in a temporary store, then checks the visible rows, the
 * committed physical row count, and what is still there after a checkpoint and a reopen. The Nums
 * table has an Int32 Id key and an Int32 Val. The Telemetry table has Id, SessionId, SortKey and
 * Payload fields and one index over SessionId. CheckpointedNums seeds keys 0..2 with Val 10..12,
 * checkpoints, and returns a reopened handle, so later writes land on checkpointed data. The Ok
 * helpers turn any error result into an assertion failure, and ReadNums returns rows keyed and
 * ordered by Id.
 */
using System.Collections.Immutable;
using TalreVio;
using ValmeDor;

namespace TalreVio.Tests;

/// <summary>
/// How a commit applies the batched paths of a transaction (whole-table replace, Val column batches, range
/// deletes, telemetry payload batches) to the row counts, the next checkpoint and the visible rows.
/// </summary>
public sealed class CommitApplyTests : IDisposable
{
    /// <summary>
    /// Table names used by every call below; they must match the type names given in Schema.
    /// </summary>
    private const string Nums = "Nums";
    private const string Telemetry = "Telemetry";
    /// <summary>
    /// xUnit builds one class instance per test, so each test gets its own directory and its own
    /// store.mdb.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("talrevio-commit-tests-").FullName;

    private string PrimaryPath => Path.Combine(_dir, "store.mdb");

    /// <summary>
    /// The recursive delete removes everything the store created in the directory, not only
    /// store.mdb.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// The last argument of each field descriptor is its ordinal, and index sort fields refer to
    /// these ordinals; the Telemetry index sorts on ordinal 1, SessionId, ascending.
    /// </summary>
    private static ImmutableArray<LorrovexTypeDescriptor> Schema() =>
    [
        new LorrovexTypeDescriptor(
            Nums,
            1,
            [
                new LorrovexFieldDescriptor("Id", ValmeDorType.Int32, LorrovexFieldFlags.PrimaryKey, 0),
                new LorrovexFieldDescriptor("Val", ValmeDorType.Int32, LorrovexFieldFlags.None, 1),
            ]),
        new LorrovexTypeDescriptor(
            Telemetry,
            1,
            [
                new LorrovexFieldDescriptor("Id", ValmeDorType.Int32, LorrovexFieldFlags.PrimaryKey, 0),
                new LorrovexFieldDescriptor("SessionId", ValmeDorType.Int32, LorrovexFieldFlags.None, 1),
                new LorrovexFieldDescriptor("SortKey", ValmeDorType.Int64, LorrovexFieldFlags.None, 2),
                new LorrovexFieldDescriptor("Payload", ValmeDorType.Utf8String, LorrovexFieldFlags.None, 3),
            ],
            [new LorrovexIndexDescriptor(false, [new LorrovexIndexSortField(1, LorrovexIndexSortDirection.Ascending)])]),
    ];

    /// <summary>
    /// The message string is built before Assert.False runs, even on success, when error is null;
    /// the ?. operators keep that from throwing.
    /// </summary>
    private static T Ok<T>(Robotico.Result.Result<T> result)
    {
        Assert.False(result.IsError(out var error), $"{error?.Code}: {error?.Message}");
        return result.GetValue();
    }

    private static void Ok(Robotico.Result.Result result) =>
        Assert.False(result.IsError(out var error), $"{error?.Code}: {error?.Message}");

    /// <summary>
    /// Deferred is the default, and tests pass Eager explicitly, so both hydration modes of a
    /// reopened store get exercised.
    /// </summary>
    private LorrovexLiveDatabase Open(LorrovexPrimaryHydrationMode hydration = LorrovexPrimaryHydrationMode.Deferred) =>
        Ok(LorrovexLiveDatabaseFactory.TryOpenLive(new LorrovexLiveOpenOptions(PrimaryPath, PrimaryHydrationMode: hydration)));

    /// <summary>Creates the store with Nums (0, 10), (1, 11), (2, 12), checkpoints it and opens it again.</summary>
    private LorrovexLiveDatabase CheckpointedNums(LorrovexPrimaryHydrationMode hydration = LorrovexPrimaryHydrationMode.Deferred)
    {
        // The creating handle sits in a using block so it is disposed before Open reopens the same
        // path.
        using (var db = Ok(LorrovexLiveDatabaseFactory.TryCreateLive(
                   new LorrovexCreateLiveOptions(PrimaryPath, Schema(), LorrovexDataLayoutKind.SlabV2))))
        {
            using (var tx = Ok(db.TryBeginWriteTransaction()))
            {
                Assert.Equal(3, Ok(tx.TryInsertInt32Rows(Nums, [[0, 10], [1, 11], [2, 12]])));
                Ok(tx.Commit());
            }

            // Checkpointing here means the seed rows are already in checkpointed state before any
            // test writes to them.
            Ok(db.TryCheckpoint(new LorrovexCheckpointOptions()));
        }

        return Open(hydration);
    }

    private static SortedDictionary<int, int> ReadNums(LorrovexLiveDatabase db)
    {
        using var snapshot = Ok(db.TryBeginReadSnapshot());
        // ToDictionary throws on a repeated Id, so a row that shows up twice in the snapshot fails
        // the test instead of being hidden.
        return new(snapshot.MaterializeRows(Nums).ToDictionary(r => r.Cells[0].GetInt32(), r => r.Cells[1].GetInt32()));
    }

    [Fact]
    public void A_whole_table_replace_keeps_the_committed_row_count()
    {
        using var db = CheckpointedNums();
        using (var tx = Ok(db.TryBeginWriteTransaction()))
        {
            // The half-open range [0, 3) covers keys 0, 1 and 2, so it deletes all three rows; the
            // flat insert that follows puts back the same keys as (Id, Val) pairs.
            Assert.Equal(3, Ok(tx.TryDeleteInt32PrimaryKeyHalfOpenRange(Nums, 0, 3)));
            Assert.Equal(3, Ok(tx.TryInsertInt32RowsFlat(Nums, [0, 20, 1, 21, 2, 22], 2, 3)));
            Ok(tx.Commit());
        }

        Assert.Equal([20, 21, 22], ReadNums(db).Values);
        // The count is 3, not 6, so the three deleted row versions are not counted next to their
        // three replacements.
        Assert.Equal(3L, Ok(((ILorrovexEngineReadSession)db).TryGetCommittedPhysicalRowCountUnderReadLock(Nums)));
    }

    [Fact]
    public void A_val_column_delta_and_a_range_delete_survive_the_next_checkpoint()
    {
        using (var db = CheckpointedNums(LorrovexPrimaryHydrationMode.Eager))
        {
            using (var tx = Ok(db.TryBeginWriteTransaction()))
            {
                // Adds 5 to every Val in place: 10, 11, 12 become 15, 16, 17, and the call reports
                // three rows touched.
                Assert.Equal(3, Ok(tx.TryAddInt32ValColumnDeltaInPlace(Nums, 5)));
                Ok(tx.Commit());
            }

            // The checkpoint comes before the handle is disposed, so the delta has to survive the
            // reopen below as checkpointed data.
            Ok(db.TryCheckpoint(new LorrovexCheckpointOptions()));
        }

        using (var db = Open(LorrovexPrimaryHydrationMode.Eager))
        {
            Assert.Equal([15, 16, 17], ReadNums(db).Values);
            using (var tx = Ok(db.TryBeginWriteTransaction()))
            {
                // The range [2, 3) holds only key 2, so exactly one row goes.
                Assert.Equal(1, Ok(tx.TryDeleteInt32PrimaryKeyHalfOpenRange(Nums, 2, 3)));
                Ok(tx.Commit());
            }

            Ok(db.TryCheckpoint(new LorrovexCheckpointOptions()));
        }

        // This reopen uses the default Deferred mode, so the checkpointed deletion is read back
        // through the other hydration mode.
        using var reopened = Open();
        Assert.Equal([0, 1], ReadNums(reopened).Keys);
    }

    [Fact]
    public void A_row_deleted_after_an_in_place_session_replace_stays_deleted()
    {
        using var db = Ok(LorrovexLiveDatabaseFactory.TryCreateLive(
            new LorrovexCreateLiveOptions(PrimaryPath, Schema(), LorrovexDataLayoutKind.SlabV2)));
        using (var tx = Ok(db.TryBeginWriteTransaction()))
        {
            // All three rows share SessionId 7, and each has a SortKey equal to its Id and the
            // payload "old".
            for (var id = 0; id < 3; id++)
                Ok(tx.TryInsertRow(Telemetry, [LorrovexCellValue.Int32(id), LorrovexCellValue.Int32(7), LorrovexCellValue.Int64(id), LorrovexCellValue.Utf8String("old")]));
            Ok(tx.Commit());
        }

        using (var tx = Ok(db.TryBeginWriteTransaction()))
        {
            Assert.Equal((3, 3), Ok(tx.TryReplaceTelemetrySession(7, 0, 3)));
            // The delete is staged after the session replace in the same transaction; the replace
            // must not bring row 1 back.
            Ok(tx.TryDeleteRow(Telemetry, LorrovexCellValue.Int32(1)));
            Ok(tx.Commit());
        }

        using var snapshot = Ok(db.TryBeginReadSnapshot());
        // Order() is applied because the order in which rows come out is not part of the check.
        Assert.Equal([0, 2], snapshot.MaterializeRows(Telemetry).Select(r => r.Cells[0].GetInt32()).Order());
    }

    [Fact]
    public void An_older_snapshot_keeps_its_rows_across_val_column_and_telemetry_batches()
    {
        using var db = Ok(LorrovexLiveDatabaseFactory.TryCreateLive(
            new LorrovexCreateLiveOptions(PrimaryPath, Schema(), LorrovexDataLayoutKind.SlabV2)));
        using (var tx = Ok(db.TryBeginWriteTransaction()))
        {
            Assert.Equal(2, Ok(tx.TryInsertInt32Rows(Nums, [[0, 10], [1, 11]])));
            for (var id = 0; id < 3; id++)
                Ok(tx.TryInsertRow(Telemetry, [LorrovexCellValue.Int32(id), LorrovexCellValue.Int32(7), LorrovexCellValue.Int64(id), LorrovexCellValue.Utf8String("old")]));
            Ok(tx.Commit());
        }

        // The older snapshot is taken before any of the three commits below and stays open through
        // all of them.
        using var older = Ok(db.TryBeginReadSnapshot());
        using (var tx = Ok(db.TryBeginWriteTransaction()))
        {
            Assert.Equal(2, Ok(tx.TryAddInt32ValColumnDeltaInPlace(Nums, 5)));
            Ok(tx.Commit());
        }

        Assert.Equal([15, 16], ReadNums(db).Values);
        using (var tx = Ok(db.TryBeginWriteTransaction()))
        {
            // The Val column is written per key in key order: key 0 gets 7 and key 1 gets 17,
            // overwriting the 15 and 16 from the delta.
            Assert.Equal(2, Ok(tx.TryUpdateInt32ValColumnInPlace(Nums, [7, 17])));
            Ok(tx.Commit());
        }

        using (var tx = Ok(db.TryBeginWriteTransaction()))
        {
            Assert.Equal((3, 3), Ok(tx.TryReplaceTelemetrySession(7, 0, 3)));
            Ok(tx.Commit());
        }

        Assert.Equal([7, 17], ReadNums(db).Values);
        // The older snapshot still shows the original Val values, even though in-place delta,
        // column update and session replace have all been committed since.
        Assert.Equal([(0, 10), (1, 11)], older.MaterializeRows(Nums).Select(r => (r.Cells[0].GetInt32(), r.Cells[1].GetInt32())).Order());
        Assert.Equal(["old", "old", "old"], older.MaterializeRows(Telemetry).Select(r => r.Cells[3].GetUtf8String()));
        using var latest = Ok(db.TryBeginReadSnapshot());
        // After the session replace the latest snapshot still holds the three Telemetry ids.
        Assert.Equal([0, 1, 2], latest.MaterializeRows(Telemetry).Select(r => r.Cells[0].GetInt32()).Order());
    }
}
