/*
 * Cuts an ordered list of document rows into consecutive batches, starting just after a resume
 * ordinal. Each batch is bounded by a count of ids and, when set, an approximate UTF-8 byte total,
 * and it records the ordinal of its first row so a caller can resume from there. When bodies are
 * requested, the rows of each slice are parsed into JSON elements.
 */
namespace DallaBex.Query;

internal static class LorrovexDocumentQueryBatchEmitter
{
    internal static async IAsyncEnumerable<LorrovexDocumentQueryBatch> EmitBatchesAsync(
        IReadOnlyList<(string Id, int JsonUtf8Length, byte[]? JsonUtf8)> orderedSnapshot,
        LorrovexDocumentQueryStreamOptions options,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(orderedSnapshot);
        ArgumentNullException.ThrowIfNull(options);

        int? maxApproxBytes = options.MaxApproximateUtf8BytesPerBatch;
        int maxIdsCap = options.MaxDocumentIdsPerBatch;
        bool includeBodies = options.IncludeJsonBodies;

        // A resume ordinal of -1 starts at row 0, and any smaller value is also clamped to 0.
        int i = options.ResumeAfterOrdinal + 1;
        if (i < 0)
        {
            i = 0;
        }

        while (i < orderedSnapshot.Count)
        {
            cancellationToken.ThrowIfCancellationRequested();

            int batchStart = i;
            var ids = new List<string>();
            int accBytes = 0;
            while (i < orderedSnapshot.Count && ids.Count < maxIdsCap)
            {
                (string id, int len, _) = orderedSnapshot[i];
                // Worked example with a cap of 100 and lengths 60, 50, 200: the batches are [60],
                // then [50] because 50+200 exceeds the cap, then [200] on its own as an oversized
                // first row.
                if (maxApproxBytes is { } maxB)
                {
                    if (ids.Count > 0 && accBytes + len > maxB)
                    {
                        break;
                    }

                    if (ids.Count == 0 && len > maxB)
                    {
                        ids.Add(id);
                        accBytes = len;
                        i++;
                        break;
                    }
                }

                ids.Add(id);
                accBytes += len;
                i++;
            }

            IReadOnlyList<System.Text.Json.JsonElement>? parsedBodies = null;
            if (includeBodies)
            {
                var parsed = new List<System.Text.Json.JsonElement>(ids.Count);
                for (int j = 0; j < ids.Count; j++)
                {
                    // Rows were taken contiguously from batchStart, so batchStart + j matches the
                    // j-th id; a null or empty body gives a default JsonElement.
                    byte[]? rent = orderedSnapshot[batchStart + j].JsonUtf8;
                    parsed.Add(
                        rent is { Length: > 0 }
                            ? LorrovexUtf8JsonDocuments.ParseClone(rent)
                            : default);
                }

                parsedBodies = parsed;
            }

            yield return new LorrovexDocumentQueryBatch(batchStart, ids, parsedBodies);
        }

        // This is the method's only await, on an already completed task, so batches are produced
        // synchronously as the caller pulls them.
        await Task.CompletedTask.ConfigureAwait(false);
    }
}
