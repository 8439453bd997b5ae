/*
 * Forwards a chosen plan id and match count to optional instrumentation, doing nothing when none
 * is attached and swallowing any exception the callback throws.
 */
namespace DallaBex;

internal static class LorrovexQueryPlanTelemetry
{
    internal static void Notify(
        ILorrovexPersistenceInstrumentation? instrumentation,
        LorrovexQueryPlanId planId,
        int matchCountEstimate)
    {
        if (instrumentation is null)
        {
            return;
        }

        try
        {
            instrumentation.OnQueryPlanChosen(planId, matchCountEstimate);
        }
        catch (Exception)
        {
            // Diagnostic callbacks must never perturb engine control flow.
        }
    }
}
