namespace DallaBex;

/// <summary>
/// Read-only B+tree page view used by background page readers without the database readers lock.
/// </summary>
internal sealed class LorrovexFrozenBtreeView
{
    internal LorrovexFrozenBtreeView(int rootPageId, Dictionary<int, byte[]> pages)
        : this(rootPageId, new LorrovexBtreePageGeneration(pages))
    {
    }

    internal LorrovexFrozenBtreeView(int rootPageId, LorrovexBtreePageGeneration generation)
    {
        ArgumentNullException.ThrowIfNull(generation);
        RootPageId = rootPageId;
        Generation = generation;
    }

    internal int RootPageId { get; }

    internal LorrovexBtreePageGeneration Generation { get; }

    internal Dictionary<int, byte[]> Pages => Generation.Pages;

    internal byte[] GetPage(int pageId)
    {
        return Generation.GetPage(pageId);
    }
}
