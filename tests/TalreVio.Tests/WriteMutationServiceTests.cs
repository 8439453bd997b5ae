/*
 * Checks that a write transaction can still commit after some of its batches were refused, under
 * both the CommitBarrier and Strict WAL durability modes. Create sets the durability mode and
 * MaxLiveMaterializedRowVersions for a fresh store; Open reopens the same path with default
 * options. The test caps live rows at two, so one single-row insert fits and every further batch
 * is refused. Ids and Keys return the sorted primary keys of Item and Nums, and the reopen checks
 * that a refused batch left nothing to replay.
 */
using System.Collections.Immutable;
using TalreVio;
using ValmeDor;

namespace TalreVio.Tests;

/// <summary>Write paths of a table store on a temporary file, through <see cref="LorrovexWriteTransaction"/>.</summary>
public sealed class WriteMutationServiceTests : IDisposable
{
    private const string Item = "Item";
    private const string Nums = "Nums";
    private readonly string _dir = Directory.CreateTempSubdirectory("talrevio-writes-").FullName;

    private string PrimaryPath => Path.Combine(_dir, "store.mdb");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private static ImmutableArray<LorrovexTypeDescriptor> Schema() =>
    [
        new LorrovexTypeDescriptor(
            Item,
            1,
            [
                new LorrovexFieldDescriptor("Id", ValmeDorType.Utf8String, LorrovexFieldFlags.PrimaryKey, 0),
                new LorrovexFieldDescriptor("Qty", ValmeDorType.UInt64, LorrovexFieldFlags.None, 1),
            ]),
        new LorrovexTypeDescriptor(
            Nums,
            1,
            [
                new LorrovexFieldDescriptor("Id", ValmeDorType.Int32, LorrovexFieldFlags.PrimaryKey, 0),
                new LorrovexFieldDescriptor("Val", ValmeDorType.Int32, LorrovexFieldFlags.None, 1),
            ]),
    ];

    private static ImmutableArray<LorrovexCellValue> Row(string id, ulong qty) =>
        [LorrovexCellValue.Utf8String(id), LorrovexCellValue.UInt64(qty)];

    /// <summary>
    /// GetValue is called without an error check, so a failed create or open fails the test at this
    /// call.
    /// </summary>
    private LorrovexLiveDatabase Create(LorrovexWalDurabilityMode durability, int maxLiveRows) =>
        LorrovexLiveDatabaseFactory.TryCreateLive(new LorrovexCreateLiveOptions(
            PrimaryPath,
            Schema(),
            LorrovexDataLayoutKind.SlabV2,
            WalDurability: durability,
            MaxLiveMaterializedRowVersions: maxLiveRows)).GetValue();

    private LorrovexLiveDatabase Open() =>
        LorrovexLiveDatabaseFactory.TryOpenLive(new LorrovexLiveOpenOptions(PrimaryPath)).GetValue();

    private static List<int> Keys(LorrovexLiveDatabase db)
    {
        using var snapshot = db.TryBeginReadSnapshot().GetValue();
        return snapshot.MaterializeRows(Nums).Select(r => r.Cells[0].GetInt32()).Order().ToList();
    }

    private static List<string> Ids(LorrovexLiveDatabase db)
    {
        using var snapshot = db.TryBeginReadSnapshot().GetValue();
        return snapshot.MaterializeRows(Item).Select(r => r.Cells[0].GetUtf8String()).Order().ToList();
    }

    [Theory]
    [InlineData(LorrovexWalDurabilityMode.CommitBarrier)]
    [InlineData(LorrovexWalDurabilityMode.Strict)]
    public void A_batch_that_staging_rejects_leaves_no_frame_for_the_commit_to_log(LorrovexWalDurabilityMode durability)
    {
        // A cap of two lets the first insert succeed while any batch that would add two more rows
        // passes the cap.
        using (var db = Create(durability, maxLiveRows: 2))
        {
            using (var tx = db.TryBeginWriteTransaction().GetValue())
            {
                Assert.True(tx.TryInsertRow(Item, Row("a", 1)).IsSuccess());
                // Three rows in all pass the live-row cap of two, so each batch is refused.
                Assert.False(tx.TryInsertRows(Item, [Row("b", 2), Row("c", 3)]).IsSuccess());
                // The Nums batch is refused too, even though Nums is a separate table from Item.
                Assert.False(tx.TryInsertInt32Rows(Nums, [[1, 10], [2, 20]]).IsSuccess());
                // The commit succeeds even though two staged batches were refused, and only row
                // "a" becomes visible.
                Assert.True(tx.Commit().IsSuccess());
            }

            Assert.Equal(["a"], Ids(db));
        }

        using var reopened = Open();
        Assert.Equal(["a"], Ids(reopened));
        // After reopen Nums is still empty, so the refused Int32 batch did not reappear when the
        // store was reopened.
        Assert.Empty(Keys(reopened));
    }
}
