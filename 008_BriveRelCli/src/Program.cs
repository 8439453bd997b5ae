/*
 * Parses operator commands from the argument array, opens a workflow store bundle for the
 * requested path, provider and tenant, runs one read or runtime operation, and reports the outcome
 * as a process exit code. Main matches the leading words against fixed patterns and dispatches to
 * one handler. Most handlers check their positional arguments, call TryOpen, use the bundle's
 * instance, event, definition or audit store or its runtime, and dispose the bundle in a finally
 * block. Options are found anywhere in the array by ReadOption, while positional values are read
 * at fixed indexes. Read results are printed as indented JSON through WriteResult, and errors go
 * to standard error with exit code 5.
 */
using System.Globalization;
using System.Text.Json;
using BriveRel.Runtime;
using BriveRel.Sdk.CSharp;

namespace BriveRel.Cli;

/// <summary>Operator CLI for workflow instances. All persistence access must use TalreVio or DallaBex stores.</summary>
public static class Program
{
    /// <summary>
    /// Web defaults give camelCase property names, and indentation keeps the JSON readable for
    /// operators. WriteResult and the store-less BPMN import output both use these options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// Exit codes are 0 on success, 5 for usage and operation errors, and 4 when a TimeoutException
    /// escapes a handler; any other exception propagates. A help word is recognized only as the
    /// sole argument, and help still returns 5 because it goes through PrintUsage.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        if (args.Length == 0 || args is [ "-h" or "--help" or "help" ])
        {
            return PrintUsage();
        }

        try
        {
            // Patterns are tried top to bottom and match only the leading words, so trailing
            // positionals and options stay in the same array for the handler to read. Both graph
            // and bpmn export go to ExportGraphAsync, which tells them apart by args[0].
            return args switch
            {
                ["instances", "list", ..] => await ListInstancesAsync(args).ConfigureAwait(false),
                ["instances", "get", ..] => await GetInstanceAsync(args).ConfigureAwait(false),
                ["history", "export", ..] => await ExportHistoryAsync(args).ConfigureAwait(false),
                ["cancel", ..] => await CancelInstanceAsync(args).ConfigureAwait(false),
                ["signal", ..] => await SignalInstanceAsync(args).ConfigureAwait(false),
                ["retry", "activity", ..] => await RetryActivityAsync(args).ConfigureAwait(false),
                ["task", "complete", ..] => await CompleteTaskAsync(args).ConfigureAwait(false),
                ["definition", "get", ..] => await GetDefinitionAsync(args).ConfigureAwait(false),
                ["graph", ..] => await ExportGraphAsync(args).ConfigureAwait(false),
                ["bpmn", "import", ..] => await ImportBpmnAsync(args).ConfigureAwait(false),
                ["bpmn", "export", ..] => await ExportGraphAsync(args).ConfigureAwait(false),
                ["audit", "list", ..] => await ListAuditAsync(args).ConfigureAwait(false),
                _ => PrintUsage(),
            };
        }
        catch (TimeoutException)
        {
            return 4;
        }
    }

    /// <summary>
    /// Help goes to standard error rather than standard output, so it never mixes with JSON or
    /// exported graph text. It returns 5, the same code that every failed argument check returns.
    /// </summary>
    private static int PrintUsage()
    {
        Console.Error.WriteLine(
            """
            BriveRel operator CLI (store-local; for Nexus use TalreVio paths under dataDirectory/workflows/).

            Usage:
              briverel instances list --store <path> [--provider auto|talrevio|dallabex] [--tenant <id>]
              briverel instances get <instanceId> --store <path> [--provider ...] [--tenant <id>]
              briverel history export <instanceId> --store <path> [--provider ...] [--tenant <id>]
              briverel cancel <instanceId> --store <path> [--reason <text>] [--provider ...] [--tenant <id>]
              briverel signal <instanceId> <signalName> [--payload <json>] --store <path> [--provider ...] [--tenant <id>]
              briverel retry activity <instanceId> <invocationId> --store <path> [--provider ...] [--tenant <id>]
              briverel task complete <instanceId> <taskId> [--result <json>] --store <path> [--provider ...] [--tenant <id>]
              briverel definition get <workflowId> <version> --store <path> [--provider ...] [--tenant <id>]
              briverel graph <workflowId> <version> --store <path> [--format mermaid|bpmn] [--provider ...] [--tenant <id>]
              briverel graph --instance <instanceId> --store <path> [--format mermaid|bpmn] [--provider ...] [--tenant <id>]
              briverel bpmn export <workflowId> <version> --store <path> [--provider ...] [--tenant <id>]
              briverel bpmn import <file.xml> [--store <path>] [--provider ...] [--tenant <id>]
              briverel audit list --store <path> [--provider ...] [--tenant <id>]

            Nexus examples:
              briverel instances list --store /var/lib/nexus/workflows/platform/workflows.lorrovex --provider talrevio --tenant platform
              briverel instances list --store /var/lib/nexus/workflows/clients/acme/workflows.lorrovex --provider talrevio --tenant acme
              briverel cancel <id> --store .../clients/acme/workflows.lorrovex --provider talrevio --tenant acme

            Notes:
              - Default --provider is auto (prefer TalreVio open, else DallaBex).
              - Default --tenant is "default". Nexus client stores use the client slug; platform uses "platform".
              - Opening a live store while Nexus Host holds the file may fail — stop Host or operate on a backup copy.
            """);
        return 5;
    }

    /// <summary>
    /// Takes no positional arguments, so only the --store, --provider and --tenant options matter.
    /// </summary>
    private static async Task<int> ListInstancesAsync(string[] args)
    {
        if (!TryOpen(args, out var bundle, out var tenant, out var exitCode))
        {
            return exitCode;
        }

        try
        {
            // bundle is non-null here because TryOpen returned true, and the null-forgiving
            // operator relies on that.
            var result = await bundle!.InstanceStore.ListAsync(tenant).ConfigureAwait(false);
            return WriteResult(result);
        }
        finally
        {
            // The bundle holds the open store, so it is disposed in finally whether the store call
            // returns or throws. Every handler below follows the same pattern.
            await bundle!.DisposeAsync().ConfigureAwait(false);
        }
    }

    private static async Task<int> GetInstanceAsync(string[] args)
    {
        // The instance id sits at args[2], after the two command words.
        if (args.Length < 3)
        {
            return PrintUsage();
        }
        if (!TryOpen(args, out var bundle, out var tenant, out var exitCode))
        {
            return exitCode;
        }

        try
        {
            var result = await bundle!.InstanceStore.GetAsync(tenant, new WorkflowInstanceId(args[2])).ConfigureAwait(false);
            return WriteResult(result);
        }
        finally
        {
            await bundle!.DisposeAsync().ConfigureAwait(false);
        }
    }

    private static async Task<int> ExportHistoryAsync(string[] args)
    {
        if (args.Length < 3)
        {
            return PrintUsage();
        }
        if (!TryOpen(args, out var bundle, out var tenant, out var exitCode))
        {
            return exitCode;
        }

        try
        {
            // Events are written as one serialized event per line rather than as a JSON array, so
            // the output can be processed line by line.
            var history = await bundle!.EventStore
                .LoadHistoryAsync(tenant, new WorkflowInstanceId(args[2]), 0)
                .ConfigureAwait(false);
            // A load error stops the command before any event is printed.
            if (history.IsError(out var error))
            {
                await Console.Error.WriteLineAsync(error.Message).ConfigureAwait(false);
                return 5;
            }

            foreach (var evt in history.GetValue())
            {
                await Console.Out.WriteLineAsync(WorkflowJsonSerializer.SerializeEvent(evt)).ConfigureAwait(false);
            }

            return 0;
        }
        finally
        {
            await bundle!.DisposeAsync().ConfigureAwait(false);
        }
    }

    private static async Task<int> CancelInstanceAsync(string[] args)
    {
        // cancel has a single command word, so the instance id is args[1] rather than args[2].
        if (args.Length < 2)
        {
            return PrintUsage();
        }
        if (!TryOpen(args, out var bundle, out var tenant, out var exitCode))
        {
            return exitCode;
        }

        try
        {
            // Without --reason, the runtime receives the fixed reason cli-cancel.
            var reason = ReadOption(args, "--reason") ?? "cli-cancel";
            var result = await bundle!.Runtime.CancelAsync(
                    tenant,
                    new WorkflowInstanceId(args[1]),
                    reason)
                .ConfigureAwait(false);
            if (result.IsError(out var error))
            {
                await Console.Error.WriteLineAsync(error.Message).ConfigureAwait(false);
                return 5;
            }

            await Console.Out.WriteLineAsync($"Canceled {args[1]}").ConfigureAwait(false);
            return 0;
        }
        finally
        {
            await bundle!.DisposeAsync().ConfigureAwait(false);
        }
    }

    private static async Task<int> SignalInstanceAsync(string[] args)
    {
        // The instance id is expected at args[1] and the signal name at args[2].
        if (args.Length < 3)
        {
            return PrintUsage();
        }
        if (!TryOpen(args, out var bundle, out var tenant, out var exitCode))
        {
            return exitCode;
        }

        try
        {
            // The payload is passed on as raw text, and without --payload an empty JSON object is
            // sent. The CLI does not parse or check it before calling the runtime.
            var payload = ReadOption(args, "--payload") ?? "{}";
            var result = await bundle!.Runtime.SignalAsync(
                    tenant,
                    new WorkflowInstanceId(args[1]),
                    args[2],
                    payload)
                .ConfigureAwait(false);
            if (result.IsError(out var error))
            {
                await Console.Error.WriteLineAsync(error.Message).ConfigureAwait(false);
                return 5;
            }

            await Console.Out.WriteLineAsync($"Signaled {args[1]} name={args[2]}").ConfigureAwait(false);
            return 0;
        }
        finally
        {
            await bundle!.DisposeAsync().ConfigureAwait(false);
        }
    }

    private static async Task<int> RetryActivityAsync(string[] args)
    {
        // retry activity <instanceId> <invocationId>
        if (args.Length < 4)
        {
            return PrintUsage();
        }
        if (!TryOpen(args, out var bundle, out var tenant, out var exitCode))
        {
            return exitCode;
        }

        try
        {
            // args[2] is the instance id and args[3] the invocation id. On success, the runtime's
            // returned value is printed as the new invocation.
            var result = await bundle!.Runtime.RetryActivityAsync(
                    tenant,
                    new WorkflowInstanceId(args[2]),
                    args[3])
                .ConfigureAwait(false);
            if (result.IsError(out var error))
            {
                await Console.Error.WriteLineAsync(error.Message).ConfigureAwait(false);
                return 5;
            }

            await Console.Out.WriteLineAsync($"Retried activity; new invocation {result.GetValue()}").ConfigureAwait(false);
            return 0;
        }
        finally
        {
            await bundle!.DisposeAsync().ConfigureAwait(false);
        }
    }

    private static async Task<int> CompleteTaskAsync(string[] args)
    {
        // task complete <instanceId> <taskId> [--result <json>]
        if (args.Length < 4)
        {
            return PrintUsage();
        }
        if (!TryOpen(args, out var bundle, out var tenant, out var exitCode))
        {
            return exitCode;
        }

        try
        {
            // Without --result, the task is completed with the body {"approved":true}, so leaving
            // out the option approves the task.
            var resultJson = ReadOption(args, "--result") ?? """{"approved":true}""";
            var result = await bundle!.Runtime.CompleteHumanTaskAsync(
                    tenant,
                    new WorkflowInstanceId(args[2]),
                    args[3],
                    resultJson)
                .ConfigureAwait(false);
            if (result.IsError(out var error))
            {
                await Console.Error.WriteLineAsync(error.Message).ConfigureAwait(false);
                return 5;
            }

            await Console.Out.WriteLineAsync($"Completed task {args[3]} on {args[2]}").ConfigureAwait(false);
            return 0;
        }
        finally
        {
            await bundle!.DisposeAsync().ConfigureAwait(false);
        }
    }

    private static async Task<int> GetDefinitionAsync(string[] args)
    {
        // The version must parse as an invariant-culture integer. For example, definition get
        // orders 3 gives version 3, while v3 or a missing version prints usage before any store is
        // opened.
        if (args.Length < 4 || !int.TryParse(args[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var version))
        {
            return PrintUsage();
        }
        if (!TryOpen(args, out var bundle, out var tenant, out var exitCode))
        {
            return exitCode;
        }

        try
        {
            var result = await bundle!.DefinitionStore
                .LoadAsync(tenant, new WorkflowId(args[2]), version)
                .ConfigureAwait(false);
            return WriteResult(result);
        }
        finally
        {
            await bundle!.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Resolves a definition either from an instance or from a workflow id and version, then
    /// renders it as BPMN or Mermaid text.
    /// </summary>
    private static async Task<int> ExportGraphAsync(string[] args)
    {
        // graph <workflowId> <version> ; graph --instance <id>
        if (!TryOpen(args, out var bundle, out var tenant, out var exitCode))
        {
            return exitCode;
        }

        try
        {
            WorkflowDefinition definition;
            // --instance takes precedence over positional arguments. The store is opened before
            // any positional check, so a missing --store is reported even when the positionals are
            // also missing.
            var instanceArg = ReadOption(args, "--instance");
            if (!string.IsNullOrWhiteSpace(instanceArg))
            {
                // The instance header holds the workflow id and definition version, so the graph
                // shows that exact version rather than some other one.
                var header = await bundle!.InstanceStore.GetAsync(tenant, new WorkflowInstanceId(instanceArg)).ConfigureAwait(false);
                if (!header.IsSuccess(out var h, out var err))
                {
                    await Console.Error.WriteLineAsync(err.Message).ConfigureAwait(false);
                    return 5;
                }

                var loaded = await bundle.DefinitionStore
                    .LoadAsync(tenant, h.WorkflowId, h.DefinitionVersion)
                    .ConfigureAwait(false);
                if (!loaded.IsSuccess(out definition, out err))
                {
                    await Console.Error.WriteLineAsync(err.Message).ConfigureAwait(false);
                    return 5;
                }
            }
            else
            {
                // For example, graph orders 3 gives offset 1 and reads the id from args[1] and the
                // version from args[2]. bpmn export orders 3 gives offset 2 and reads args[2] and
                // args[3].
                var offset = args[0] == "bpmn" ? 2 : 1; // graph <wf> <ver> vs bpmn export <wf> <ver>
                var wfPos = offset;
                var verPos = offset + 1;
                // The check uses <= because verPos is an index. A missing or non-integer version
                // prints usage.
                if (args.Length <= verPos || !int.TryParse(args[verPos], NumberStyles.Integer, CultureInfo.InvariantCulture, out var version))
                {
                    return PrintUsage();
                }

                var loaded = await bundle!.DefinitionStore
                    .LoadAsync(tenant, new WorkflowId(args[wfPos]), version)
                    .ConfigureAwait(false);
                if (!loaded.IsSuccess(out definition, out var err))
                {
                    await Console.Error.WriteLineAsync(err.Message).ConfigureAwait(false);
                    return 5;
                }
            }

            // bpmn export always produces BPMN and ignores --format. For graph, the comparison
            // below is case-insensitive, and any value other than bpmn, including a typo, falls
            // back to Mermaid.
            var format = args[0] == "bpmn" ? "bpmn" : (ReadOption(args, "--format") ?? "mermaid");
            var exported = string.Equals(format, "bpmn", StringComparison.OrdinalIgnoreCase)
                ? Bpmn20WorkflowExporter.Export(definition)
                : MermaidWorkflowExporter.Export(definition);
            if (exported.IsError(out var exportError))
            {
                await Console.Error.WriteLineAsync(exportError.Message).ConfigureAwait(false);
                return 5;
            }

            await Console.Out.WriteLineAsync(exported.GetValue()!).ConfigureAwait(false);
            return 0;
        }
        finally
        {
            await bundle!.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The XML file is read and imported before any store is touched, so a missing or invalid file
    /// fails without opening the store.
    /// </summary>
    private static async Task<int> ImportBpmnAsync(string[] args)
    {
        // bpmn import <file.xml> [--store <store>] [--provider] [--tenant]
        if (args.Length < 3)
        {
            return PrintUsage();
        }
        // The path is args[2], after the bpmn import words, and a relative path is resolved
        // against the current directory by the file APIs.
        var path = args[2];
        if (!File.Exists(path))
        {
            await Console.Error.WriteLineAsync($"BPMN file not found: {path}").ConfigureAwait(false);
            return 5;
        }

        var xml = await File.ReadAllTextAsync(path).ConfigureAwait(false);
        var imported = Bpmn20WorkflowImporter.Import(xml);
        if (imported.IsError(out var importError))
        {
            await Console.Error.WriteLineAsync(importError.Message).ConfigureAwait(false);
            return 5;
        }

        var definition = imported.GetValue();
        // Without --store, the definition is only printed as JSON and no store is opened. Going on
        // to TryOpen would otherwise fail on the missing store option.
        if (ReadOption(args, "--store") is null)
        {
            await Console.Out.WriteLineAsync(JsonSerializer.Serialize(definition, JsonOptions)).ConfigureAwait(false);
            return 0;
        }

        if (!TryOpen(args, out var bundle, out var tenant, out var exitCode))
        {
            return exitCode;
        }

        try
        {
            // The record copy replaces the metadata's tenant with the target tenant. The saved
            // definition therefore names the tenant it is stored under, whatever the imported XML
            // produced.
            var withTenant = definition with
            {
                Metadata = definition.Metadata with { TenantId = tenant },
            };
            var saved = await bundle!.DefinitionStore.SaveAsync(tenant, withTenant).ConfigureAwait(false);
            if (saved.IsError(out var saveError))
            {
                await Console.Error.WriteLineAsync(saveError.Message).ConfigureAwait(false);
                return 5;
            }

            await Console.Out.WriteLineAsync($"Imported {withTenant.Metadata.WorkflowId.Value} v{withTenant.Metadata.Version}").ConfigureAwait(false);
            return 0;
        }
        finally
        {
            await bundle!.DisposeAsync().ConfigureAwait(false);
        }
    }

    private static async Task<int> ListAuditAsync(string[] args)
    {
        if (!TryOpen(args, out var bundle, out var tenant, out var exitCode))
        {
            return exitCode;
        }

        try
        {
            // Whether AuditStore is present depends on the provider opened. A missing store is
            // reported as an error with code 5 rather than as an empty list.
            if (bundle!.AuditStore is null)
            {
                await Console.Error.WriteLineAsync("Audit store is unavailable for this provider.").ConfigureAwait(false);
                return 5;
            }

            // 100 is passed as a fixed second argument, and no option changes it.
            var result = await bundle.AuditStore.ListAsync(tenant, 100).ConfigureAwait(false);
            return WriteResult(result);
        }
        finally
        {
            await bundle!.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Resolves the tenant and store options and opens the bundle. The tenant is assigned on every
    /// path, defaulting to TenantId.Default, even when opening fails. When this returns true, the
    /// caller owns the bundle and must dispose it. When it returns false, exitCode is 5 and the
    /// message has already been written to standard error.
    /// </summary>
    private static bool TryOpen(string[] args, out CliStoreBundle? bundle, out TenantId tenant, out int exitCode)
    {
        bundle = null;
        var tenantRaw = ReadOption(args, "--tenant") ?? TenantId.Default.Value;
        tenant = new TenantId(tenantRaw);

        var storePath = ReadOption(args, "--store");
        if (storePath is null)
        {
            Console.Error.WriteLine("--store <path> is required.");
            exitCode = 5;
            return false;
        }

        // auto is passed through unchanged, and CliStoreBundle.Open receives the provider text as
        // given.
        var provider = ReadOption(args, "--provider") ?? "auto";
        var opened = CliStoreBundle.Open(storePath, provider);
        if (!opened.IsSuccess(out bundle, out var error))
        {
            Console.Error.WriteLine(error.Message);
            // Lock-related failures are recognized by words in the message or by the error code,
            // and they only add a hint; the exit code stays 5 either way.
            if (error.Message.Contains("already", StringComparison.OrdinalIgnoreCase)
                || error.Message.Contains("lock", StringComparison.OrdinalIgnoreCase)
                || error.Code.Contains("LOCK", StringComparison.OrdinalIgnoreCase))
            {
                Console.Error.WriteLine(
                    "Hint: stop Nexus Host / product host, or run against a backup copy of the .lorrovex file.");
            }
            exitCode = 5;
            return false;
        }

        exitCode = 0;
        return true;
    }

    /// <summary>
    /// Shared output for read commands. A success value is serialized with JsonOptions to standard
    /// output; an error message goes to standard error and returns 5.
    /// </summary>
    private static int WriteResult<T>(Robotico.Result.Result<T> result)
    {
        if (result.IsError(out var error))
        {
            Console.Error.WriteLine(error.Message);
            return 5;
        }

        Console.Out.WriteLine(JsonSerializer.Serialize(result.GetValue(), JsonOptions));
        return 0;
    }

    /// <summary>
    /// Returns the value after the first exact, case-sensitive match of name, or null. The loop
    /// stops one short of the end so the value index is always in range. For example, in [cancel,
    /// id, --reason], --reason is last, so null is returned and the default reason applies.
    /// </summary>
    private static string? ReadOption(string[] args, string name)
    {
        for (var index = 0; index < args.Length - 1; index++)
        {
            if (args[index] == name)
            {
                return args[index + 1];
            }
        }

        return null;
    }
}
