/*
 * Tests a single-file table store through LorrovexLiveDatabaseFactory. Rows are written in write
 * transactions, kept as frames in a WAL file beside the primary, and read through read snapshots.
 * Checkpoints move committed rows into the primary file and cut the WAL back to 16 bytes;
 * reopening replays whatever frames the WAL still holds. Helpers build a three-table schema,
 * create or open the database at one path in a per-test temporary directory, commit rows, and read
 * a table into a sorted map.
 */
using System.Collections.Immutable;
using TalreVio;
using TalreVio.Ram;
using TalreVio.Security;
using ValmeDor;

namespace TalreVio.Tests;

/// <summary>
/// A table store on a temporary file, driven through <see cref="LorrovexLiveDatabaseFactory"/> the way the
/// persistence adapter uses it.
/// </summary>
public sealed class LiveDatabaseTests : IDisposable
{
    /// <summary>
    /// Table names used in the schema and in every read and write call.
    /// </summary>
    private const string Item = "Item";
    private const string Indexed = "Indexed";
    private const string Nums = "Nums";
    private readonly string _dir = Directory.CreateTempSubdirectory("talrevio-tests-").FullName;

    /// <summary>
    /// The WAL path is the primary path with a suffix appended; tests read its bytes and its length
    /// directly.
    /// </summary>
    private string PrimaryPath => Path.Combine(_dir, "store.mdb");

    private string WalPath => PrimaryPath + ".lorrovex.wal";

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Item and Indexed share fields at ordinals 0 to 2, with Id as the primary key. Only Indexed
    /// has a secondary index, ascending on ordinal 1 (Group), so the same reads and deletes can be
    /// compared with and without an index. Nums holds two Int32 fields for the Int32-specific
    /// calls.
    /// </summary>
    private static ImmutableArray<LorrovexTypeDescriptor> Schema() =>
    [
        new LorrovexTypeDescriptor(
            Item,
            1,
            [
                new LorrovexFieldDescriptor("Id", ValmeDorType.Utf8String, LorrovexFieldFlags.PrimaryKey, 0),
                new LorrovexFieldDescriptor("Group", ValmeDorType.Utf8String, LorrovexFieldFlags.None, 1),
                new LorrovexFieldDescriptor("Qty", ValmeDorType.UInt64, LorrovexFieldFlags.None, 2),
            ],
            ImmutableArray<LorrovexIndexDescriptor>.Empty,
            false),
        new LorrovexTypeDescriptor(
            Indexed,
            1,
            [
                new LorrovexFieldDescriptor("Id", ValmeDorType.Utf8String, LorrovexFieldFlags.PrimaryKey, 0),
                new LorrovexFieldDescriptor("Group", ValmeDorType.Utf8String, LorrovexFieldFlags.None, 1),
                new LorrovexFieldDescriptor("Qty", ValmeDorType.UInt64, LorrovexFieldFlags.None, 2),
            ],
            [new LorrovexIndexDescriptor(false, [new LorrovexIndexSortField(1, LorrovexIndexSortDirection.Ascending)])]),
        new LorrovexTypeDescriptor(
            Nums,
            1,
            [
                new LorrovexFieldDescriptor("Id", ValmeDorType.Int32, LorrovexFieldFlags.PrimaryKey, 0),
                new LorrovexFieldDescriptor("Val", ValmeDorType.Int32, LorrovexFieldFlags.None, 1),
            ]),
    ];

    /// <summary>
    /// Cells in field-ordinal order: Id, Group, Qty.
    /// </summary>
    private static ImmutableArray<LorrovexCellValue> Row(string id, string group, ulong qty) =>
        [LorrovexCellValue.Utf8String(id), LorrovexCellValue.Utf8String(group), LorrovexCellValue.UInt64(qty)];

    private LorrovexLiveDatabase Create(
        LorrovexPrimaryHydrationMode hydration = LorrovexPrimaryHydrationMode.Deferred,
        LorrovexSlabCompressionKind compression = LorrovexSlabCompressionKind.None,
        LorrovexEncryptionAtRestOptions? encryption = null,
        LorrovexRamPersistencePlan? ram = null)
    {
        // Passing a RAM persistence plan switches the WAL to Throughput durability; every other
        // test runs with Strict durability.
        var created = LorrovexLiveDatabaseFactory.TryCreateLive(new LorrovexCreateLiveOptions(
            PrimaryPath,
            Schema(),
            LorrovexDataLayoutKind.SlabV2,
            WalDurability: ram is null ? LorrovexWalDurabilityMode.Strict : LorrovexWalDurabilityMode.Throughput,
            RamPersistence: ram,
            EncryptionAtRest: encryption,
            SlabCompression: compression,
            PrimaryHydrationMode: hydration));
        Assert.False(created.IsError(out var error), $"{error?.Code}: {error?.Message}");
        return created.GetValue();
    }

    private LorrovexLiveDatabase Open(LorrovexPrimaryHydrationMode hydration = LorrovexPrimaryHydrationMode.Deferred)
    {
        // Opening takes no schema, because the tables come from the existing file. Only hydration
        // can be set here, so the encryption test calls the factory directly.
        var opened = LorrovexLiveDatabaseFactory.TryOpenLive(
            new LorrovexLiveOpenOptions(PrimaryPath, PrimaryHydrationMode: hydration));
        Assert.False(opened.IsError(out var error), $"{error?.Code}: {error?.Message}");
        return opened.GetValue();
    }

    private static void Commit(LorrovexLiveDatabase db, params ImmutableArray<LorrovexCellValue>[] rows) =>
        Commit(db, Item, rows);

    /// <summary>
    /// Runs one write transaction per call: all rows are inserted, then committed. An insert error
    /// fails the test before commit, and the using disposes the transaction either way.
    /// </summary>
    private static void Commit(LorrovexLiveDatabase db, string type, params ImmutableArray<LorrovexCellValue>[] rows)
    {
        using var tx = db.TryBeginWriteTransaction().GetValue();
        foreach (var row in rows)
            Assert.False(tx.TryInsertRow(type, row).IsError(out var error), $"{error?.Code}: {error?.Message}");
        Assert.False(tx.Commit().IsError(out var commitError), $"{commitError?.Code}: {commitError?.Message}");
    }

    /// <summary>
    /// Reads a table into a map keyed by Id with ordinal ordering, so key lists compare in a fixed
    /// order. Add throws if two visible rows share an Id, which also fails the test. Only suits
    /// tables shaped like Item: string, string, UInt64.
    /// </summary>
    private static SortedDictionary<string, (string Group, ulong Qty)> ReadAll(LorrovexLiveDatabase db, string type = Item)
    {
        // Each call opens a fresh snapshot, so it sees every commit made before it.
        using var snapshot = db.TryBeginReadSnapshot().GetValue();
        var all = new SortedDictionary<string, (string, ulong)>(StringComparer.Ordinal);
        foreach (var row in snapshot.MaterializeRows(type))
            all.Add(row.Cells[0].GetUtf8String(), (row.Cells[1].GetUtf8String(), row.Cells[2].GetUInt64()));
        return all;
    }

    private static string? ErrorCode<T>(Robotico.Result.Result<T> result) =>
        result.IsError(out var error) ? error.Code : null;

    [Fact]
    public void Create_insert_update_delete_commit_then_read_by_primary_key()
    {
        using var db = Create();
        Commit(db, Row("a", "g1", 1), Row("b", "g1", 2), Row("c", "g2", 3));

        using (var tx = db.TryBeginWriteTransaction().GetValue())
        {
            Assert.True(tx.TryUpdateRowInPlace(Item, Row("a", "g2", 10)).IsSuccess());
            Assert.True(tx.TryDeleteRow(Item, LorrovexCellValue.Utf8String("b")).IsSuccess());
            Assert.True(tx.Commit().IsSuccess());
        }

        using var snapshot = db.TryBeginReadSnapshot().GetValue();
        var a = snapshot.TryReadRowByPrimaryKey(Item, LorrovexCellValue.Utf8String("a")).GetValue();
        Assert.Equal("g2", a.Cells[1].GetUtf8String());
        Assert.Equal(10UL, a.Cells[2].GetUInt64());
        // A deleted key and a key never written give the same MDB_ROW_NOT_FOUND code.
        Assert.Equal("MDB_ROW_NOT_FOUND", ErrorCode(snapshot.TryReadRowByPrimaryKey(Item, LorrovexCellValue.Utf8String("b"))));
        Assert.Equal("MDB_ROW_NOT_FOUND", ErrorCode(snapshot.TryReadRowByPrimaryKey(Item, LorrovexCellValue.Utf8String("zz"))));
        // Sorted with Order() because the row order from MaterializeRows is not asserted.
        Assert.Equal(["a", "c"], snapshot.MaterializeRows(Item).Select(r => r.Cells[0].GetUtf8String()).Order());
    }

    [Fact]
    public void Row_batches_keep_only_filter_matches_and_respect_the_batch_size()
    {
        using var db = Create();
        // Group g1 has rows a, c and d.
        Commit(db, Row("a", "g1", 1), Row("b", "g2", 2), Row("c", "g1", 3), Row("d", "g1", 4), Row("e", "g2", 5));

        using var snapshot = db.TryBeginReadSnapshot().GetValue();
        // Field ordinal 1 must equal g1. With at most 2 rows per batch, the three matches arrive
        // as batches of 2 and 1.
        var batches = snapshot.TryEnumerateRowBatches(
            Item,
            new LorrovexRowStreamOptions(maxRowsPerBatch: 2),
            new LorrovexRowFilterSpec(1, LorrovexCellValue.Utf8String("g1"))).GetValue().ToList();

        Assert.Equal([2, 1], batches.Select(b => b.Rows.Length));
        Assert.Equal(["a", "c", "d"], batches.SelectMany(b => b.Rows).Select(r => r.Cells[0].GetUtf8String()).Order());
        // With default options and no filter, all five rows are returned.
        Assert.Equal(5, snapshot.TryEnumerateRowBatches(Item, new LorrovexRowStreamOptions()).GetValue().Sum(b => b.Rows.Length));
        // A filter whose value kind does not match its field is refused instead of matching nothing.
        Assert.Equal("MDB_PREDICATE_WIRE", ErrorCode(snapshot.TryEnumerateRowBatches(
            Item, new LorrovexRowStreamOptions(), new LorrovexRowFilterSpec(2, LorrovexCellValue.Utf8String("g1")))));
    }

    [Fact]
    public void A_snapshot_keeps_reading_the_state_it_began_with()
    {
        using var db = Create();
        Commit(db, Row("a", "g1", 1));
        // Begun after the first commit, so it must not see b.
        using var before = db.TryBeginReadSnapshot().GetValue();
        Commit(db, Row("b", "g1", 2));

        Assert.Single(before.MaterializeRows(Item));
        Assert.Equal("MDB_ROW_NOT_FOUND", ErrorCode(before.TryReadRowByPrimaryKey(Item, LorrovexCellValue.Utf8String("b"))));
        // A new read sees both rows.
        Assert.Equal(2, ReadAll(db).Count);
    }

    [Fact]
    public void Reopen_replays_committed_wal_frames()
    {
        // Disposal without a checkpoint leaves both commits only as WAL frames.
        using (var db = Create())
        {
            Commit(db, Row("a", "g1", 1), Row("b", "g2", 2));
            using var tx = db.TryBeginWriteTransaction().GetValue();
            Assert.True(tx.TryUpdateRowInPlace(Item, Row("b", "g2", 20)).IsSuccess());
            Assert.True(tx.Commit().IsSuccess());
        }

        using var reopened = Open();
        var rows = ReadAll(reopened);
        Assert.Equal(["a", "b"], rows.Keys);
        // Qty 20 comes from the later update frame, so replay applies frames in commit order.
        Assert.Equal(20UL, rows["b"].Qty);
    }

    [Fact]
    public void A_torn_wal_tail_is_cut_at_open_and_later_commits_survive()
    {
        using (var db = Create())
            Commit(db, Row("a", "g1", 1));

        // A crash mid-append leaves a partial frame after the last committed one.
        var frames = File.ReadAllBytes(WalPath);
        // Offset 16 skips the leading 16 bytes, the size a checkpointed WAL keeps in the
        // checkpoint test. Up to 24 bytes from the start of the committed frame are appended after
        // it, and Math.Min keeps the slice inside a file shorter than 40 bytes.
        using (var wal = new FileStream(WalPath, FileMode.Append))
            wal.Write(frames.AsSpan(16, Math.Min(24, frames.Length - 16)));

        using (var db = Open())
        {
            // Open ignores the fragment and reads only a. A new commit then follows on the same
            // file.
            Assert.Equal(["a"], ReadAll(db).Keys);
            Commit(db, Row("b", "g1", 2));
        }

        using var reopened = Open();
        // The frame written after the cut replays on the next open as well.
        Assert.Equal(["a", "b"], ReadAll(reopened).Keys);
    }

    [Theory]
    [InlineData(LorrovexPrimaryHydrationMode.Deferred, LorrovexSlabCompressionKind.None)]
    [InlineData(LorrovexPrimaryHydrationMode.Eager, LorrovexSlabCompressionKind.None)]
    [InlineData(LorrovexPrimaryHydrationMode.Deferred, LorrovexSlabCompressionKind.BrotliSegment)]
    public void Checkpoint_moves_rows_into_the_primary_and_reopen_reads_them(
        LorrovexPrimaryHydrationMode hydration,
        LorrovexSlabCompressionKind compression)
    {
        // Each case varies how primary rows are hydrated and whether slabs are compressed; every
        // assert below must hold for all three cases.
        using (var db = Create(hydration, compression))
        {
            Commit(db, Row("a", "g1", 1), Row("b", "g2", 2), Row("c", "g1", 3));
            using (db.TryBeginReadSnapshot().GetValue())
            {
                // A checkpoint is refused with MDB_CHECKPOINT_ACTIVE_READERS while a read snapshot
                // is open.
                Assert.Equal("MDB_CHECKPOINT_ACTIVE_READERS", ErrorCode(db.TryCheckpoint(new LorrovexCheckpointOptions())));
            }

            Assert.True(db.TryCheckpoint(new LorrovexCheckpointOptions()).IsSuccess());
            // Once no snapshot is open the checkpoint runs and the WAL is cut to 16 bytes, its
            // size with no frames.
            Assert.Equal(16, new FileInfo(WalPath).Length);
            // The rows are now read from the primary.
            Assert.Equal(["a", "b", "c"], ReadAll(db).Keys);

            // These changes go to the WAL on top of the checkpointed primary.
            using var tx = db.TryBeginWriteTransaction().GetValue();
            Assert.True(tx.TryDeleteRow(Item, LorrovexCellValue.Utf8String("a")).IsSuccess());
            Assert.True(tx.TryUpdateRowInPlace(Item, Row("c", "g3", 30)).IsSuccess());
            Assert.True(tx.TryInsertRow(Item, Row("d", "g1", 4)).IsSuccess());
            Assert.True(tx.Commit().IsSuccess());
        }

        // With the same hydration mode, the reopen must merge primary rows with WAL frames: a
        // deleted, c updated, d added.
        using var reopened = Open(hydration);
        var rows = ReadAll(reopened);
        Assert.Equal(["b", "c", "d"], rows.Keys);
        Assert.Equal(("g3", 30UL), rows["c"]);
        using var snapshot = reopened.TryBeginReadSnapshot().GetValue();
        // The point lookup finds b, which exists only in the primary.
        Assert.Equal("g2", snapshot.TryReadRowByPrimaryKey(Item, LorrovexCellValue.Utf8String("b")).GetValue().Cells[1].GetUtf8String());
    }

    [Fact]
    public void Inserting_a_key_that_has_a_visible_row_fails_so_upserts_fall_back_to_update()
    {
        using (var db = Create())
        {
            Commit(db, Row("a", "g1", 1));

            using (var tx = db.TryBeginWriteTransaction().GetValue())
            {
                // The insert fails while a is visible, and an update of the same key succeeds in
                // the same transaction.
                Assert.False(tx.TryInsertRow(Item, Row("a", "g1", 2)).IsSuccess());
                Assert.True(tx.TryUpdateRowInPlace(Item, Row("a", "g1", 2)).IsSuccess());
                Assert.True(tx.Commit().IsSuccess());
            }

            Assert.Equal(2UL, Assert.Single(ReadAll(db)).Value.Qty);

            // Once the row is deleted the key is free again.
            using (var tx = db.TryBeginWriteTransaction().GetValue())
            {
                Assert.True(tx.TryDeleteRow(Item, LorrovexCellValue.Utf8String("a")).IsSuccess());
                Assert.True(tx.Commit().IsSuccess());
            }

            // After the delete, inserting a succeeds again, with new values.
            Commit(db, Row("a", "g9", 9));
            Assert.Equal(("g9", 9UL), Assert.Single(ReadAll(db)).Value);
            // The checkpoint writes a's final version into the primary before the reopen.
            Assert.True(db.TryCheckpoint(new LorrovexCheckpointOptions()).IsSuccess());
        }

        // Rows that come back from the primary file, not yet decoded, still hold their keys.
        using var reopened = Open();
        // The transaction is disposed without Commit, so the failed insert leaves nothing behind.
        using (var tx = reopened.TryBeginWriteTransaction().GetValue())
            Assert.False(tx.TryInsertRow(Item, Row("a", "g0", 0)).IsSuccess());
        Assert.Equal(("g9", 9UL), Assert.Single(ReadAll(reopened)).Value);
    }

    [Fact]
    public void An_aborted_transaction_leaves_nothing_behind_even_after_reopen()
    {
        using (var db = Create())
        {
            Commit(db, Row("a", "g1", 1));
            using (var tx = db.TryBeginWriteTransaction().GetValue())
            {
                Assert.True(tx.TryInsertRow(Item, Row("b", "g1", 2)).IsSuccess());
                Assert.True(tx.TryUpdateRowInPlace(Item, Row("a", "g1", 100)).IsSuccess());
                // An explicit Abort discards both the insert of b and the update of a.
                Assert.True(tx.Abort().IsSuccess());
            }

            // Disposed without Commit, this transaction discards c in the same way.
            using (var tx = db.TryBeginWriteTransaction().GetValue())
                Assert.True(tx.TryInsertRow(Item, Row("c", "g1", 3)).IsSuccess());

            // Only a at its original Qty of 1 remains.
            Assert.Equal([("a", 1UL)], ReadAll(db).Select(kv => (kv.Key, kv.Value.Qty)));
        }

        using var reopened = Open();
        // Nothing from either uncommitted transaction is replayed on reopen.
        Assert.Equal([("a", 1UL)], ReadAll(reopened).Select(kv => (kv.Key, kv.Value.Qty)));
    }

    [Fact]
    public void Index_seek_finds_a_group_and_bulk_delete_by_index_prefix_or_scan_removes_it_for_good()
    {
        using (var db = Create())
        {
            // Both tables get the same kind of rows; only Indexed has the Group index.
            Commit(db, Indexed, Row("a", "g1", 1), Row("b", "g2", 2), Row("c", "g1", 3), Row("d", "g3", 4));
            Commit(db, Row("a", "g1", 1), Row("b", "g2", 2), Row("c", "g1", 3));
            var inGroup = LorrovexCellValue.Utf8String("g1");
            // Equality binding on field ordinal 1 to g1.
            var g1 = new LorrovexIndexSeekSpec([new LorrovexIndexEqualityBinding(1, inGroup)], null);
            using (var snapshot = db.TryBeginReadSnapshot().GetValue())
            {
                // The index seek is called through ILorrovexEngineReadSession, which the database
                // implements, and reads at the snapshot's transaction id.
                var found = ((ILorrovexEngineReadSession)db).TryEnumerateRowBatchesForSnapshotWithIndexSeek(
                    snapshot.SnapshotTxnId, Indexed, g1, new LorrovexRowStreamOptions()).GetValue();
                Assert.Equal(["a", "c"], found.SelectMany(b => b.Rows).Select(r => r.Cells[0].GetUtf8String()).Order());
            }

            using var tx = db.TryBeginWriteTransaction().GetValue();
            // The delete on Indexed removes a and c, the two g1 rows.
            Assert.Equal(2, tx.TryBulkDeleteRowsWhere(new LorrovexBulkDeletePredicate(Indexed, 1, inGroup)).GetValue());
            // Without an index the rows are found by a scan and deleted by key, in the same transaction.
            Assert.Equal(2, tx.TryBulkDeleteRowsWhere(new LorrovexBulkDeletePredicate(Item, 1, inGroup)).GetValue());
            Assert.True(tx.Commit().IsSuccess());
        }

        using var reopened = Open();
        // Indexed keeps b and d and Item keeps b, so both deletes were committed and persisted.
        Assert.Equal(["b", "d"], ReadAll(reopened, Indexed).Keys);
        Assert.Equal(["b"], ReadAll(reopened).Keys);
    }

    [Theory]
    [InlineData(300)]
    [InlineData(600)]
    public void A_long_indexed_value_commits_checkpoints_and_is_bulk_deleted_by_its_index(int length)
    {
        // The 300- or 600-character Group cell is built once and used both to insert and to bulk
        // delete.
        var group = LorrovexCellValue.Utf8String(new string('g', length));
        using (var db = Create())
        {
            Commit(db, Indexed, [LorrovexCellValue.Utf8String("a"), group, LorrovexCellValue.UInt64(1)], Row("b", "g2", 2));
            // The checkpoint runs before the delete, so the delete must find a row that now lives
            // in the primary.
            Assert.True(db.TryCheckpoint(new LorrovexCheckpointOptions()).IsSuccess());
            using var tx = db.TryBeginWriteTransaction().GetValue();
            // Only a carries the long value.
            Assert.Equal(1, tx.TryBulkDeleteRowsWhere(new LorrovexBulkDeletePredicate(Indexed, 1, group)).GetValue());
            Assert.True(tx.Commit().IsSuccess());
        }

        using var reopened = Open();
        Assert.Equal(["b"], ReadAll(reopened, Indexed).Keys);
    }

    [Fact]
    public void Int32_batches_insert_update_and_delete_and_the_int32_sums_and_counts_follow_them()
    {
        // The RAM plan selects Throughput WAL durability in Create.
        using (var db = Create(ram: LorrovexRamPersistencePlan.CreateDefaultForDevelopment()))
        {
            using (var ingest = db.TryBeginVolatileIngestSession(Nums).GetValue())
            {
                // Caps the WAL bytes written per batch insert at 4096.
                var capped = new LorrovexBulkInsertOptions(MaxWalBytesPerBatchInsert: 4096);
                // Each inner array is a row of key and value; all three are appended.
                Assert.Equal(3, ingest.TryAppendInt32Rows([[1, 10], [2, 20], [3, 30]], capped).GetValue());
                Assert.True(ingest.CommitVolatile().IsSuccess());
            }

            using (var tx = db.TryBeginWriteTransaction().GetValue())
            {
                // Rows 4 and 5 are added through an ordinary write transaction.
                Assert.Equal(2, tx.TryInsertInt32Rows(Nums, [[4, 40], [5, 50]]).GetValue());
                Assert.True(tx.Commit().IsSuccess());
            }

            using (var tx = db.TryBeginWriteTransaction().GetValue())
            {
                // Rows are matched by their first cell, the key: 1 becomes 11 and 3 becomes 33.
                Assert.Equal(2, tx.TryUpdateInt32RowsInPlace(Nums, [[1, 11], [3, 33]]).GetValue());
                Assert.True(tx.TryUpdateInt32RowInPlace(Nums, (ReadOnlySpan<int>)[4, 44]).IsSuccess());
                // Deletes by first cell, removing row 2.
                Assert.Equal(1, tx.TryDeleteInt32RowsByFirstCellBatch(Nums, [2]).GetValue());
                var capped = new LorrovexBulkDeleteOptions(MaxWalBytesPerBulkDelete: 4096);
                // Matches Val (ordinal 1) equal to 50, removing row 5.
                Assert.Equal(1, tx.TryBulkDeleteRowsWhere(new LorrovexBulkDeletePredicate(Nums, 1, LorrovexCellValue.Int32(50)), capped).GetValue());
                Assert.True(tx.Commit().IsSuccess());
            }
        }

        // Reopen replays the frames; rows left: (1, 11), (3, 33), (4, 44).
        using var reopened = Open();
        // Products of columns 0 and 1: 1·11 + 3·33 + 4·44 = 11 + 99 + 176 = 286.
        Assert.Equal(1 * 11 + 3 * 33 + 4 * 44, reopened.TrySumVisibleInt32ColumnProduct(Nums, 0, 1).GetValue());
        // Only (3, 33) has Val 33, and its key 3 is below 9, so the count is 1.
        Assert.Equal(1, reopened.TryCountVisibleInt32WhereEqualsAndLessThanLatestCommitted(Nums, 1, 33, 0, 9).GetValue());
        // Keys in [1, 9) are 1, 3 and 4, with Val 11, 33 and 44; two of those values are below 40.
        Assert.Equal(2, reopened.TryCountVisibleInt32PrimaryKeyHalfOpenRangeWhereInt32LessThanLatestCommitted(Nums, 1, 9, 1, 40).GetValue());
        using var snapshot = reopened.TryBeginReadSnapshot().GetValue();
        ILorrovexEngineReadSession session = reopened;
        // The half-open range [1, 4) excludes key 4, leaving keys 1 and 3.
        Assert.Equal(2, session.TryCountVisibleInt32PrimaryKeyHalfOpenRangeUnderReadLock(Nums, 1, 4, snapshot.SnapshotTxnId).GetValue());
    }

    [Fact]
    public void A_read_committed_snapshot_sees_a_later_commit_and_a_snapshot_isolation_one_does_not()
    {
        using var db = Create();
        Commit(db, Row("a", "g1", 1));
        // Both readers begin after a is committed and before b is.
        using var readCommitted = db.TryBeginReadSnapshot(new(LorrovexReadIsolationLevel.ReadCommitted)).GetValue();
        using var snapshot = db.TryBeginReadSnapshot(new(LorrovexReadIsolationLevel.Snapshot)).GetValue();
        Commit(db, Row("b", "g1", 2));

        // The ReadCommitted reader sees b, committed after it began.
        Assert.Equal(2UL, readCommitted.TryReadRowByPrimaryKey(Item, LorrovexCellValue.Utf8String("b")).GetValue().Cells[2].GetUInt64());
        Assert.Equal(2, readCommitted.MaterializeRows(Item).Length);
        // The Snapshot reader keeps its starting view, without b.
        Assert.Equal("MDB_ROW_NOT_FOUND", ErrorCode(snapshot.TryReadRowByPrimaryKey(Item, LorrovexCellValue.Utf8String("b"))));
        Assert.Single(snapshot.MaterializeRows(Item));
    }

    [Fact]
    public void Wal_frames_read_from_a_primary_and_shipped_open_a_secondary_with_the_same_rows()
    {
        using var primary = Create();
        Commit(primary, Row("a", "g1", 1), Row("b", "g2", 2), Row("c", "g1", 3));
        using (var tx = primary.TryBeginWriteTransaction().GetValue())
        {
            Assert.True(tx.TryUpdateRowInPlace(Item, Row("b", "g3", 20)).IsSuccess());
            Assert.True(tx.TryDeleteRow(Item, LorrovexCellValue.Utf8String("a")).IsSuccess());
            Assert.True(tx.Commit().IsSuccess());
        }

        // Reads frames from position 0 with a limit of 1 << 20 (1,048,576).
        var frames = primary.TryReadReplicationFrames(0, 1 << 20).GetValue();
        // The secondary is created at its own path with the same schema, and the shipped frames
        // are applied to it.
        var shipped = LorrovexWalReplicationShipper.TryOpenSecondaryWithShippedFrames(
            new LorrovexCreateLiveOptions(Path.Combine(_dir, "secondary.mdb"), Schema(), LorrovexDataLayoutKind.SlabV2),
            frames.EncodedFrames);
        Assert.False(shipped.IsError(out var error), $"{error?.Code}: {error?.Message}");
        using var secondary = shipped.GetValue();
        Assert.Equal(["b", "c"], ReadAll(secondary).Keys);
        // Assert.Equal compares the two sorted maps entry by entry, Group and Qty included.
        Assert.Equal(ReadAll(primary), ReadAll(secondary));
    }

    [Fact]
    public void An_encrypted_primary_holds_no_plaintext_after_checkpoint_and_opens_only_with_its_key()
    {
        // Builds a 32-byte key under id k, with every byte set to fill; fills 1 and 2 give two
        // different keys under the same id.
        static LorrovexEncryptionAtRestOptions Key(byte fill) =>
            new("k", new LorrovexStaticSecretProvider(new Dictionary<string, byte[]> { ["k"] = Enumerable.Repeat(fill, 32).ToArray() }));

        using (var db = Create(encryption: Key(1)))
        {
            Commit(db, Row("plain-id-1", "plain-group", 1), Row("plain-id-2", "plain-group", 2));
            // The checkpoint writes the rows into the primary file, which is searched for
            // plaintext next.
            Assert.True(db.TryCheckpoint(new LorrovexCheckpointOptions()).IsSuccess());
        }

        // No "plain-" byte sequence appears anywhere in the primary.
        Assert.Equal(-1, File.ReadAllBytes(PrimaryPath).AsSpan().IndexOf("plain-"u8));
        // A different key under the same id is refused at open with MDB_ENCRYPTION_TAMPER.
        Assert.Equal("MDB_ENCRYPTION_TAMPER", ErrorCode(LorrovexLiveDatabaseFactory.TryOpenLive(new(PrimaryPath, EncryptionAtRest: Key(2)))));
        using var reopened = LorrovexLiveDatabaseFactory.TryOpenLive(new(PrimaryPath, EncryptionAtRest: Key(1))).GetValue();
        // The original key opens the file and both rows read back.
        Assert.Equal(["plain-id-1", "plain-id-2"], ReadAll(reopened).Keys);
    }
}
