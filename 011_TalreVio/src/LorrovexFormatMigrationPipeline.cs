using System.Buffers.Binary;
using System.Collections.Immutable;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio;

/// <summary>
/// Ordered migration steps from <see cref="ILorrovexFormatMigration.FromRevision"/> to
/// <see cref="ILorrovexFormatMigration.ToRevision"/>. The built-in step list is empty.
/// </summary>
public static class LorrovexFormatMigrationPipeline
{
    /// <summary>
    /// Only this revision is accepted; the probe result is compared for exact equality, so both
    /// older and newer files are rejected.
    /// </summary>
    private const uint CurrentFormatRevision = 5u;

    private static readonly ImmutableArray<ILorrovexFormatMigration> BuiltInSteps =
        ImmutableArray<ILorrovexFormatMigration>.Empty;

    /// <summary>
    /// Empty while no built-in steps exist; the steps argument of TryMigrateToCurrent is not
    /// consulted by the code below.
    /// </summary>
    public static ImmutableArray<ILorrovexFormatMigration> DefaultSteps => BuiltInSteps;

    /// <summary>
    /// If the primary file is already at the current format revision, returns success.
    /// Any other revision returns an error. When the header cannot be probed, returns the
    /// probe error unless <paramref name="failWhenNoStepRegistered"/> is false.
    /// </summary>
    public static Result TryMigrateToCurrent(
        LorrovexLiveOpenOptions openOptions,
        ImmutableArray<ILorrovexFormatMigration>? steps = null,
        bool failWhenNoStepRegistered = true)
    {
        ArgumentNullException.ThrowIfNull(openOptions);
        if (string.IsNullOrWhiteSpace(openOptions.DatabaseFilePath))
        {
            return Result.Error(new SimpleError(
                "Database file path is required.",
                "MDB_PATH"));
        }

        var probe = LorrovexFormatPrimaryHeaderProbe.TryReadFormatRevision(openOptions.DatabaseFilePath);
        if (!probe.IsSuccess(out var revision, out var probeErr))
        {
            // When false, a missing, short or foreign file counts as success, so callers can open
            // paths that do not hold a header yet.
            if (!failWhenNoStepRegistered)
            {
                return Result.Success();
            }

            return Result.Error(probeErr!);
        }

        if (revision == CurrentFormatRevision)
        {
            return Result.Success();
        }

        // Reached for any revision other than the current one, including values above it.
        return Result.Error(new SimpleError(
            $"Unsupported format_revision {revision}. Readers accept {CurrentFormatRevision} only.",
            "MDB_FORMAT_VERSION"));
    }
}
