/*
 * Tests read snapshots and secondary index seeks on a fresh store whose Item table has a UTF-8 Id
 * key and a Group field. Create can append more table types after Item. The first test checks that
 * two snapshots at the same point are tracked separately through a delete, a vacuum and a refused
 * checkpoint. Index seeks go through the database cast to ILorrovexEngineReadSession, scoped to a
 * snapshot's SnapshotTxnId. Commit inserts all given rows in one write transaction and asserts
 * that each insert and the commit succeed.
 */
using System.Collections.Immutable;
using TalreVio;
using ValmeDor;

namespace TalreVio.Tests;

/// <summary>Read snapshots, primary-key order and secondary index lookups on a temporary store.</summary>
public sealed class SnapshotAndIndexTests : IDisposable
{
    private const string Item = "Item";
    private readonly string _dir = Directory.CreateTempSubdirectory("talrevio-tests-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// The extra descriptors are spread after Item, so Item stays first and each test adds only the
    /// table it needs.
    /// </summary>
    private LorrovexLiveDatabase Create(params LorrovexTypeDescriptor[] extra)
    {
        ImmutableArray<LorrovexTypeDescriptor> schema =
        [
            new LorrovexTypeDescriptor(
                Item,
                1,
                [
                    new LorrovexFieldDescriptor("Id", ValmeDorType.Utf8String, LorrovexFieldFlags.PrimaryKey, 0),
                    new LorrovexFieldDescriptor("Group", ValmeDorType.Utf8String, LorrovexFieldFlags.None, 1),
                ]),
            .. extra,
        ];
        var created = LorrovexLiveDatabaseFactory.TryCreateLive(new LorrovexCreateLiveOptions(
            Path.Combine(_dir, "store.mdb"), schema, LorrovexDataLayoutKind.SlabV2));
        Assert.False(created.IsError(out var error), $"{error?.Code}: {error?.Message}");
        return created.GetValue();
    }

    private static void Commit(LorrovexLiveDatabase db, string type, params ImmutableArray<LorrovexCellValue>[] rows)
    {
        // The transaction is disposed by the using after Commit has returned.
        using var tx = db.TryBeginWriteTransaction().GetValue();
        foreach (var row in rows)
            Assert.False(tx.TryInsertRow(type, row).IsError(out var error), $"{error?.Code}: {error?.Message}");
        Assert.False(tx.Commit().IsError(out var commitError), $"{commitError?.Code}: {commitError?.Message}");
    }

    [Fact]
    public void A_snapshot_keeps_its_rows_after_another_snapshot_at_the_same_point_is_released()
    {
        using var db = Create();
        Commit(db, Item, [LorrovexCellValue.Utf8String("a"), LorrovexCellValue.Utf8String("g1")]);
        // This one is not in a using because the test disposes it by hand while the second
        // snapshot is still open.
        var first = db.TryBeginReadSnapshot().GetValue();
        using var second = db.TryBeginReadSnapshot().GetValue();
        // No commit happens between the two begins, so both snapshots share one transaction id.
        Assert.Equal(first.SnapshotTxnId, second.SnapshotTxnId);
        // Releasing one snapshot at this point must not release the point for the other snapshot
        // still holding it.
        first.Dispose();

        using (var tx = db.TryBeginWriteTransaction().GetValue())
        {
            Assert.True(tx.TryDeleteRow(Item, LorrovexCellValue.Utf8String("a")).IsSuccess());
            Assert.True(tx.Commit().IsSuccess());
        }

        // The vacuum runs after row "a" is deleted; the open second snapshot must still be able to
        // read it.
        Assert.True(db.TryRunIncrementalVacuum(new LorrovexIncrementalVacuumOptions()).IsSuccess());
        Assert.Equal("a", Assert.Single(second.MaterializeRows(Item)).Cells[0].GetUtf8String());
        // The checkpoint is refused with MDB_CHECKPOINT_ACTIVE_READERS while the second snapshot
        // is open; on success the ternary yields null and the assertion fails.
        Assert.Equal("MDB_CHECKPOINT_ACTIVE_READERS",
            db.TryCheckpoint(new LorrovexCheckpointOptions()).IsError(out var error) ? error.Code : null);
    }

    [Fact]
    public void A_json_path_range_compares_numbers_of_different_widths_by_value()
    {
        // The index sorts first on Group and then on the value at JSON path $.n inside Body, field
        // ordinal 2.
        using var db = Create(new LorrovexTypeDescriptor(
            "Doc",
            1,
            [
                new LorrovexFieldDescriptor("Id", ValmeDorType.Utf8String, LorrovexFieldFlags.PrimaryKey, 0),
                new LorrovexFieldDescriptor("Group", ValmeDorType.Utf8String, LorrovexFieldFlags.None, 1),
                new LorrovexFieldDescriptor("Body", ValmeDorType.JsonUtf8, LorrovexFieldFlags.None, 2),
            ],
            [new LorrovexIndexDescriptor(false, [
                new LorrovexIndexSortField(1, LorrovexIndexSortDirection.Ascending),
                new LorrovexIndexSortField(2, LorrovexIndexSortDirection.Ascending, "$.n")])]));
        // The doubled braces in the interpolated string produce the JSON text {"n":<n>};
        // 3000000000 is above Int32.MaxValue (2147483647), so that document's number is wider than
        // the other two.
        ImmutableArray<LorrovexCellValue> Doc(string id, string n) =>
            [LorrovexCellValue.Utf8String(id), LorrovexCellValue.Utf8String("g"), LorrovexCellValue.JsonUtf8($"{{\"n\":{n}}}")];
        Commit(db, "Doc", Doc("a", "1"), Doc("b", "3000000000"), Doc("c", "7"));

        using var snapshot = db.TryBeginReadSnapshot().GetValue();
        // Each seek binds Group to "g" and may add a row limit and a range on field 2; batches are
        // flattened into a list of Ids.
        string[] Seek(int? maxRows, LorrovexIndexRangeBound? range) =>
            ((ILorrovexEngineReadSession)db).TryEnumerateRowBatchesForSnapshotWithIndexSeek(
                    snapshot.SnapshotTxnId,
                    "Doc",
                    new LorrovexIndexSeekSpec([new LorrovexIndexEqualityBinding(1, LorrovexCellValue.Utf8String("g"))], maxRows, range),
                    new LorrovexRowStreamOptions())
                .GetValue().SelectMany(b => b.Rows).Select(r => r.Cells[0].GetUtf8String()).ToArray();

        // The lower bound Int64(5) with no upper bound lets through 7 and 3000000000 but not 1, so
        // documents "b" and "c" match.
        Assert.Equal(["b", "c"], Seek(null, new LorrovexIndexRangeBound(2, LorrovexCellValue.Int64(5), null)).Order());
        // The two lowest keys are 1 and 7, ahead of 3000000000.
        Assert.Equal(["a", "c"], Seek(2, null));
    }

    [Fact]
    public void A_bulk_delete_by_one_index_leaves_the_same_value_findable_in_another_index()
    {
        // Pair has two separate indexes, one on A (ordinal 1) and one on B (ordinal 2).
        using var db = Create(new LorrovexTypeDescriptor(
            "Pair",
            1,
            [
                new LorrovexFieldDescriptor("Id", ValmeDorType.Utf8String, LorrovexFieldFlags.PrimaryKey, 0),
                new LorrovexFieldDescriptor("A", ValmeDorType.Utf8String, LorrovexFieldFlags.None, 1),
                new LorrovexFieldDescriptor("B", ValmeDorType.Utf8String, LorrovexFieldFlags.None, 2),
            ],
            [
                new LorrovexIndexDescriptor(false, [new LorrovexIndexSortField(1, LorrovexIndexSortDirection.Ascending)]),
                new LorrovexIndexDescriptor(false, [new LorrovexIndexSortField(2, LorrovexIndexSortDirection.Ascending)]),
            ]));
        ImmutableArray<LorrovexCellValue> Pair(string id, string a, string b) =>
            [LorrovexCellValue.Utf8String(id), LorrovexCellValue.Utf8String(a), LorrovexCellValue.Utf8String(b)];
        // The value "y" sits in A of row "2" and in B of row "1".
        Commit(db, "Pair", Pair("1", "x", "y"), Pair("2", "y", "z"));
        using (var tx = db.TryBeginWriteTransaction().GetValue())
        {
            // The bulk delete matches on field 1, A, so only row "2" is removed.
            Assert.Equal(1, tx.TryBulkDeleteRowsWhere(new LorrovexBulkDeletePredicate("Pair", 1, LorrovexCellValue.Utf8String("y"))).GetValue());
            Assert.True(tx.Commit().IsSuccess());
        }

        using var snapshot = db.TryBeginReadSnapshot().GetValue();
        // Seeking the B index for "y" checks that row "1"'s entry in that index was left alone by
        // the delete that matched "y" through A.
        var found = ((ILorrovexEngineReadSession)db).TryEnumerateRowBatchesForSnapshotWithIndexSeek(
            snapshot.SnapshotTxnId,
            "Pair",
            new LorrovexIndexSeekSpec([new LorrovexIndexEqualityBinding(2, LorrovexCellValue.Utf8String("y"))], null),
            new LorrovexRowStreamOptions()).GetValue();
        Assert.Equal("1", Assert.Single(found.SelectMany(b => b.Rows)).Cells[0].GetUtf8String());
    }
}
