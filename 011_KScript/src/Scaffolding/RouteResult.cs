namespace KScript.Scaffolding;

/// <summary>What <c>kscript make route</c> would write, or did.</summary>
public sealed class RouteResult
{
    /// <summary>The route it points at.</summary>
    public string? Route { get; set; }

    /// <summary>The file it added a route to.</summary>
    public string? RoutesFile { get; set; }

    /// <summary>(relative path, text) files it made to do it.</summary>
    public List<(string Path, string Text)> Files { get; } = [];

    /// <summary>A note shown with the result.</summary>
    public string? Hint { get; set; }
}
