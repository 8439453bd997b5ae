/*
 * Stages row-level and batch mutations together in single write transactions and checks the
 * committed result. Where a test reopens the store, it checks the result again after reopen. The
 * Item table has a UTF-8 key, a group and a UInt64 Qty. Nums and Opt each have an Int32 key and an
 * Int32 Val, and Opt's Val is nullable. Commit runs a stage callback on a fresh transaction and
 * then commits, so each test states the exact order of staged calls; the expected values show that
 * a later staged change to a key overrides an earlier one. ReadItems and ReadInts read through a
 * short-lived snapshot into key-ordered dictionaries.
 */
using System.Collections.Immutable;
using TalreVio;
using ValmeDor;

namespace TalreVio.Tests;

/// <summary>
/// Mutations staged together in one write transaction, committed and read back, and where it matters
/// reopened so the WAL replay stages them again.
/// </summary>
public sealed class StagedMutationTests : IDisposable
{
    private const string Item = "Item";
    private const string Nums = "Nums";
    private const string Opt = "Opt";
    private readonly string _dir = Directory.CreateTempSubdirectory("talrevio-staged-").FullName;

    private string PrimaryPath => Path.Combine(_dir, "store.mdb");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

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
            Nums,
            1,
            [
                new LorrovexFieldDescriptor("Id", ValmeDorType.Int32, LorrovexFieldFlags.PrimaryKey, 0),
                new LorrovexFieldDescriptor("Val", ValmeDorType.Int32, LorrovexFieldFlags.None, 1),
            ]),
        new LorrovexTypeDescriptor(
            Opt,
            1,
            [
                new LorrovexFieldDescriptor("Id", ValmeDorType.Int32, LorrovexFieldFlags.PrimaryKey, 0),
                new LorrovexFieldDescriptor("Val", ValmeDorType.Int32, LorrovexFieldFlags.Nullable, 1),
            ]),
    ];

    /// <summary>
    /// The cells follow the Item field order: Id, Group, Qty.
    /// </summary>
    private static ImmutableArray<LorrovexCellValue> Row(string id, string group, ulong qty) =>
        [LorrovexCellValue.Utf8String(id), LorrovexCellValue.Utf8String(group), LorrovexCellValue.UInt64(qty)];

    private LorrovexLiveDatabase Create()
    {
        var created = LorrovexLiveDatabaseFactory.TryCreateLive(
            new LorrovexCreateLiveOptions(PrimaryPath, Schema(), LorrovexDataLayoutKind.SlabV2));
        Assert.False(created.IsError(out var error), $"{error?.Code}: {error?.Message}");
        return created.GetValue();
    }

    private LorrovexLiveDatabase Open()
    {
        var opened = LorrovexLiveDatabaseFactory.TryOpenLive(new LorrovexLiveOpenOptions(PrimaryPath));
        Assert.False(opened.IsError(out var error), $"{error?.Code}: {error?.Message}");
        return opened.GetValue();
    }

    private static void Ok(Robotico.Result.Result result) =>
        Assert.False(result.IsError(out var error), $"{error?.Code}: {error?.Message}");

    /// <summary>
    /// The transaction is disposed after Commit; staging calls inside the callback assert their own
    /// results.
    /// </summary>
    private static void Commit(LorrovexLiveDatabase db, Action<LorrovexWriteTransaction> stage)
    {
        using var tx = db.TryBeginWriteTransaction().GetValue();
        stage(tx);
        Ok(tx.Commit());
    }

    private static SortedDictionary<string, ulong> ReadItems(LorrovexLiveDatabase db)
    {
        using var snapshot = db.TryBeginReadSnapshot().GetValue();
        return new(snapshot.MaterializeRows(Item).ToDictionary(r => r.Cells[0].GetUtf8String(), r => r.Cells[2].GetUInt64()));
    }

    /// <summary>
    /// IsNull is checked before GetInt32, so a null Val in Opt reads back as a null int? instead of
    /// a value.
    /// </summary>
    private static SortedDictionary<int, int?> ReadInts(LorrovexLiveDatabase db, string type)
    {
        using var snapshot = db.TryBeginReadSnapshot().GetValue();
        return new(snapshot.MaterializeRows(type).ToDictionary(
            r => r.Cells[0].GetInt32(),
            r => r.Cells[1].IsNull ? (int?)null : r.Cells[1].GetInt32()));
    }
    [Fact]
    public void A_row_updated_then_deleted_in_one_transaction_stays_deleted_and_one_deleted_then_updated_stays()
    {
        using (var db = Create())
        {
            // Seeds "a" with Qty 1 and "b" with Qty 2, which the next transaction changes in
            // opposite orders.
            Commit(db, tx => { Ok(tx.TryInsertRow(Item, Row("a", "g1", 1))); Ok(tx.TryInsertRow(Item, Row("b", "g1", 2))); });
            Commit(db, tx =>
            {
                // For "a" the update is followed by a delete, so the row is gone; for "b" the
                // delete is followed by an update, so the row is back with Qty 20.
                Ok(tx.TryUpdateRowInPlace(Item, Row("a", "g2", 10)));
                Ok(tx.TryDeleteRow(Item, LorrovexCellValue.Utf8String("a")));
                Ok(tx.TryDeleteRow(Item, LorrovexCellValue.Utf8String("b")));
                Ok(tx.TryUpdateRowInPlace(Item, Row("b", "g2", 20)));
            });
            Assert.Equal([("b", 20UL)], ReadItems(db).Select(kv => (kv.Key, kv.Value)));
        }

        // The same single row must come back after reopen, so the order of staged calls is kept
        // across the reopen too.
        using var reopened = Open();
        Assert.Equal([("b", 20UL)], ReadItems(reopened).Select(kv => (kv.Key, kv.Value)));
    }

    [Fact]
    public void Row_updates_staged_beside_a_val_column_batch_are_committed_too()
    {
        using var db = Create();
        Commit(db, tx =>
        {
            Ok(tx.TryInsertRow(Item, Row("a", "g1", 1)));
            Assert.Equal(2, tx.TryInsertInt32Rows(Nums, [[0, 0], [1, 10]]).GetValue());
        });
        Commit(db, tx =>
        {
            // The Val batch writes by key order, key 0 gets 5 and key 1 gets 15, in the same
            // transaction as an unrelated row update on Item.
            Assert.Equal(2, tx.TryUpdateInt32ValColumnInPlace(Nums, [5, 15]).GetValue());
            Ok(tx.TryUpdateRowInPlace(Item, Row("a", "g1", 9)));
        });

        // The (int?) cast makes the tuple type (int, int?), which matches what ReadInts returns.
        Assert.Equal([(0, (int?)5), (1, 15)], ReadInts(db, Nums).Select(kv => (kv.Key, kv.Value)));
        Assert.Equal(9UL, ReadItems(db)["a"]);

        // A row update staged before the Val batch is overwritten by it.
        Commit(db, tx =>
        {
            Ok(tx.TryUpdateRowInPlace(Nums, [LorrovexCellValue.Int32(1), LorrovexCellValue.Int32(99)]));
            Assert.Equal(2, tx.TryUpdateInt32ValColumnInPlace(Nums, [6, 16]).GetValue());
        });
        // Key 1 ends at 16, not 99, because the batch is staged after the row update.
        Assert.Equal([(0, (int?)6), (1, 16)], ReadInts(db, Nums).Select(kv => (kv.Key, kv.Value)));
    }

    [Fact]
    public void An_int32_row_update_after_a_full_row_update_of_the_same_key_wins()
    {
        using var db = Create();
        Commit(db, tx => Assert.Equal(1, tx.TryInsertInt32Rows(Nums, [[1, 10]]).GetValue()));
        Commit(db, tx =>
        {
            Ok(tx.TryUpdateRowInPlace(Nums, [LorrovexCellValue.Int32(1), LorrovexCellValue.Int32(20)]));
            // The span cast picks the ReadOnlySpan<int> overload; it is staged after the full row
            // update to 20, so key 1 ends at 30.
            Ok(tx.TryUpdateInt32RowInPlace(Nums, (ReadOnlySpan<int>)[1, 30]));
        });

        Assert.Equal(30, ReadInts(db, Nums)[1]);
    }

    [Fact]
    public void An_int32_rows_batch_update_after_a_full_row_update_of_the_same_key_wins_also_after_reopen()
    {
        using (var db = Create())
        {
            Commit(db, tx => Assert.Equal(2, tx.TryInsertInt32Rows(Nums, [[1, 10], [2, 20]]).GetValue()));
            Commit(db, tx =>
            {
                Ok(tx.TryUpdateRowInPlace(Nums, [LorrovexCellValue.Int32(1), LorrovexCellValue.Int32(11)]));
                // The batch is staged after the full row update, so key 1 ends at 12, not 11.
                Assert.Equal(2, tx.TryUpdateInt32RowsInPlace(Nums, [[1, 12], [2, 22]]).GetValue());
            });
            Assert.Equal([(1, (int?)12), (2, 22)], ReadInts(db, Nums).Select(kv => (kv.Key, kv.Value)));
        }

        using var reopened = Open();
        Assert.Equal([(1, (int?)12), (2, 22)], ReadInts(reopened, Nums).Select(kv => (kv.Key, kv.Value)));
    }

    [Fact]
    public void Nulling_one_row_of_a_staged_int32_batch_insert_keeps_the_other_rows()
    {
        using var db = Create();
        Commit(db, tx =>
        {
            Assert.Equal(3, tx.TryInsertInt32Rows(Opt, [[1, 10], [2, 20], [3, 30]]).GetValue());
            // NullOf gives a typed null for Val; nulling key 2 right after the batch insert must
            // leave keys 1 and 3 at 10 and 30.
            Ok(tx.TryUpdateRowInPlace(Opt, [LorrovexCellValue.Int32(2), LorrovexCellValue.NullOf(ValmeDorType.Int32)]));
        });

        Assert.Equal([(1, (int?)10), (2, null), (3, 30)], ReadInts(db, Opt).Select(kv => (kv.Key, kv.Value)));
    }

    [Fact]
    public void A_key_delete_staged_beside_a_half_open_range_delete_is_committed_too()
    {
        using var db = Create();
        Commit(db, tx => Assert.Equal(5, tx.TryInsertInt32Rows(Nums, [[0, 0], [1, 10], [2, 20], [3, 30], [4, 40]]).GetValue()));
        Commit(db, tx =>
        {
            // [0, 2) removes keys 0 and 1, and the key delete removes 3, which leaves 2 and 4.
            Assert.Equal(2, tx.TryDeleteInt32PrimaryKeyHalfOpenRange(Nums, 0, 2).GetValue());
            Ok(tx.TryDeleteRow(Nums, LorrovexCellValue.Int32(3)));
        });

        Assert.Equal([2, 4], ReadInts(db, Nums).Keys);
    }

    [Fact]
    public void A_half_open_delete_closes_the_rows_of_its_keys_wherever_they_sit_in_the_list()
    {
        using var db = Create();
        // Opt key 5 is committed first, then Nums 0..9, then Opt 0 and 1, so the rows of the two
        // tables alternate in commit order.
        Commit(db, tx => Assert.Equal(1, tx.TryInsertInt32Rows(Opt, [[5, 50]]).GetValue()));
        Commit(db, tx => Assert.Equal(10, tx.TryInsertInt32Rows(Nums, [.. Enumerable.Range(0, 10).Select(k => ImmutableArray.Create(k, k))]).GetValue()));
        Commit(db, tx => Assert.Equal(2, tx.TryInsertInt32Rows(Opt, [[0, 0], [1, 10]]).GetValue()));
        Commit(db, tx =>
        {
            // Removes Nums keys 0..2 and Opt keys 0 and 1 in one transaction.
            Assert.Equal(3, tx.TryDeleteInt32PrimaryKeyHalfOpenRange(Nums, 0, 3).GetValue());
            Assert.Equal(2, tx.TryDeleteInt32PrimaryKeyHalfOpenRange(Opt, 0, 2).GetValue());
        });

        // Key 5 of Opt has a row index below 2; keys 3..5 of Nums no longer sit at list positions 3..5.
        Commit(db, tx => Assert.Equal(3, tx.TryDeleteInt32PrimaryKeyHalfOpenRange(Nums, 3, 6).GetValue()));
        // [3, 6) removes keys 3, 4 and 5, so Nums keeps 6..9 and Opt keeps only key 5.
        Assert.Equal([6, 7, 8, 9], ReadInts(db, Nums).Keys);
        Assert.Equal([5], ReadInts(db, Opt).Keys);
    }

    [Fact]
    public void Int32_batches_over_rows_inserted_out_of_key_order_write_each_key()
    {
        using var db = Create();
        Commit(db, tx => Assert.Equal(1, tx.TryInsertInt32Rows(Nums, [[1, 1]]).GetValue()));
        // Key 0 is inserted after key 1, so insert order and key order differ.
        Commit(db, tx => Assert.Equal(1, tx.TryInsertInt32Rows(Nums, [[0, 0]]).GetValue()));
        // The batch values go by key, not by insert order: key 0 gets 5 and key 1 gets 15.
        Commit(db, tx => Assert.Equal(2, tx.TryUpdateInt32ValColumnInPlace(Nums, [5, 15]).GetValue()));
        Assert.Equal([(0, (int?)5), (1, 15)], ReadInts(db, Nums).Select(kv => (kv.Key, kv.Value)));

        Commit(db, tx =>
        {
            // Deleting [0, 2) and reinserting both keys in one transaction replaces the whole
            // table with new values 100 and 101.
            Assert.Equal(2, tx.TryDeleteInt32PrimaryKeyHalfOpenRange(Nums, 0, 2).GetValue());
            Assert.Equal(2, tx.TryInsertInt32Rows(Nums, [[0, 100], [1, 101]]).GetValue());
        });
        // A later single-key delete on the replaced table removes key 1 alone and leaves key 0 at
        // 100.
        Commit(db, tx => Ok(tx.TryDeleteRow(Nums, LorrovexCellValue.Int32(1))));
        Assert.Equal([(0, (int?)100)], ReadInts(db, Nums).Select(kv => (kv.Key, kv.Value)));
    }

    [Fact]
    public void A_key_delete_staged_beside_a_whole_int32_table_replace_is_committed_too()
    {
        using var db = Create();
        Commit(db, tx =>
        {
            Ok(tx.TryInsertRow(Item, Row("a", "g1", 1)));
            Assert.Equal(2, tx.TryInsertInt32Rows(Nums, [[0, 0], [1, 10]]).GetValue());
        });
        Commit(db, tx =>
        {
            // The replace of Nums is staged together with a key delete on Item; both must apply,
            // so Nums holds 5 and 15 and Item ends up empty.
            Assert.Equal(2, tx.TryDeleteInt32PrimaryKeyHalfOpenRange(Nums, 0, 2).GetValue());
            Assert.Equal(2, tx.TryInsertInt32Rows(Nums, [[0, 5], [1, 15]]).GetValue());
            Ok(tx.TryDeleteRow(Item, LorrovexCellValue.Utf8String("a")));
        });

        Assert.Equal([(0, (int?)5), (1, 15)], ReadInts(db, Nums).Select(kv => (kv.Key, kv.Value)));
        Assert.Empty(ReadItems(db));
    }

    [Fact]
    public void An_int32_row_update_after_a_delete_of_the_same_key_is_kept_as_after_reopen()
    {
        using (var db = Create())
        {
            Commit(db, tx => Assert.Equal(1, tx.TryInsertInt32Rows(Nums, [[1, 10]]).GetValue()));
            Commit(db, tx =>
            {
                // The update is staged after the delete of the same key, so key 1 comes back with
                // Val 5.
                Ok(tx.TryDeleteRow(Nums, LorrovexCellValue.Int32(1)));
                Ok(tx.TryUpdateInt32RowInPlace(Nums, (ReadOnlySpan<int>)[1, 5]));
            });
            Assert.Equal([(1, (int?)5)], ReadInts(db, Nums).Select(kv => (kv.Key, kv.Value)));
        }

        // The row must still be there after reopen, with the update applied on top of the delete.
        using var reopened = Open();
        Assert.Equal([(1, (int?)5)], ReadInts(reopened, Nums).Select(kv => (kv.Key, kv.Value)));
    }
}
