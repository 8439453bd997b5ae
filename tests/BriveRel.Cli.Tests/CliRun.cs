/*
 * Gives each CLI test its own temporary directory holding a store seeded by the host example. It
 * runs Program.Main in-process with Console.Out and Console.Error swapped for string buffers. Cli
 * appends the store and provider to any command, and TaskRowStatusAsync opens the same store
 * directly to check what a command wrote. Dispose deletes the directory and everything in it.
 */
using BriveRel.Cli;
using BriveRel.Examples;
using BriveRel.Persistence;
using BriveRel.Persistence.DallaBex;
using BriveRel.Persistence.TalreVio;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BriveRel.Cli.Tests;

/// <summary>A temporary store seeded by the host example, and runs of <see cref="Program.Main"/> against it.</summary>
public sealed class CliRun : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory makes a new, uniquely named directory for each run, so runs never
    /// share a store.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("briverel-cli-").FullName;

    public string Provider { get; private set; } = "dallabex";
    public string Store { get; private set; } = "";
    /// <summary>
    /// Set by SeedAsync; until then it holds null.
    /// </summary>
    public SeededIds Ids { get; private set; } = null!;

    public static async Task<CliRun> SeedAsync(string provider)
    {
        var run = new CliRun { Provider = provider };
        // The store path is "workflows" inside the run's directory. Seeding receives that path and
        // returns the ids the tests look up.
        run.Store = Path.Combine(run._dir, "workflows");
        run.Ids = await HostExample.SeedAsync(provider, run.Store);
        return run;
    }

    public string TempFile(string name, string text)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>Runs the command on this store with this provider (unless the arguments name another).</summary>
    public Task<(int Code, string Out, string Err)> Cli(params string[] args) =>
        Main([.. args, "--store", Store, .. args.Contains("--provider") ? Array.Empty<string>() : ["--provider", Provider]]);

    public static async Task<(int Code, string Out, string Err)> Main(string[] args, TextWriter? stdout = null)
    {
        var (oldOut, oldErr) = (Console.Out, Console.Error);
        var (outWriter, errWriter) = (new StringWriter(), new StringWriter());
        // When a caller supplies its own writer, that writer receives stdout, and the returned Out
        // is the unused buffer's empty text.
        Console.SetOut(stdout ?? outWriter);
        Console.SetError(errWriter);
        try
        {
            var code = await Program.Main(args);
            return (code, outWriter.ToString(), errWriter.ToString());
        }
        finally
        {
            // Restored even when Main throws, so later runs write to the real console again.
            Console.SetOut(oldOut);
            Console.SetError(oldErr);
        }
    }

    /// <summary>The seeded human task's row in the store's task store, read as a host would after the CLI ran.</summary>
    public async Task<WorkflowTaskStatus> TaskRowStatusAsync()
    {
        IDisposable database;
        ITaskStore tasks;
        if (Provider == "talrevio")
        {
            // talrevio opens an existing store, while dallabex opens or creates one. Both give a
            // database handle to dispose and a task store to read.
            var t = TalreVioPersistenceFactory.TryOpen(Store).GetValue();
            (database, tasks) = (t.Database, t.TaskStore);
        }
        else
        {
            var d = DallaBexPersistenceFactory.OpenOrCreate(Store);
            (database, tasks) = (d.Database, d.TaskStore);
        }

        // Disposing the database after the read closes the handle before the next CLI call or
        // Dispose deletes the directory.
        using (database)
        {
            // Looks the task up under the default tenant, by the seeded instance id and task id.
            return (await tasks.GetAsync(TenantId.Default, new WorkflowInstanceId(Ids.TaskInstance), Ids.TaskId)).GetValue().Status;
        }
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);
}
