/*
 * Drives the CLI end to end through CliRun, which runs Program.Main in-process over a fresh
 * temporary store seeded by the host example and captures the exit code, stdout and stderr. Tests
 * parse stdout as JSON. Some tests follow a command that changes the store with a second CLI call,
 * such as instances get or history export, or read the store directly to see what the command left
 * behind. Exit code 0 marks success, and 5 marks a reported mistake, with text on stderr and
 * nothing on stdout. Exit code 4 marks a timeout while writing output.
 */
using System.Text.Json;
using BriveRel.Persistence;

namespace BriveRel.Cli.Tests;

/// <summary>One test per CLI command, through Program.Main on a store the host example seeded.</summary>
public class CliCommandTests
{
    /// <summary>
    /// Parses a whole CLI output, or one line of it, as JSON; output that is not JSON fails the
    /// test here with a parse exception.
    /// </summary>
    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    private static async Task<WorkflowInstanceStatus> StatusAsync(CliRun run, string instanceId)
    {
        var (code, stdout, _) = await run.Cli("instances", "get", instanceId);
        Assert.Equal(0, code);
        // The CLI prints the status as an integer, so the number is cast back to the enum. Exit
        // code 0 is asserted first, so a failed lookup fails the test there rather than at the
        // parse.
        return (WorkflowInstanceStatus)Json(stdout).GetProperty("status").GetInt32();
    }

    private static async Task<string[]> HistoryKindsAsync(CliRun run, string instanceId)
    {
        var (code, stdout, _) = await run.Cli("history", "export", instanceId);
        Assert.Equal(0, code);
        // History export prints one JSON event per line. RemoveEmptyEntries drops the empty piece
        // after the final newline, and each remaining line's "kind" is collected in printed order.
        return stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => Json(l).GetProperty("kind").GetString()!).ToArray();
    }

    [Fact]
    public async Task No_arguments_print_usage_with_exit_code_5()
    {
        var (code, stdout, stderr) = await CliRun.Main([]);

        // With no arguments the usage text goes to stderr only, so stdout stays empty.
        Assert.Equal((5, ""), (code, stdout));
        Assert.Contains("briverel instances list --store <path>", stderr);
    }

    [Fact]
    public async Task Instances_list_shows_every_seeded_instance_with_its_status()
    {
        using var run = await CliRun.SeedAsync("talrevio");

        var (code, stdout, stderr) = await run.Cli("instances", "list");

        Assert.Equal((0, ""), (code, stderr));
        // The list is a JSON array of headers, keyed here by instanceId.value; ToDictionary would
        // throw if two headers shared an id.
        var statuses = Json(stdout).EnumerateArray().ToDictionary(
            h => h.GetProperty("instanceId").GetProperty("value").GetString()!,
            h => (WorkflowInstanceStatus)h.GetProperty("status").GetInt32());
        // The seeded instances cover a completed run, a failed run and two waiting ones: one
        // stopped at a human task and one at a signal wait.
        Assert.Equal(WorkflowInstanceStatus.Completed, statuses[run.Ids.CompletedInstance]);
        Assert.Equal(WorkflowInstanceStatus.Failed, statuses[run.Ids.FailedInstance]);
        Assert.Equal(WorkflowInstanceStatus.Waiting, statuses[run.Ids.TaskInstance]);
        Assert.Equal(WorkflowInstanceStatus.Waiting, statuses[run.Ids.SignalInstance]);
    }

    [Theory]
    [InlineData("dallabex")]
    [InlineData("talrevio")]
    public async Task Auto_provider_finds_the_store_of_either_kind(string provider)
    {
        using var run = await CliRun.SeedAsync(provider);

        // The arguments already name --provider, so Cli appends only --store, and "auto" has to
        // work out which provider wrote the store.
        var (code, stdout, _) = await run.Cli("instances", "get", run.Ids.CompletedInstance, "--provider", "auto");

        Assert.Equal(0, code);
        Assert.Equal(run.Ids.CompletedInstance, Json(stdout).GetProperty("instanceId").GetProperty("value").GetString());
    }

    [Fact]
    public async Task Instances_get_of_an_unknown_id_fails_with_exit_code_5()
    {
        using var run = await CliRun.SeedAsync("talrevio");

        var (code, stdout, stderr) = await run.Cli("instances", "get", "no-such-instance");

        Assert.Equal((5, ""), (code, stdout));
        Assert.Contains("no-such-instance not found", stderr);
    }

    [Fact]
    public async Task History_export_writes_one_event_per_line()
    {
        using var run = await CliRun.SeedAsync("dallabex");

        var kinds = await HistoryKindsAsync(run, run.Ids.TaskInstance);

        // The task instance ran one activity to completion and then stopped at its human task, so
        // humanTaskCreated is the last event.
        Assert.Equal(["workflowStarted", "activityScheduled", "activityCompleted", "humanTaskCreated"], kinds);
        // A second export checks that the raw output carries the seeded task id somewhere.
        Assert.Contains(run.Ids.TaskId, (await run.Cli("history", "export", run.Ids.TaskInstance)).Out);
    }

    [Fact]
    public async Task Signal_moves_the_waiting_instance_to_completed()
    {
        using var run = await CliRun.SeedAsync("talrevio");

        // The payload is raw JSON passed as a single argument.
        var (code, stdout, stderr) = await run.Cli("signal", run.Ids.SignalInstance, run.Ids.SignalName, "--payload", """{"carrier":"x"}""");

        Assert.Equal((0, ""), (code, stderr));
        Assert.Equal($"Signaled {run.Ids.SignalInstance} name={run.Ids.SignalName}", stdout.Trim());
        // A separate instances get call reads the status back from the store, so the signal was
        // persisted and the instance ran to its end.
        Assert.Equal(WorkflowInstanceStatus.Completed, await StatusAsync(run, run.Ids.SignalInstance));
    }

    [Fact]
    public async Task Retry_activity_schedules_a_new_invocation_of_the_failed_activity()
    {
        using var run = await CliRun.SeedAsync("dallabex");

        var (code, stdout, stderr) = await run.Cli("retry", "activity", run.Ids.FailedInstance, run.Ids.FailedInvocationId);

        Assert.Equal((0, ""), (code, stderr));
        // Takes the last space-separated word of the confirmation line as the new invocation id.
        var newInvocation = stdout.Trim().Split(' ')[^1];
        Assert.NotEqual(run.Ids.FailedInvocationId, newInvocation);
        var history = (await run.Cli("history", "export", run.Ids.FailedInstance)).Out.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // The retry appends an activityScheduled event for the new id as the final history line.
        Assert.Equal(("activityScheduled", newInvocation), (Json(history[^1]).GetProperty("kind").GetString(), Json(history[^1]).GetProperty("invocationId").GetString()));
    }

    [Fact]
    public async Task Task_complete_moves_the_instance_on_and_a_second_completion_fails()
    {
        using var run = await CliRun.SeedAsync("talrevio");

        var (code, stdout, stderr) = await run.Cli("task", "complete", run.Ids.TaskInstance, run.Ids.TaskId, "--result", """{"approved":false}""");

        Assert.Equal((0, ""), (code, stderr));
        Assert.Equal($"Completed task {run.Ids.TaskId} on {run.Ids.TaskInstance}", stdout.Trim());
        // Completing the task records humanTaskCompleted, and the workflow moves straight on to a
        // signal wait, so these are the last two kinds.
        Assert.Equal(["humanTaskCompleted", "signalWaitStarted"], (await HistoryKindsAsync(run, run.Ids.TaskInstance))[^2..]);
        // Reads the task row through the persistence layer rather than the CLI, so the task store
        // itself, not only history, shows the completion.
        Assert.Equal(WorkflowTaskStatus.Completed, await run.TaskRowStatusAsync());
        // The repeat passes no --result. It is refused with exit code 5 because the task is no
        // longer open.
        var again = await run.Cli("task", "complete", run.Ids.TaskInstance, run.Ids.TaskId);
        Assert.Equal(5, again.Code);
        Assert.Contains("already completed", again.Err);
    }

    [Fact]
    public async Task Cancel_cancels_a_waiting_instance()
    {
        using var run = await CliRun.SeedAsync("dallabex");

        var (code, stdout, stderr) = await run.Cli("cancel", run.Ids.TaskInstance, "--reason", "operator");

        // One tuple holds the code, the empty stderr and the confirmation, so a failure message
        // shows all three together.
        Assert.Equal((0, "", $"Canceled {run.Ids.TaskInstance}"), (code, stderr, stdout.Trim()));
        Assert.Equal(WorkflowInstanceStatus.Canceled, await StatusAsync(run, run.Ids.TaskInstance));
    }

    [Fact]
    public async Task Definition_get_prints_the_saved_definition()
    {
        using var run = await CliRun.SeedAsync("dallabex");

        var (code, stdout, stderr) = await run.Cli("definition", "get", "order", "1");

        Assert.Equal((0, ""), (code, stderr));
        var metadata = Json(stdout).GetProperty("metadata");
        // workflowId is serialized as an object with a value field, while version is a plain
        // number.
        Assert.Equal(("order", 1), (metadata.GetProperty("workflowId").GetProperty("value").GetString(), metadata.GetProperty("version").GetInt32()));
    }

    /// <summary>
    /// Two cases cover both formats and both stores. Each expected fragment is how that format
    /// renders the "approve" human task.
    /// </summary>
    [Theory]
    [InlineData("dallabex", "mermaid", "n_task_2[\"approve (humanTask)\"]")]
    [InlineData("talrevio", "bpmn", "<bpmn:userTask id=\"task-2\" name=\"approve\">")]
    public async Task Graph_of_a_definition_in_mermaid_or_bpmn(string provider, string format, string expected)
    {
        using var run = await CliRun.SeedAsync(provider);

        var (code, stdout, stderr) = await run.Cli("graph", "order", "1", "--format", format);

        Assert.Equal((0, ""), (code, stderr));
        Assert.Contains(expected, stdout);
    }

    [Theory]
    [InlineData("talrevio", "mermaid", "flowchart TD")]
    [InlineData("dallabex", "bpmn", "<bpmn:process id=\"order\"")]
    public async Task Graph_of_an_instance_uses_its_definition(string provider, string format, string expected)
    {
        using var run = await CliRun.SeedAsync(provider);

        // --instance takes the place of a workflow id and version; the graph is drawn from the
        // definition the signal instance was started with.
        var (code, stdout, stderr) = await run.Cli("graph", "--instance", run.Ids.SignalInstance, "--format", format);

        Assert.Equal((0, ""), (code, stderr));
        Assert.Contains(expected, stdout);
    }

    [Fact]
    public async Task Bpmn_export_then_import_dry_run_and_saved_under_another_tenant()
    {
        using var run = await CliRun.SeedAsync("talrevio");
        // The export is asserted to give XML even though --format mermaid is passed.
        var exported = await run.Cli("bpmn", "export", "order", "1", "--format", "mermaid");
        Assert.Equal(0, exported.Code);
        Assert.StartsWith("<?xml", exported.Out);
        // Writes the XML into the run's temporary directory so import can read it by path; Dispose
        // removes the file.
        var file = run.TempFile("order.bpmn", exported.Out);

        // Without --store, the import only parses the file and prints the resulting definition as
        // JSON. This is a dry run that saves nothing.
        var dry = await CliRun.Main(["bpmn", "import", file]);
        Assert.Equal((0, ""), (dry.Code, dry.Err));
        Assert.Equal("order", Json(dry.Out).GetProperty("metadata").GetProperty("workflowId").GetProperty("value").GetString());
        // order v1 is not found under the acme tenant (exit 5). So the seeded definition lives
        // under another tenant, and nothing has been imported there yet.
        Assert.Equal(5, (await run.Cli("definition", "get", "order", "1", "--tenant", "acme")).Code);

        var saved = await run.Cli("bpmn", "import", file, "--tenant", "acme");
        // With the --store that Cli appends and with --tenant, the import saves the definition and
        // confirms it by workflow id and version.
        Assert.Equal((0, "Imported order v1"), (saved.Code, saved.Out.Trim()));
        var loaded = await run.Cli("definition", "get", "order", "1", "--tenant", "acme");
        // The definition loaded back reports acme as its tenant.
        Assert.Equal("acme", Json(loaded.Out).GetProperty("metadata").GetProperty("tenantId").GetProperty("value").GetString());
    }

    [Fact]
    public async Task Audit_list_shows_the_event_the_host_recorded()
    {
        using var run = await CliRun.SeedAsync("talrevio");

        var (code, stdout, stderr) = await run.Cli("audit", "list");

        Assert.Equal((0, ""), (code, stderr));
        // Seeding leaves exactly one audit entry, the host's save of the definition; Assert.Single
        // fails on any other count.
        var entry = Assert.Single(Json(stdout).EnumerateArray());
        Assert.Equal(("definition.save", "host-example"), (entry.GetProperty("action").GetString(), entry.GetProperty("actor").GetString()));
    }

    [Fact]
    public async Task A_timeout_gives_exit_code_4()
    {
        using var run = await CliRun.SeedAsync("dallabex");

        // Calls Main directly to pass a stdout that throws on WriteLine. The CLI turns the
        // TimeoutException into exit code 4 instead of letting it escape.
        var (code, _, _) = await CliRun.Main(["audit", "list", "--store", run.Store, "--provider", "dallabex"], new TimingOutWriter());

        Assert.Equal(4, code);
    }

    /// <summary>An output stream that times out, as a stalled pipe can.</summary>
    private sealed class TimingOutWriter : StringWriter
    {
        /// <summary>
        /// Only the string overloads of WriteLine and WriteLineAsync throw; other writes still
        /// buffer text as in a plain StringWriter.
        /// </summary>
        public override void WriteLine(string? value) => throw new TimeoutException();
        public override Task WriteLineAsync(string? value) => throw new TimeoutException();
    }
}
