using System.Threading;
using DallaBex.IO;

namespace DallaBex;

/// <summary>
/// Entry points for opening a database; both overloads defer to the shared open pipeline so sync
/// and async opens follow the same step order.
/// </summary>
public static class LorrovexDatabaseFactory
{
    /// <summary>
    /// Opens or creates the database. When <paramref name="fileAccess"/> is omitted, <see cref="PhysicalFileAccess"/> is used;
    /// pass another <see cref="IFileAccessPort"/> implementation for isolation or testing.
    /// </summary>
    public static ILorrovexDatabase OpenOrCreate(
        LorrovexOpenOptions options,
        IFileAccessPort? fileAccess = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        return LorrovexDatabaseOpenPipeline.Open(options, fileAccess);
    }

    /// <summary>
    /// Asynchronous open. Requires a file access port that offers asynchronous persistence
    /// (for example <see cref="PhysicalFileAccess"/>).
    /// </summary>
    public static Task<ILorrovexDatabase> OpenOrCreateAsync(
        LorrovexOpenOptions options,
        IFileAccessPort? fileAccess = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Throws before any file is touched if options is null; the pipeline later rejects ports
        // without async persistence.
        return LorrovexDatabaseOpenPipeline.OpenAsync(options, fileAccess, cancellationToken);
    }

    /// <summary>
    /// Returns null unless Fast durability with a positive group commit interval is configured.
    /// </summary>
    internal static LorrovexFastJournalGroupCommitCoordinator? CreateGroupCommitCoordinator(LorrovexOpenOptions options, string path, IFileAccessPort files) =>
        LorrovexDatabaseOpenPipeline.CreateGroupCommitCoordinator(options, path, files);
}
