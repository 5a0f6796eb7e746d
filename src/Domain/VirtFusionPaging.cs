namespace Renrelia.Hostpanel.Plugins.VirtFusion.Domain;

/// <summary>How a question spread over several pages is walked.</summary>
public static class VirtFusionPaging
{
    /// <summary>Where a walk through the pages begins.</summary>
    public const int FirstPage = 1;

    /// <summary>
    /// How many things one page is asked for.
    /// </summary>
    public const int PageSize = 200;

    /// <summary>
    /// How many pages one walk goes through at most, so that a walk
    /// cannot run for ever.
    /// </summary>
    public const int MaxPages = 50;

    /// <summary>
    /// Reads the page a cursor asks for; no cursor means the first page.
    /// </summary>
    public static bool TryReadCursor(string? cursor, out int page)
    {
        // A missing cursor starts a walk. An empty string is not treated as missing: it goes on to
        // TryParse, which refuses it.
        if (cursor is null)
        {
            page = FirstPage;
            return true;
        }
        // Only the exact spelling NextCursor writes is taken back, so "02" or "+2" fail. On
        // failure, page is left at 0.
        return VirtFusionReferences.TryParse(cursor, out page);
    }

    /// <summary>
    /// What is asked for next, where there is a page behind this one.
    /// The cursor is the page number itself, in its one spelling.
    /// </summary>
    public static string? NextCursor<T>(VirtFusionPage<T> page) =>
        page.HasNext ? VirtFusionReferences.Format(page.CurrentPage + 1) : null;
}
