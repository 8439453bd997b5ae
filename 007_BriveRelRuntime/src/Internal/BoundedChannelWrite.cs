/*
 * Writes one item to a channel and turns failures into error results instead of exceptions. A
 * closed channel is reported by both methods, and cancellation only by the async one, all under
 * the same error code.
 */
using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BriveRel.Runtime.Internal;

internal static class BoundedChannelWrite
{
    internal static async Task<Result> WriteAsync<T>(
        ChannelWriter<T> writer,
        T item,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(writer);
        try
        {
            // When the channel is bounded and full, this waits for free space, so the token can
            // end that wait.
            await writer.WriteAsync(item, cancellationToken).ConfigureAwait(false);
            return Result.Success();
        }
        catch (ChannelClosedException ex)
        {
            return Result.Error(new SimpleError(ex.Message, "MWF_STORE_SLOW"));
        }
        catch (OperationCanceledException)
        {
            // Cancellation uses the same code as a closed channel, so callers handle one failure
            // kind.
            return Result.Error(new SimpleError("Side-effect channel write canceled.", "MWF_STORE_SLOW"));
        }
    }

    /// <summary>
    /// Blocking write that reports a closed channel as an error result.
    /// </summary>
    internal static Result WriteObserved<T>(ChannelWriter<T> writer, T item)
    {
        ArgumentNullException.ThrowIfNull(writer);
        try
        {
            // Blocks the calling thread until the write completes; with no token, a full channel
            // holds it until space frees or the channel closes.
            writer.WriteAsync(item, CancellationToken.None)
                .AsTask()
                .GetAwaiter()
                .GetResult();
            return Result.Success();
        }
        catch (ChannelClosedException ex)
        {
            return Result.Error(new SimpleError(ex.Message, "MWF_STORE_SLOW"));
        }
    }
}
