using BriveRel.Persistence.DallaBex;
using BriveRel.Persistence.TalreVio;
namespace BriveRel.Cli.Tests;
public class ScratchTmp
{
    [Theory][InlineData("dallabex")][InlineData("talrevio")]
    public async Task TaskRow(string provider)
    {
        using var run = await CliRun.SeedAsync(provider);
        string Show() {
            if (provider == "dallabex") { var t = DallaBexPersistenceFactory.OpenOrCreate(run.Store); try { var r = t.TaskStore.GetAsync(TenantId.Default, new WorkflowInstanceId(run.Ids.TaskInstance), run.Ids.TaskId).Result; return r.IsError(out var e) ? "ERR " + e!.Message : r.GetValue().Status.ToString(); } finally { t.Database.Dispose(); } }
            var x = TalreVioPersistenceFactory.TryOpen(run.Store).GetValue(); try { var r = x.TaskStore.GetAsync(TenantId.Default, new WorkflowInstanceId(run.Ids.TaskInstance), run.Ids.TaskId).Result; return r.IsError(out var e) ? "ERR " + e!.Message : r.GetValue().Status.ToString(); } finally { x.Database.Dispose(); }
        }
        var before = Show();
        var res = await run.Cli("task", "complete", run.Ids.TaskInstance, run.Ids.TaskId);
        Assert.Fail($"{provider}: before={before} after={Show()} code={res.Code}");
    }
}
