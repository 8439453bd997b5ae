/*
 * Runs the engine's public surface, plus members reached by casting to LorrovexDatabase, against a
 * database file in a temporary directory that belongs to one test-class instance. Open turns its
 * optional arguments into LorrovexOpenOptions and records each handle in _open, so Dispose can
 * close the handles before it deletes the directory. Reopen either disposes a handle or abandons
 * it the way a killed process would, then opens the same path again. Most tests write, reopen and
 * then check that what they wrote is still there. Doc builds UTF-8 JSON payloads, and N reads an
 * int64 property back.
 */
using System.Diagnostics.Metrics;
using System.Text;
using System.Text.Json;
using DallaBex;
using DallaBex.Security;

namespace DallaBex.Tests;

/// <summary>The engine's own public surface that the new code serves, each on a temporary file.</summary>
public sealed class EngineTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so every test gets its own empty directory and
    /// its own file.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("dallabex-engine-").FullName;
    /// <summary>
    /// Tests that dispose a handle themselves remove it from this list first, so the fixture skips
    /// that handle.
    /// </summary>
    private readonly List<ILorrovexDatabase> _open = [];

    /// <summary>
    /// Every Open in a test targets this one path, so a reopen, or an open with another key,
    /// reaches the same file.
    /// </summary>
    private string DbPath => Path.Combine(_dir, "e.lorrovex");

    public void Dispose()
    {
        // Handles are closed before the delete, so the engine no longer holds the files. Handles
        // that Reopen abandoned were already removed and are never disposed.
        foreach (var db in _open)
        {
            db.Dispose();
        }

        // The recursive delete also removes any side files the engine created next to the primary,
        // such as a journal sidecar.
        Directory.Delete(_dir, recursive: true);
    }

    private ILorrovexDatabase Open(
        LorrovexWriteDurability durability = LorrovexWriteDurability.Secure,
        Meter? meter = null,
        IReadOnlyList<ILorrovexMigration>? migrations = null,
        int? latencyRing = null,
        TimeProvider? clock = null,
        LorrovexEncryptionAtRestOptions? encryption = null)
    {
        // CreateIfNotExists makes the first call create the file and lets later calls open it.
        // Arguments left at null pass straight through as option values.
        var db = LorrovexDatabaseFactory.OpenOrCreate(new LorrovexOpenOptions
        {
            DatabaseFilePath = DbPath,
            CreateIfNotExists = true,
            WriteDurability = durability,
            EngineMetricsMeter = meter,
            Migrations = migrations,
            CommitLatencyRingCapacity = latencyRing,
            TimeProvider = clock,
            EncryptionAtRest = encryption,
        });
        _open.Add(db);
        return db;
    }

    /// <summary>Disposes <paramref name="db"/>, or with <paramref name="crash"/> leaves it undisposed as a killed process would.</summary>
    private ILorrovexDatabase Reopen(ILorrovexDatabase db, bool crash = false, LorrovexWriteDurability durability = LorrovexWriteDurability.Secure)
    {
        // The handle leaves the list in both cases. After a crash it stays alive but unreferenced,
        // and the new handle must recover from what is on disk.
        _open.Remove(db);
        if (!crash)
        {
            db.Dispose();
        }

        // Only durability carries over. Meter, migrations, latency ring, clock and encryption go
        // back to their defaults on the reopened handle.
        return Open(durability);
    }

    private static byte[] Doc(string json) => Encoding.UTF8.GetBytes(json);

    /// <summary>
    /// TryGetById returns a nullable element, and .Value throws when it is null. A missing document
    /// therefore fails the test instead of reading as zero.
    /// </summary>
    private static long N(ILorrovexCollection c, string id, string field = "n") =>
        c.TryGetById(id)!.Value.GetProperty(field).GetInt64();

    [Fact]
    public void InsertMany_keeps_the_last_entry_of_a_repeated_id()
    {
        var db = Open();
        var c = db.GetCollection("c");
        // k07 already exists, so InsertMany must also overwrite a stored document and not only
        // settle duplicates inside the batch.
        c.InsertUtf8("k07", Doc("{\"n\":-1}"));
        // 40 entries over 20 ids in a scrambled order, each id written twice; the index batch is
        // sorted and collapsed to one row per key before it reaches the tree.
        var entries = new List<LorrovexCollectionUtf8Entry>();
        for (var round = 0; round < 2; round++)
        {
            for (var i = 0; i < 20; i++)
            {
                // 7 and 20 share no factor, so i = 0..19 reaches every k once (0, 7, 14, 1, 8, …).
                // Each round therefore writes all 20 ids, and round 1 stores 100 + k.
                var k = (i * 7) % 20;
                entries.Add(new LorrovexCollectionUtf8Entry($"k{k:D2}", Doc($"{{\"n\":{round * 100 + k}}}")));
            }
        }

        c.InsertMany(entries);

        c = Reopen(db).GetCollection("c");
        // Ids come back in ordinal order no matter how they were inserted.
        Assert.Equal(Enumerable.Range(0, 20).Select(k => $"k{k:D2}"), c.EnumerateDocumentIds());
        // Only the second round's values survive, for example k07 holds 107 and not 7 or -1.
        Assert.All(Enumerable.Range(0, 20), k => Assert.Equal(100 + k, N(c, $"k{k:D2}")));
    }

    [Fact]
    public void Prefix_enumeration_returns_only_ids_under_the_prefix_in_order()
    {
        var db = Open();
        var c = db.GetCollection("ev");
        // "a" and "ab|1" begin with "a" but not with "a|", and "b|1" sits outside the prefix.
        foreach (var id in new[] { "a|2", "ab|1", "a|10", "b|1", "a|1", "a" })
        {
            c.InsertUtf8(id, Doc("{}"));
        }

        // Secure durability has persisted each insert, so an abandoned handle loses nothing.
        c = Reopen(db, crash: true).GetCollection("ev");
        // Ordering is ordinal, not numeric: '1' sorts before '2', so "a|10" comes before "a|2".
        Assert.Equal(["a|1", "a|10", "a|2"], c.EnumerateDocumentIdsWithPrefix("a|"));
        Assert.Empty(c.EnumerateDocumentIdsWithPrefix("c"));
    }

    [Fact]
    public void Read_epoch_keeps_its_view_while_later_commits_land()
    {
        var db = Open();
        var c = db.GetCollection("c");
        c.InsertUtf8("x", Doc("{\"n\":1}"));

        // The epoch is taken before the replace and the insert, so its view stays fixed at n = 1
        // and holds only "x".
        var epoch = db.BeginReadEpoch();
        c.ReplaceUtf8("x", Doc("{\"n\":2}"));
        c.InsertUtf8("y", Doc("{\"n\":3}"));

        var view = epoch.GetCollection("c");
        Assert.Equal(LorrovexIsolationLevel.MvccPageSnapshot, epoch.Isolation);
        Assert.Equal(1, view.TryGetById("x")!.Value.GetProperty("n").GetInt64());
        Assert.Null(view.TryGetById("y"));
        Assert.Equal(["x"], view.EnumerateDocumentIds());
        using (var fresh = db.BeginReadEpoch())
        {
            Assert.Equal(["x", "y"], fresh.GetCollection("c").EnumerateDocumentIds());
            // A later epoch carries a strictly larger generation, which shows the two commits in
            // between advanced it.
            Assert.True(fresh.Generation > epoch.Generation);
        }

        epoch.Dispose();
        // A second Dispose is allowed. Only using the epoch after disposal throws.
        epoch.Dispose();
        Assert.Throws<ObjectDisposedException>(() => epoch.GetCollection("c"));
        // The live collection sees the replace that the old epoch hid.
        Assert.Equal(2, N(c, "x"));
    }

    [Fact]
    public void Write_batch_and_transaction_commit_as_one_or_not_at_all()
    {
        var db = Open();
        db.GetCollection("a").InsertUtf8("gone", Doc("{}"));

        using (var batch = db.BeginWriteBatch())
        {
            batch.UpsertUtf8("a", "1", Doc("{\"n\":1}"));
            batch.UpsertUtf8("b", "2", Doc("{\"n\":2}"));
            batch.Delete("a", "gone");
            // The increment sees the upsert made earlier in the same batch, so a/1 ends at 1 + 5 =
            // 6.
            batch.IncrementField("a", "1", "n", 5);
            batch.Commit();
        }

        using (var dropped = db.BeginWriteBatch())
        {
            // Disposing without Commit discards the batch, so "never" is not written.
            dropped.UpsertUtf8("a", "never", Doc("{}"));
        }

        using (var tx = db.BeginTransaction())
        {
            // Only one transaction may be open at a time, and a second BeginTransaction fails.
            Assert.Throws<LorrovexPersistenceException>(() => db.BeginTransaction());
            Assert.Equal(6, tx.TryGet("a", "1")!.Value.GetProperty("n").GetInt64());
            tx.UpsertUtf8("b", "3", Doc("{\"n\":3}"));
            tx.Commit();
            Assert.True(tx.IsCommitted);
        }

        using (var rolledBack = db.BeginTransaction())
        {
            rolledBack.UpsertUtf8("b", "4", Doc("{}"));
            // After Rollback, b/4 is never written.
            rolledBack.Rollback();
        }

        db = Reopen(db);
        // "gone" was deleted by the batch and "never" was dropped, so collection a holds only "1".
        Assert.Equal(["1"], db.GetCollection("a").EnumerateDocumentIds());
        Assert.Equal(6, N(db.GetCollection("a"), "1"));
        // b holds "2" from the batch and "3" from the committed transaction. The rolled-back "4"
        // is absent.
        Assert.Equal(["2", "3"], db.GetCollection("b").EnumerateDocumentIds());
    }

    [Fact]
    public async Task Fast_durability_journals_concurrent_writes_and_replays_them_after_a_crash()
    {
        var db = Open(LorrovexWriteDurability.Fast);
        var c = db.GetCollection("c");
        // Concurrent single writes are coalesced into groups that share one journal flush.
        await Task.WhenAll(Enumerable.Range(0, 8).Select(t => Task.Run(() =>
        {
            // 8 tasks × 25 inserts = 200 distinct ids. The id t7-24 carries 7 × 100 + 24 = 724.
            for (var i = 0; i < 25; i++)
            {
                c.InsertUtf8($"t{t}-{i:D2}", Doc($"{{\"n\":{t * 100 + i}}}"));
            }
        })));
        // This overwrites the 0 that task 0 wrote into t0-00.
        c.SetInt64Field("t0-00", "n", 77);
        // A non-empty sidecar shows the Fast writes sit in the journal that the crash reopen must
        // replay.
        Assert.True(((LorrovexDatabase)db).GetJournalSidecarLengthBytes() > 0);

        c = Reopen(db, crash: true).GetCollection("c");
        Assert.Equal(200, c.EnumerateDocumentIds().Count);
        Assert.Equal(724, N(c, "t7-24"));
        // The replay applies the later field update over the original insert.
        Assert.Equal(77, N(c, "t0-00"));
    }

    [Fact]
    public void SetInt64Field_overwrites_an_existing_int64_and_refuses_other_fields()
    {
        var db = Open();
        var c = db.GetCollection("c");
        c.InsertUtf8("x", Doc("{\"n\": 5, \"s\":\"t\", \"m\":-3}"));
        // The value does not fit in 32 bits, so this checks that the whole int64 range is stored.
        c.SetInt64Field("x", "n", -1234567890123);
        c.SetInt64Field("x", "m", 9);

        // "s" holds a string and "absent" does not exist, and both refuse an int64 write.
        Assert.Throws<LorrovexPersistenceException>(() => c.SetInt64Field("x", "s", 1));
        Assert.Throws<LorrovexPersistenceException>(() => c.SetInt64Field("x", "absent", 1));
        c = Reopen(db).GetCollection("c");
        var doc = c.TryGetById("x")!.Value;
        // After the reopen, "n" and "m" carry the new values and "s" is untouched.
        Assert.Equal((-1234567890123L, 9L, "t"), (doc.GetProperty("n").GetInt64(), doc.GetProperty("m").GetInt64(), doc.GetProperty("s").GetString()));
    }

    [Fact]
    public void Prometheus_text_reports_the_file_footprint_and_commit_latencies()
    {
        // A ring of 8 holds all three commit latencies, so the count below is 3 and not capped.
        var db = Open(latencyRing: 8);
        var c = db.GetCollection("c");
        for (var i = 0; i < 3; i++)
        {
            c.InsertUtf8($"d{i}", Doc("{}"));
        }

        var text = ((LorrovexDatabase)db).FormatPrometheusMetrics();
        var lines = text.Split('\n');
        Assert.Contains("# TYPE lorrovex_primary_file_bytes gauge", lines);
        // The file length is read at the same moment, so the reported gauge must match the file on
        // disk.
        Assert.Contains($"lorrovex_primary_file_bytes {new FileInfo(DbPath).Length}", lines);
        // Three single inserts make three commits, which puts the committed sequence at 3.
        Assert.Contains("lorrovex_live_committed_sequence 3", lines);
        Assert.Contains("lorrovex_recent_commit_duration_seconds_count 3", lines);
        // Every line that is neither empty nor a comment must be a metric name, an optional
        // quantile label and a number.
        Assert.All(lines.Where(l => l.Length > 0 && l[0] != '#'), l => Assert.Matches(@"^lorrovex_[a-z_]+(\{quantile=""[0-9.]+""\})? [0-9.E+-]+$", l));
    }

    [Fact]
    public void Engine_meter_reports_the_journal_chain_and_sequence_lag_until_compaction()
    {
        // A unique meter name keeps instruments from other meters out of the dictionary.
        using var meter = new Meter("dallabex-test-" + Guid.NewGuid().ToString("N"));
        var seen = new Dictionary<string, long>();
        using var listener = new MeterListener();
        listener.InstrumentPublished = (instrument, l) =>
        {
            if (instrument.Meter == meter)
            {
                l.EnableMeasurementEvents(instrument);
            }
        };
        // Only the last reported value per instrument name is kept, so each assert sees the most
        // recent reading.
        listener.SetMeasurementEventCallback<long>((instrument, value, _, _) => seen[instrument.Name] = value);
        listener.Start();

        var db = Open(LorrovexWriteDurability.Fast, meter);
        db.GetCollection("c").InsertUtf8("a", Doc("{}"));
        db.GetCollection("c").InsertUtf8("b", Doc("{}"));
        // Observable instruments report only when polled, so each check first forces a reading.
        listener.RecordObservableInstruments();
        Assert.True(seen["lorrovex.fs.journal_chain_footprint_bytes"] > 0);
        // The two Fast commits are still only in the journal, so the lag equals 2.
        Assert.Equal(2, seen["lorrovex.fs.live_sequence_lag"]);

        ((LorrovexDatabase)db).CompactStorage();
        listener.RecordObservableInstruments();
        // Compaction leaves no journal chain and no lag, and both readings drop to zero.
        Assert.Equal(0, seen["lorrovex.fs.journal_chain_footprint_bytes"]);
        Assert.Equal(0, seen["lorrovex.fs.live_sequence_lag"]);

        _open.Remove(db);
        db.Dispose();
        seen.Clear();
        // After Dispose, the engine's observable instruments report nothing, so the key stays
        // absent.
        listener.RecordObservableInstruments();
        Assert.False(seen.ContainsKey("lorrovex.fs.live_sequence_lag"));
    }

    [Fact]
    public void Secondary_index_query_follows_writes_and_reopen()
    {
        var db = Open();
        db.RegisterSecondaryIndex("c", "status", new LorrovexSecondaryIndexOptions());
        var c = db.GetCollection("c");
        c.InsertUtf8("1", Doc("{\"status\":\"open\"}"));
        c.InsertUtf8("2", Doc("{\"status\":\"done\"}"));
        c.InsertUtf8("3", Doc("{\"status\":\"open\"}"));
        // The replace moves "3" from "open" to "done", so its old index row must go.
        c.ReplaceUtf8("3", Doc("{\"status\":\"done\"}"));

        db = Reopen(db);
        Assert.Equal(["1"], db.FindDocuments("c", "status", LorrovexIndexedFieldQuery.EqualToJsonString("open")));
        // Order() is applied because FindDocuments' result order is not what is being checked.
        Assert.Equal(["2", "3"], db.FindDocuments("c", "status", LorrovexIndexedFieldQuery.EqualToJsonString("done")).Order());
    }

    [Fact]
    public void Index_registered_after_writes_keeps_every_document_readable()
    {
        var db = Open();
        var c = db.GetCollection("c");
        for (var i = 0; i < 20; i++)
        {
            c.InsertUtf8($"d{i:D2}", Doc($"{{\"n\":{i}}}"));
        }

        c.ReplaceUtf8("d03", Doc("{\"n\":103}"));
        // The deleted document and the replaced value test the index build against a store with
        // history.
        c.Delete("d07");
        // Registering an index rewrites the whole primary file, moving documents the commit did not touch.
        db.RegisterSecondaryIndex("c", "n", new LorrovexSecondaryIndexOptions());

        // Expected values in id order: 0..19 without 7, with d03 holding 103.
        var expected = Enumerable.Range(0, 20).Where(i => i != 7).Select(i => i == 3 ? 103L : i).ToArray();
        Assert.Equal(expected, c.EnumerateDocumentIds().Select(id => N(c, id)));
        c = Reopen(db, crash: true).GetCollection("c");
        Assert.Equal(expected, c.EnumerateDocumentIds().Select(id => N(c, id)));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Integer_range_queries_compare_numbers_with_and_without_an_index(bool indexed)
    {
        // AllowUnindexedQuery lets the unindexed case answer range queries without a secondary
        // index.
        var db = LorrovexDatabaseFactory.OpenOrCreate(new LorrovexOpenOptions { DatabaseFilePath = DbPath, CreateIfNotExists = true, AllowUnindexedQuery = true });
        _open.Add(db);
        if (indexed)
        {
            db.RegisterSecondaryIndex("c", "amount", new LorrovexSecondaryIndexOptions());
        }

        foreach (var (id, amount) in new[] { ("a", 5), ("b", 7), ("c", 12), ("d", 20), ("e", 99) })
        {
            db.GetCollection("c").InsertUtf8(id, Doc($"{{\"amount\":{amount}}}"));
        }

        // A text comparison would rank "5" above "15". Expecting only d (20) and e (99) proves the
        // values are compared as numbers.
        Assert.Equal(["d", "e"], db.Query("c").WhereGt("amount", 15).ToIds().Order());
        Assert.Equal(["a", "b", "c"], db.Query("c").WhereLt("amount", 15).ToIds().Order());
        // Both bounds are inclusive here: amounts 7 and 12 match, while 5 and 20 do not.
        Assert.Equal(["b", "c"], db.Query("c").WhereInt64Range("amount", 7, 12).ToIds().Order());
    }

    /// <summary>
    /// Each step logs its edge and inserts "m{to}" into meta, so the step's effect can be checked
    /// after the next open.
    /// </summary>
    private sealed class Step(uint from, uint to, List<string> log) : ILorrovexMigration
    {
        public uint FromVersion => from;

        public uint ToVersion => to;

        public void Apply(ILorrovexDatabase database)
        {
            log.Add($"{from}->{to}");
            database.GetCollection("meta").InsertUtf8($"m{to}", Doc("{}"));
        }
    }

    [Fact]
    public void Migrations_run_once_in_version_order_on_open()
    {
        var log = new List<string>();
        // The steps are given out of order, and 5→6 cannot be reached because nothing leads from 2
        // to 5.
        IReadOnlyList<ILorrovexMigration> ladder = [new Step(1, 2, log), new Step(5, 6, log), new Step(0, 1, log)];
        var db = Open(migrations: ladder);
        Assert.Equal(2u, db.SchemaVersion);
        // The chain runs 0→1 and then 1→2 and stops at version 2. The unreachable step never runs.
        Assert.Equal(["0->1", "1->2"], log);

        _open.Remove(db);
        db.Dispose();
        db = Open(migrations: ladder);
        Assert.Equal(2u, db.SchemaVersion);
        // On the second open the version is already 2, so the log stays the same and no step runs
        // again.
        Assert.Equal(["0->1", "1->2"], log);
        Assert.Equal(["m1", "m2"], db.GetCollection("meta").EnumerateDocumentIds());
    }

    /// <summary>
    /// Only GetUtcNow is overridden, and it returns whatever the test last put in Now.
    /// </summary>
    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now { get; set; }

        public override DateTimeOffset GetUtcNow() => Now;
    }

    /// <summary>
    /// 32 bytes of the fill value registered under id "k". Key(1) and Key(2) share the id but not
    /// the key material.
    /// </summary>
    private static LorrovexEncryptionAtRestOptions Key(byte fill) =>
        new() { KeyId = "k", SecretProvider = new LorrovexStaticSecretProvider().Register("k", Enumerable.Repeat(fill, 32).ToArray()) };

    [Fact]
    public void PackToSingleFile_leaves_one_file_that_reads_back()
    {
        var db = Open(LorrovexWriteDurability.Fast);
        var c = db.GetCollection("c");
        for (var i = 0; i < 5; i++)
        {
            c.InsertUtf8($"d{i}", Doc($"{{\"n\":{i}}}"));
        }

        c.Delete("d1");
        ((LorrovexDatabase)db).PackToSingleFile();

        // After packing, the directory holds only the primary and no journal or side files.
        Assert.Equal([DbPath], Directory.GetFiles(_dir));
        c = Reopen(db, crash: true).GetCollection("c");
        Assert.Equal(["d0", "d2", "d3", "d4"], c.EnumerateDocumentIds());
        Assert.Equal(4, N(c, "d4"));
    }

    [Fact]
    public void Ttl_vacuum_deletes_only_documents_expired_by_the_clock()
    {
        var clock = new Clock { Now = new DateTimeOffset(2030, 1, 1, 0, 0, 0, TimeSpan.Zero) };
        var db = (LorrovexDatabase)Open(clock: clock);
        var c = db.GetCollection("c");
        // "past" expires an hour before the clock, and "soon" expires thirty minutes after it.
        c.InsertUtf8("past", Doc("{\"_lorrovex_expiresAtUtc\":\"2029-12-31T23:00:00Z\"}"));
        c.InsertUtf8("soon", Doc("{\"_lorrovex_expiresAtUtc\":\"2030-01-01T00:30:00Z\"}"));
        c.InsertUtf8("keep", Doc("{\"n\":1}"));

        // Only "past" has expired, so the first vacuum removes exactly one document.
        Assert.Equal(1, db.TryVacuumExpiredDocuments());
        Assert.Equal(["keep", "soon"], c.EnumerateDocumentIds());
        clock.Now = clock.Now.AddHours(1);
        // An hour later "soon" has expired too. "keep" has no expiry field and is never removed.
        Assert.Equal(1, db.TryVacuumExpiredDocuments());
        // Nothing is left to expire, so the count is 0.
        Assert.Equal(0, db.TryVacuumExpiredDocuments());
        Assert.Equal(["keep"], Reopen(db).GetCollection("c").EnumerateDocumentIds());
    }

    [Fact]
    public async Task Backup_quiesce_refuses_writes_until_resume()
    {
        var db = (LorrovexDatabase)Open();
        var c = db.GetCollection("c");
        var asyncC = db.GetAsyncCollection("c");
        c.InsertUtf8("a", Doc("{}"));
        c.InsertUtf8("b", Doc("{}"));

        // The snapshot records the state when the quiesce began. A second quiesce fails while the
        // first is still in effect.
        Assert.True(db.TryQuiesceForBackup(out var snapshot));
        Assert.False(db.TryQuiesceForBackup(out _));
        // Two inserts give sequence 2, and the recorded length matches the primary on disk.
        Assert.Equal((2ul, new FileInfo(DbPath).Length), (snapshot.LastCommittedSequence, snapshot.PrimaryFileLengthBytes));
        // Every write path is refused while quiesced: single insert, delete, InsertMany, both
        // async forms and an async batch commit.
        Assert.Throws<LorrovexPersistenceException>(() => c.InsertUtf8("c", Doc("{}")));
        Assert.Throws<LorrovexPersistenceException>(() => c.Delete("a"));
        Assert.Throws<LorrovexPersistenceException>(() => c.InsertMany([new("d", Doc("{}"))]));
        await Assert.ThrowsAsync<LorrovexPersistenceException>(() => asyncC.InsertUtf8Async("e", Doc("{}")));
        await Assert.ThrowsAsync<LorrovexPersistenceException>(() => asyncC.InsertManyAsync([new("f", Doc("{}"))]));
        using (var batch = db.BeginAsyncWriteBatch())
        {
            batch.UpsertUtf8("c", "g", Doc("{}"));
            await Assert.ThrowsAsync<LorrovexPersistenceException>(() => batch.CommitAsync());
        }

        Assert.True(db.TryResumeAfterBackup());
        // Resume succeeds once. A second resume finds nothing to resume.
        Assert.False(db.TryResumeAfterBackup());
        c.InsertUtf8("c", Doc("{}"));
        // Only "c", written after the resume, joins "a" and "b". Nothing attempted during the
        // quiesce appears.
        Assert.Equal(["a", "b", "c"], Reopen(db).GetCollection("c").EnumerateDocumentIds());
    }

    [Fact]
    public void ReadChanges_returns_the_writes_after_the_cursor_before_and_after_reopen()
    {
        var db = (LorrovexDatabase)Open(LorrovexWriteDurability.Fast);
        var c = db.GetCollection("c");
        c.InsertUtf8("a", Doc("{}"));
        c.InsertUtf8("b", Doc("{}"));
        c.Delete("a");
        db.GetCollection("d").InsertUtf8("x", Doc("{}"));

        // Cursor 0 returns every write in commit order, including the delete of "a".
        var all = db.ReadChanges(new LorrovexChangeCursor(0));
        Assert.Equal(
            [("c", "a", LorrovexWriteOperationKind.Upsert), ("c", "b", LorrovexWriteOperationKind.Upsert), ("c", "a", LorrovexWriteOperationKind.Delete), ("d", "x", LorrovexWriteOperationKind.Upsert)],
            all.Select(r => (r.CollectionName, r.DocumentId, r.Kind)));
        // The start sequence is inclusive, so reading from the third commit yields the sequences
        // of the third and fourth changes.
        Assert.Equal(all.Select(r => r.Sequence).Skip(2), db.TryReadJournalCommits(all[2].Sequence, 10).Select(l => l.Sequence));
        // The cursor is exclusive: starting at b's sequence yields the delete of "a" and then "x".
        Assert.Equal(["a", "x"], db.ReadChanges(new LorrovexChangeCursor(all[1].Sequence)).Select(r => r.DocumentId));

        db = (LorrovexDatabase)Reopen(db);
        // After a clean reopen there are no journal commits to read, yet ReadChanges below still
        // answers from the same cursor.
        Assert.Empty(db.TryReadJournalCommits(0, 10));
        Assert.Equal(["a", "x"], db.ReadChanges(new LorrovexChangeCursor(all[1].Sequence)).Select(r => r.DocumentId));
        // maxEntries 1 after a's sequence stops at the next change, which is "b".
        Assert.Equal(["b"], db.ReadChanges(new LorrovexChangeCursor(all[0].Sequence), maxEntries: 1).Select(r => r.DocumentId));
    }

    [Fact]
    public void Query_selects_ids_by_field_and_by_key()
    {
        var db = Open();
        db.RegisterSecondaryIndex("c", "s", new LorrovexSecondaryIndexOptions());
        var c = db.GetCollection("c");
        foreach (var (id, s) in new[] { ("b1", "x"), ("a2", "y"), ("a1", "x"), ("c1", "y"), ("b2", "x") })
        {
            c.InsertUtf8(id, Doc($"{{\"s\":\"{s}\"}}"));
        }

        // Matches come back in ordinal id order (a1, b1, b2), not in insert order.
        Assert.Equal(["a1", "b1", "b2"], db.Query("c").WhereEq("s", "x").ToIds());
        Assert.Equal(["b1", "b2"], db.Query("c").WhereEq("s", "x").WhereKeyStartsWith("b").ToIds());
        // The lower key bound is inclusive and the upper one exclusive, so a2 and b1 match but b2
        // does not.
        Assert.Equal(["a2", "b1"], db.Query("c").WhereKeyBetween("a2", "b2").ToIds());
        // The ordered matches are a1, b1, b2. Skip 1 then Limit 1 leaves b1.
        Assert.Equal(["b1"], db.Query("c").WhereIn("s", "x").Skip(1).Limit(1).ToIds());
        Assert.Equal(["a1", "a2"], db.Query("c").WhereKeyStartsWith("a").ToIds());
    }

    [Fact]
    public void Key_value_collection_puts_scans_and_deletes()
    {
        var db = Open();
        // The collection returned by GetCollection also serves the key-value interface.
        var kv = (ILorrovexKeyValueCollection)db.GetCollection("kv");
        foreach (var k in new[] { "u:2", "v:1", "u:1", "u:3" })
        {
            // The anonymous object serializes to a JSON object with the key stored in property
            // "k".
            kv.Put(k, JsonSerializer.SerializeToElement(new { k }));
        }

        kv.Put("u:1", JsonSerializer.SerializeToElement(new { k = "again" }));
        kv.Delete("u:3");

        kv = (ILorrovexKeyValueCollection)Reopen(db).GetCollection("kv");
        // u:1 was overwritten and u:3 deleted, so the prefix scan returns only u:1 and u:2.
        Assert.Equal(["u:1", "u:2"], kv.PrefixScan("u:"));
        // The start key is included, and v:1 sorts before the end key "w".
        Assert.Equal(["u:2", "v:1"], kv.Scan("u:2", "w"));
        Assert.Equal("again", kv.Get("u:1")!.Value.GetProperty("k").GetString());
        Assert.Null(kv.Get("u:3"));
    }

    [Fact]
    public void Vector_index_finds_the_nearest_neighbours()
    {
        var db = (LorrovexDatabase)Open();
        var c = db.GetCollection("v");
        c.InsertUtf8("east", Doc("{\"e\":[1,0]}"));
        c.InsertUtf8("west", Doc("{\"e\":[-1,0]}"));
        // east and west exist before registration, so the index must take in documents that are
        // already stored.
        db.RegisterVectorIndex("v", "e", 2);
        c.InsertUtf8("north", Doc("{\"e\":[0,1]}"));
        c.InsertUtf8("northeast", Doc("{\"e\":[1,1]}"));

        db = (LorrovexDatabase)Reopen(db);
        // For [1, 0.2], east ranks first and northeast second under both Euclidean and cosine
        // measures.
        Assert.Equal(["east", "northeast"], db.FindNearestVectors("v", "e", [1f, 0.2f], 2).Select(m => m.DocumentId));
        Assert.Equal(["north", "northeast", "east"], db.FindNearestVectors("v", "e", [0f, 1f], 3).Select(m => m.DocumentId));
    }

    [Fact]
    public void Spatial_index_finds_the_boxes_that_intersect()
    {
        var db = (LorrovexDatabase)Open();
        var c = db.GetCollection("s");
        c.InsertUtf8("a", Doc("{\"minX\":0,\"minY\":0,\"maxX\":2,\"maxY\":2}"));
        // "a" is indexed at registration and "b" afterwards. "c" is added after the reopen.
        db.RegisterSpatialIndex("s");
        c.InsertUtf8("b", Doc("{\"minX\":5,\"minY\":5,\"maxX\":6,\"maxY\":6}"));
        db = (LorrovexDatabase)Reopen(db);
        c = db.GetCollection("s");
        c.InsertUtf8("c", Doc("{\"minX\":1,\"minY\":1,\"maxX\":3,\"maxY\":3}"));
        // "none" lacks three of the four bounds and is expected to be absent from every result.
        c.InsertUtf8("none", Doc("{\"minX\":1}"));

        // The box 1.5–1.8 lies inside a (0–2) and c (1–3) and away from b (5–6).
        Assert.Equal(["a", "c"], db.FindSpatialIntersects("s", new LorrovexBoundingBox(1.5, 1.5, 1.8, 1.8)).Order());
        // The box 2.5–5.5 touches b at 5 and c up to 3. a ends at 2, below 2.5, so it is excluded.
        Assert.Equal(["b", "c"], db.FindSpatialIntersects("s", new LorrovexBoundingBox(2.5, 2.5, 5.5, 5.5)).Order());
    }

    [Fact]
    public async Task Async_collection_session_writes_read_back_after_reopen()
    {
        var db = (LorrovexDatabase)Open();
        var c = db.GetAsyncCollection("c");
        await c.InsertUtf8Async("a", Doc("{\"n\":1}"));
        await c.InsertManyAsync([new("b", Doc("{\"n\":2}")), new("c", Doc("{\"n\":3}"))]);
        await c.ReplaceUtf8Async("a", Doc("{\"n\":10}"));
        // b goes from 2 to 7 and a is replaced with 10, which the reopen confirms.
        await c.IncrementFieldAsync("b", "n", 5);
        await c.DeleteAsync("c");
        // The async insert refuses an id that already exists.
        await Assert.ThrowsAsync<LorrovexPersistenceException>(() => c.InsertUtf8Async("a", Doc("{}")));

        var sync = Reopen(db).GetCollection("c");
        Assert.Equal(["a", "b"], sync.EnumerateDocumentIds());
        Assert.Equal((10L, 7L), (N(sync, "a"), N(sync, "b")));
    }

    [Fact]
    public void Encrypted_files_hold_no_plaintext_and_open_only_with_the_right_key()
    {
        var db = Open(encryption: Key(1));
        var c = db.GetCollection("c");
        c.InsertUtf8("a", Doc("{\"s\":\"plaintext-marker-a\"}"));
        c.InsertUtf8("b", Doc("{\"s\":\"plaintext-marker-b\"}"));
        _open.Remove(db);
        db.Dispose();

        // Latin1 maps each byte to one character, so the search runs over the raw bytes of every
        // file the engine left.
        Assert.All(Directory.GetFiles(_dir), f => Assert.DoesNotContain("plaintext-marker", Encoding.Latin1.GetString(File.ReadAllBytes(f))));
        // The same key id with different key material fails to open, and so does an open without
        // encryption.
        Assert.Throws<LorrovexPersistenceException>(() => Open(encryption: Key(2)));
        Assert.Throws<LorrovexPersistenceException>(() => Open());
        Assert.Equal("plaintext-marker-b", Open(encryption: Key(1)).GetCollection("c").TryGetById("b")!.Value.GetProperty("s").GetString());
    }

    [Fact]
    public void Large_InsertMany_after_a_delete_keeps_every_document_and_the_delete()
    {
        var db = Open();
        var c = db.GetCollection("c");
        c.InsertMany(Enumerable.Range(0, 400).Select(i => new LorrovexCollectionUtf8Entry($"a{i:D3}", Doc("{}"))).ToList());
        c.Delete("a300");
        // A batch of 1024 rows or more, and larger than the directory tree, rebuilds that tree.
        c.InsertMany(Enumerable.Range(0, 1100).Select(i => new LorrovexCollectionUtf8Entry($"b{i:D4}", Doc("{}"))).ToList());

        Assert.Equal(1499, c.EnumerateDocumentIds().Count);
        Assert.DoesNotContain("a300", c.EnumerateDocumentIds());
        Assert.Equal(1499, Reopen(db).GetCollection("c").EnumerateDocumentIds().Count);
    }

    [Fact]
    public void Delete_after_PackToSingleFile_shrinks_the_packed_primary_and_reopens()
    {
        var db = Open();
        var c = db.GetCollection("c");
        for (var i = 0; i < 5; i++)
        {
            c.InsertUtf8($"d{i}", Doc($"{{\"n\":{i}}}"));
        }

        ((LorrovexDatabase)db).PackToSingleFile();
        c.Delete("d1");

        c = Reopen(db).GetCollection("c");
        Assert.Equal(["d0", "d2", "d3", "d4"], c.EnumerateDocumentIds());
        Assert.Equal(4, N(c, "d4"));
    }

    [Fact]
    public void Dotted_index_field_ignores_a_later_top_level_property_of_the_same_name()
    {
        var db = Open();
        db.RegisterSecondaryIndex("c", "a.b", new LorrovexSecondaryIndexOptions());
        var c = db.GetCollection("c");
        c.InsertUtf8("x", Doc("{\"a\":{\"z\":1},\"b\":7}"));
        c.InsertUtf8("y", Doc("{\"a\":{\"b\":7}}"));

        Assert.Equal(["y"], db.FindDocuments("c", "a.b", LorrovexIndexedFieldQuery.EqualToInt64(7)));
    }

    [Fact]
    public void Whole_file_encrypted_primary_stays_readable_after_a_write()
    {
        LorrovexOpenOptions Options(LorrovexEncryptionAtRestOptions? encryption) =>
            new() { DatabaseFilePath = DbPath, CreateIfNotExists = true, SingleFileVolume = false, EncryptionAtRest = encryption };
        using (var plain = LorrovexDatabaseFactory.OpenOrCreate(Options(null)))
        {
            for (var i = 0; i < 4; i++)
            {
                plain.GetCollection("c").InsertUtf8($"d{i}", Doc($"{{\"s\":\"{new string((char)('a' + i), 40_000)}\"}}"));
            }
        }

        // Version 1 layout: magic, version, key id, then the whole primary as one AES-GCM seal.
        var key = Enumerable.Repeat((byte)1, 32).ToArray();
        // The key array holds the same 32 bytes that Key(1) registers under "k", so the engine can
        // unseal the rewritten file.
        File.WriteAllBytes(DbPath, [.. "MENC"u8, 1, 0, 0, 0, 1, 0, (byte)'k', .. LorrovexAesGcmSeal.Seal(key, File.ReadAllBytes(DbPath), "DALLABEX-PRIMARY-V1k"u8)]);
        using (var db = LorrovexDatabaseFactory.OpenOrCreate(Options(Key(1))))
        {
            db.GetCollection("c").InsertUtf8("e", Doc("{\"s\":\"x\"}"));
        }

        using var reopened = LorrovexDatabaseFactory.OpenOrCreate(Options(Key(1)));
        // The insert on the wrapped file keeps all four large documents and adds "e".
        Assert.Equal(["d0", "d1", "d2", "d3", "e"], reopened.GetCollection("c").EnumerateDocumentIds());
        Assert.All(Enumerable.Range(0, 4), i => Assert.Equal(new string((char)('a' + i), 40_000), reopened.GetCollection("c").TryGetById($"d{i}")!.Value.GetProperty("s").GetString()));
    }

    [Fact]
    public void Encrypted_primary_takes_an_insert_and_a_delete_after_reopen()
    {
        var db = Open(encryption: Key(1));
        // 3000 entries in one batch under encryption, then closed so the writes below run on a
        // reopened handle.
        db.GetCollection("c").InsertMany(Enumerable.Range(0, 3000).Select(i => new LorrovexCollectionUtf8Entry($"a{i:D4}", Doc("{}"))).ToList());
        _open.Remove(db);
        db.Dispose();

        // Each commit cuts the primary back to its catalog and regrows it; the delete regrows it
        // over the last page that the cut dropped from memory.
        db = Open(encryption: Key(1));
        var c = db.GetCollection("c");
        c.InsertUtf8("b", Doc("{}"));
        c.Delete("a0001");
        _open.Remove(db);
        db.Dispose();

        c = Open(encryption: Key(1)).GetCollection("c");
        // 3000 + 1 insert − 1 delete = 3000 documents.
        Assert.Equal(3000, c.EnumerateDocumentIds().Count);
        Assert.NotNull(c.TryGetById("b"));
    }

    [Fact]
    public async Task Change_feed_returns_whole_commits_and_keeps_async_secure_writes()
    {
        var db = (LorrovexDatabase)Open();
        await db.GetAsyncCollection("c").InsertUtf8Async("a", Doc("{}"));
        using (var batch = db.BeginWriteBatch())
        {
            batch.UpsertUtf8("c", "b", Doc("{}"));
            batch.UpsertUtf8("c", "c", Doc("{}"));
            batch.Commit();
        }

        db.GetCollection("c").InsertUtf8("d", Doc("{}"));
        // maxEntries 2 would end inside the batch, so the whole batch commit is returned and three
        // entries come back.
        var first = db.ReadChanges(new LorrovexChangeCursor(0), maxEntries: 2);
        Assert.Equal(["a", "b", "c"], first.Select(r => r.DocumentId));
        // From the last sequence of that page, the next commit is the insert of "d".
        Assert.Equal(["d"], db.ReadChanges(new LorrovexChangeCursor(first[^1].Sequence), maxEntries: 1).Select(r => r.DocumentId));
    }

    [Fact]
    public void InsertMany_with_a_repeated_id_leaves_no_stale_index_rows_and_a_failed_one_no_lost_collection()
    {
        var db = (LorrovexDatabase)Open();
        db.RegisterSecondaryIndex("c", "s", new LorrovexSecondaryIndexOptions());
        db.RegisterCompoundIndex("c", "k", "n");
        var c = db.GetCollection("c");
        // The second entry for "a" wins, so the x row in both indexes must be gone.
        c.InsertMany([new("a", Doc("{\"s\":\"x\",\"k\":\"x\",\"n\":1}")), new("a", Doc("{\"s\":\"y\",\"k\":\"y\",\"n\":2}"))]);
        // b's surviving document has no s, k or n, so b leaves no rows in either index.
        c.InsertMany([new("b", Doc("{\"s\":\"x\",\"k\":\"x\",\"n\":1}")), new("b", Doc("{}"))]);
        var n = db.GetCollection("n");
        // "[1]" is not a JSON object, so the batch fails. The following insert checks that the
        // collection is still usable.
        Assert.Throws<LorrovexPersistenceException>(() => n.InsertMany([new("a", Doc("{}")), new("b", Doc("[1]"))]));
        n.InsertUtf8("c", Doc("{}"));

        db = (LorrovexDatabase)Reopen(db);
        Assert.Empty(db.Query("c").WhereEq("s", "x").ToIds());
        Assert.Equal(["a"], db.Query("c").WhereEq("s", "y").ToIds());
        Assert.Empty(db.FindSecondaryIndexIdsOrderedByInt64Field("c", "k", LorrovexIndexedFieldQuery.EqualToJsonString("x"), "n", false, 0, 10));
        // Collection "n" still exists after the failed batch.
        Assert.Equal(["c", "n"], db.EnumerateCollectionNames());
    }

    [Fact]
    public void Query_with_an_or_clause_pages_in_ordinal_order()
    {
        var db = Open();
        db.RegisterSecondaryIndex("c", "s", new LorrovexSecondaryIndexOptions());
        db.GetCollection("c").InsertUtf8("a", Doc("{\"s\":\"y\"}"));
        db.GetCollection("c").InsertUtf8("b", Doc("{\"s\":\"x\"}"));

        // Both documents match the $or. Limit 1 keeps "a", so paging follows id order and not the
        // order of the clauses.
        Assert.Equal(["a"], db.Query("c").Where("{\"$or\":[{\"s\":\"x\"},{\"s\":\"y\"}]}"u8).Limit(1).ToIds());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task SetStringField_keeps_a_value_over_65535_bytes_through_a_crash(bool viaAsync)
    {
        var db = (LorrovexDatabase)Open(LorrovexWriteDurability.Fast);
        db.GetCollection("c").InsertUtf8("a", Doc("{\"s\":\"t\",\"n\":1}"));
        // 70000 one-byte UTF-8 characters put the value past 65535 bytes.
        var big = new string('q', 70000);
        if (viaAsync)
        {
            await db.GetAsyncCollection("c").SetStringFieldAsync("a", "s", big);
        }
        else
        {
            db.GetCollection("c").SetStringField("a", "s", big);
        }

        var c = Reopen(db, crash: true).GetCollection("c");
        Assert.Equal(big, c.TryGetById("a")!.Value.GetProperty("s").GetString());
        // The string rewrite leaves the sibling field n unchanged.
        Assert.Equal(1, N(c, "a"));
    }

    [Fact]
    public async Task Fast_batches_among_concurrent_single_writes_do_not_deadlock()
    {
        var db = Open(LorrovexWriteDurability.Fast);
        // Disposed here rather than by the fixture, which would hang on a deadlocked database.
        _open.Remove(db);
        var c = db.GetCollection("c");
        await Task.WhenAll(Enumerable.Range(0, 4).Select(t => Task.Run(() =>
        {
            for (var i = 0; i < 100; i++)
            {
                // Every tenth write (i = 0, 10, …, 90) is a one-entry InsertMany batch mixed in
                // with the single inserts.
                if (i % 10 == 0)
                {
                    c.InsertMany([new($"m{t}-{i:D2}", Doc("{}"))]);
                }
                else
                {
                    c.InsertUtf8($"t{t}-{i:D2}", Doc("{}"));
                }
            }
        }))).WaitAsync(TimeSpan.FromSeconds(30));

        // The WaitAsync timeout turns a hang into a failure, and the 4 × 100 distinct ids must all
        // land.
        Assert.Equal(400, c.EnumerateDocumentIds().Count);
        db.Dispose();
    }
}
