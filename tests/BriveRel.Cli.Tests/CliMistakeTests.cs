/*
 * Runs Program.Main with arguments that are each wrong in one way. The CLI is expected to answer
 * with exit code 5 and a message on stderr, leaving stdout empty, rather than throwing. Most tests
 * need no seeded store, because the mistake is caught before any store is opened.
 */
namespace BriveRel.Cli.Tests;

/// <summary>The harmless mistakes the CLI checks for: each ends with exit code 5 and a message on stderr.</summary>
public class CliMistakeTests
{
    [Fact]
    public async Task Missing_store_is_reported()
    {
        var (code, stdout, stderr) = await CliRun.Main(["instances", "list"]);

        Assert.Equal((5, "", "--store <path> is required."), (code, stdout, stderr.Trim()));
    }

    [Fact]
    public async Task Unknown_provider_is_reported_without_creating_a_store()
    {
        // A unique path under the temp directory that does not exist; the provider name is
        // rejected before anything is created there.
        var store = Path.Combine(Path.GetTempPath(), "briverel-cli-" + Guid.NewGuid().ToString("N"));

        var (code, _, stderr) = await CliRun.Main(["audit", "list", "--store", store, "--provider", "sqlite"]);

        Assert.Equal((5, "Unknown --provider 'sqlite'. Use auto|talrevio|dallabex."), (code, stderr.Trim()));
        Assert.False(File.Exists(store));
    }

    [Theory]
    [InlineData("definition", "get", "order", "one")]
    [InlineData("graph", "order", "v1")]
    public async Task Non_numeric_version_prints_usage(params string[] args)
    {
        var store = Path.Combine(Path.GetTempPath(), "briverel-cli-" + Guid.NewGuid().ToString("N"));
        try
        {
            // Appends a store and the dallabex provider, so the non-numeric version is the only
            // mistake.
            var (code, stdout, stderr) = await CliRun.Main([.. args, "--store", store, "--provider", "dallabex"]);

            Assert.Equal((5, ""), (code, stdout));
            Assert.Contains("Usage:", stderr);
        }
        finally
        {
            // Removes the file in case the CLI created the store before rejecting the version;
            // File.Delete does nothing when the file is absent.
            File.Delete(store);
        }
    }

    [Fact]
    public async Task A_store_of_the_other_kind_is_reported_not_thrown()
    {
        using var run = await CliRun.SeedAsync("talrevio");

        // The failure to read this path with dallabex comes back as a message on stderr with exit
        // code 5, not as an exception.
        var (code, stdout, stderr) = await CliRun.Main(["instances", "list", "--store", run.Store + ".lorrovex", "--provider", "dallabex"]);

        Assert.Equal((5, ""), (code, stdout));
        Assert.StartsWith("Failed to parse database file.", stderr);
    }

    [Fact]
    public async Task Missing_bpmn_file_is_reported()
    {
        // No --store is given: the file is checked before any store is needed, and the message
        // echoes the path as typed.
        var (code, stdout, stderr) = await CliRun.Main(["bpmn", "import", "no-such-file.bpmn"]);

        Assert.Equal((5, "", "BPMN file not found: no-such-file.bpmn"), (code, stdout, stderr.Trim()));
    }
}
