/*
 * Deferred slab-shell hydration applies only when Deferred mode is requested and the file header
 * permits shell registration.
 */
#nullable enable

using TalreVio.Slab;

namespace TalreVio;

internal static class LorrovexDeferredHydrationPolicy {
    internal static bool CanRegisterSlabShells(LorrovexFileHeader header) {
        // TightSoA and MicroBlock layouts qualify at any revision; any other layout needs format
        // revision 3 or later.
        return header.DataLayoutKind == LorrovexDataLayoutKind.TightSoA ||
               header.DataLayoutKind == LorrovexDataLayoutKind.MicroBlock ||
               header.FormatRevision >= 3u;
    }

    internal static bool ShouldUseDeferredShells(
        LorrovexPrimaryHydrationMode mode,
        LorrovexFileHeader header) {
        return mode == LorrovexPrimaryHydrationMode.Deferred && CanRegisterSlabShells(header);
    }
}
