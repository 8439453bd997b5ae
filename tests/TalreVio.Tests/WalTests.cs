/*
 * Checks what the write-ahead log file beside a live database brings back when the database is
 * opened again through the factory. Each test creates the database in its own temporary directory,
 * commits rows, closes it, then reopens it and compares the sorted primary keys it reads. One test
 * forges a crash: it copies the log bytes while a transaction is still open, then writes them back
 * after the clean close. The other tests cover the async open path, sealed frames under a key, and
 * throughput durability with the RAM persistence plan.
 */
using System.Collections.Immutable;
using System.Text;
using TalreVio;
using TalreVio.Ram;
using TalreVio.Security;
using ValmeDor;

namespace TalreVio.Tests;

/// <summary>
/// The sidecar WAL at open, through <see cref="LorrovexLiveDatabaseFactory"/>: crash recovery of an open transaction,
/// the async replay path, sealed (encrypted) frames, and the RAM persistence writer and its Quartz scheduler.
/// </summary>
public sealed class WalTests : IDisposable
{
    /// <summary>
    /// The type name is shared by the schema, every insert and every read, so all three must agree.
    /// </summary>
    private const string Item = "Item";
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own directory, and Dispose
    /// deletes it recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("talrevio-wal-tests-").FullName;

    private string PrimaryPath => Path.Combine(_dir, "store.mdb");

    /// <summary>
    /// The log path is the primary path with a suffix appended, so tests can read or overwrite the
    /// log file directly.
    /// </summary>
    private string WalPath => PrimaryPath + ".lorrovex.wal";

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Field ordinals fix the cell order: Row must put the primary key first, and Keys reads it
    /// back from Cells[0].
    /// </summary>
    private static ImmutableArray<LorrovexTypeDescriptor> Schema() =>
    [
        new LorrovexTypeDescriptor(
            Item,
            1,
            [
                new LorrovexFieldDescriptor("Id", ValmeDorType.Utf8String, LorrovexFieldFlags.PrimaryKey, 0),
                new LorrovexFieldDescriptor("Qty", ValmeDorType.UInt64, LorrovexFieldFlags.None, 1),
            ],
            ImmutableArray<LorrovexIndexDescriptor>.Empty,
            false),
    ];

    private static ImmutableArray<LorrovexCellValue> Row(string id, ulong qty) =>
        [LorrovexCellValue.Utf8String(id), LorrovexCellValue.UInt64(qty)];

    /// <summary>
    /// The encryption options passed here must be passed again when the database is reopened, as
    /// the encrypted test does.
    /// </summary>
    private LorrovexCreateLiveOptions CreateOptions(LorrovexEncryptionAtRestOptions? encryption = null) =>
        new(PrimaryPath, Schema(), LorrovexDataLayoutKind.SlabV2, EncryptionAtRest: encryption);

    private static T Ok<T>(Robotico.Result.Result<T> result)
    {
        Assert.False(result.IsError(out var error), $"{error?.Code}: {error?.Message}");
        return result.GetValue();
    }

    /// <summary>
    /// All rows go into one write transaction, so a single call adds them as one commit.
    /// </summary>
    private static void Commit(LorrovexLiveDatabase db, params ImmutableArray<LorrovexCellValue>[] rows)
    {
        using var tx = Ok(db.TryBeginWriteTransaction());
        foreach (var row in rows)
            Assert.False(tx.TryInsertRow(Item, row).IsError(out var error), $"{error?.Code}: {error?.Message}");
        Assert.False(tx.Commit().IsError(out var commitError), $"{commitError?.Code}: {commitError?.Message}");
    }

    private static string[] Keys(LorrovexLiveDatabase db)
    {
        using var snapshot = Ok(db.TryBeginReadSnapshot());
        // Sorting with the ordinal comparer makes the comparison with the expected arrays
        // independent of the order in which rows are materialized.
        return snapshot.MaterializeRows(Item).Select(r => r.Cells[0].GetUtf8String()).Order(StringComparer.Ordinal).ToArray();
    }

    private byte[] ReadWalWhileOpen()
    {
        // Sharing ReadWrite lets the bytes be read while the open database still holds the file
        // for writing.
        using var wal = new FileStream(WalPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var bytes = new byte[wal.Length];
        wal.ReadExactly(bytes);
        return bytes;
    }

    [Fact]
    public void A_transaction_left_open_by_a_crash_is_cut_from_the_wal_at_open()
    {
        // The log length right after the first commit is the point that recovery must cut back to.
        long committedLength;
        byte[] crashImage;
        using (var db = Ok(LorrovexLiveDatabaseFactory.TryCreateLive(CreateOptions())))
        {
            Commit(db, Row("a", 1));
            committedLength = new FileInfo(WalPath).Length;
            using var tx = Ok(db.TryBeginWriteTransaction());
            Assert.True(tx.TryInsertRow(Item, Row("b", 2)).IsSuccess());
            // Strict durability writes the begin and insert frames at once; the crash happens before the commit.
            crashImage = ReadWalWhileOpen();
        }

        // A longer image shows that the uncommitted frames reached disk. Writing it over the log
        // after the close puts back the crash state.
        Assert.True(crashImage.Length > committedLength);
        File.WriteAllBytes(WalPath, crashImage);

        using (var db = Ok(LorrovexLiveDatabaseFactory.TryOpenLive(new LorrovexLiveOpenOptions(PrimaryPath))))
        {
            // Open cuts the log to exactly the committed length, dropping the frames of "b", so
            // only "a" is read.
            Assert.Equal(committedLength, new FileInfo(WalPath).Length);
            Assert.Equal(["a"], Keys(db));
            // A commit after the cut must append at the truncation point and still replay on the
            // next open.
            Commit(db, Row("c", 3));
        }

        using var reopened = Ok(LorrovexLiveDatabaseFactory.TryOpenLive(new LorrovexLiveOpenOptions(PrimaryPath)));
        Assert.Equal(["a", "c"], Keys(reopened));
    }

    [Fact]
    public async Task Async_open_replays_the_wal_and_appends_after_it()
    {
        using (var db = Ok(LorrovexLiveDatabaseFactory.TryCreateLive(CreateOptions())))
        {
            Commit(db, Row("a", 1));
            Commit(db, Row("b", 2));
        }

        // Same round trip as the sync tests, but through the async open, including an append after
        // replay.
        using (var db = Ok(await LorrovexLiveDatabaseFactory.TryOpenLiveAsync(new LorrovexLiveOpenOptions(PrimaryPath))))
        {
            Assert.Equal(["a", "b"], Keys(db));
            Commit(db, Row("c", 3));
        }

        using var reopened = Ok(await LorrovexLiveDatabaseFactory.TryOpenLiveAsync(new LorrovexLiveOpenOptions(PrimaryPath)));
        Assert.Equal(["a", "b", "c"], Keys(reopened));
    }

    [Fact]
    public void An_encrypted_wal_holds_sealed_frames_that_replay_with_the_key()
    {
        // A 32-byte key stored under the id "k1" in the static secret provider.
        var key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
        using var secrets = new LorrovexStaticSecretProvider(new Dictionary<string, byte[]> { ["k1"] = key });
        var encryption = new LorrovexEncryptionAtRestOptions("k1", secrets);
        using (var db = Ok(LorrovexLiveDatabaseFactory.TryCreateLive(CreateOptions(encryption))))
            Commit(db, Row("plain-text-key", 7));

        var wal = File.ReadAllBytes(WalPath);
        Assert.True(wal.Length > 16);
        // More than 16 bytes shows that frames were written. Not finding the key text anywhere
        // shows the row did not reach the file in plain form.
        Assert.Equal(-1, wal.AsSpan().IndexOf(Encoding.UTF8.GetBytes("plain-text-key")));

        using var reopened = Ok(LorrovexLiveDatabaseFactory.TryOpenLive(
            new LorrovexLiveOpenOptions(PrimaryPath, EncryptionAtRest: encryption)));
        // The row replays only because the same key id and provider are given at open.
        Assert.Equal(["plain-text-key"], Keys(reopened));
    }

    [Fact]
    public void Commits_through_the_ram_persistence_writer_survive_reopen()
    {
        // `with` copies the default create options and switches to throughput durability and the
        // development RAM persistence plan.
        var options = CreateOptions() with
        {
            WalDurability = LorrovexWalDurabilityMode.Throughput,
            RamPersistence = LorrovexRamPersistencePlan.CreateDefaultForDevelopment(),
        };
        using (var db = Ok(LorrovexLiveDatabaseFactory.TryCreateLive(options)))
        {
            Commit(db, Row("a", 1), Row("b", 2));
            Commit(db, Row("c", 3));
            Assert.Equal(["a", "b", "c"], Keys(db));
            // The Quartz poll trigger starts at once and hands each fire time to the coordinator.
            Assert.True(SpinWait.SpinUntil(() => db.RamPersistenceCoordinatorEvaluationTickCount > 0, TimeSpan.FromSeconds(10)));
        }

        using var reopened = Ok(LorrovexLiveDatabaseFactory.TryOpenLive(new LorrovexLiveOpenOptions(PrimaryPath)));
        // Reopening without the RAM persistence options still sees both commits, so the rows
        // reached the file.
        Assert.Equal(["a", "b", "c"], Keys(reopened));
    }
}
