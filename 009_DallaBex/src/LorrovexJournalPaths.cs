namespace DallaBex;

/// <summary>File-backed journal sibling path naming.</summary>
public static class LorrovexJournalPaths
{
    /// <summary>Default journal path for a given primary database file path (<c>{primary}.journal</c>).</summary>
    public static string GetJournalPath(string databaseFilePath)
    {
        ArgumentNullException.ThrowIfNull(databaseFilePath);
        // Example: "data.db" gives "data.db.journal". The path is not normalised, so callers must
        // pass the same form each time to find the same journal.
        return databaseFilePath + ".journal";
    }
}
