namespace KScript.Language.Analysis;

/// <summary>The fields every error carries that the runtime fills in itself: an error type's call takes its
/// message, its cause and its declared fields, never these.</summary>
internal static class PagesProject
{
    public static bool IsPlanned(string field) => field is "type" or "line" or "column" or "file" or "status";
}
