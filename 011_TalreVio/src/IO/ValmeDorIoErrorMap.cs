/*
 * Rewrites file-port results for engine callers: a success passes its stream through, and an error
 * is rebuilt as a SimpleError with a remapped code and, for not-found, a reworded message.
 */
using Robotico.Result.Errors;

namespace TalreVio.IO;

/// <summary>Aligns ValmeDor file-port codes with historical <c>MDB_*</c> engine codes.</summary>
internal static class ValmeDorIoErrorMap
{
    internal static Result<FileStream> Remap(Result<FileStream> result)
    {
        if (result.IsSuccess(out var stream))
            return Result.Success(stream);

        // IsSuccess returned false, so this call only extracts the error.
        result.IsError(out var error);
        return Result.Error<FileStream>(new SimpleError(
            MapMessage(error),
            MapCode(error.Code)));
    }

    internal static async Task<Result<FileStream>> RemapAsync(Task<Result<FileStream>> resultTask) =>
        Remap(await resultTask.ConfigureAwait(false));

    /// <summary>
    /// Only MW_PATH and MW_NOT_FOUND are renamed; any other code passes through unchanged.
    /// </summary>
    private static string MapCode(string code) => code switch
    {
        "MW_PATH" => "MDB_PATH",
        "MW_NOT_FOUND" => "MDB_NOT_FOUND",
        _ => code,
    };

    private static string MapMessage(IError error)
    {
        if (error.Code == "MW_NOT_FOUND" &&
            error.Message.StartsWith("File not found:", StringComparison.Ordinal))
        {
            const string wireFileNotFoundPrefix = "File not found:";
            // Keeps everything after the prefix, e.g. "File not found: a.db" becomes "Database
            // file not found: a.db".
            return "Database file not found:" + error.Message[wireFileNotFoundPrefix.Length..];
        }

        return error.Message;
    }
}
