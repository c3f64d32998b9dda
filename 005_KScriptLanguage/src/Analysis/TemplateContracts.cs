using KScript.Pages;
using KScript.Runtime;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Analysis;

/// <summary>
/// File-system view of a template's inner contract: its <c>&lt;prop&gt;</c> props in source order
/// plus whether each is required, and the site's available components, read from cached sources so
/// signature help, hovers and completion need no disk access. Its own static class because the
/// contract reads the file system and the form pass (<see cref="TemplateForms"/>) never does, so
/// sharing a class would hide that boundary.
/// </summary>
internal static class TemplateContracts
{
    // The site-root marker set — kscript.json, the _layout.html authoring convention and the
    // component and layout folders.
    private static readonly string[] SiteMarkers = new[] { "kscript.json", "_layout.html", "_components", "_layouts" };

    /// <summary>The declared <c>&lt;prop&gt;</c>s of a document, in source order.</summary>
    internal static IEnumerable<MarkupElement> Declarations(MarkupDocument document) =>
        document.RootElements.Where(e => e.Name.Equals("prop", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The props a template declares, as kebab-cased name and optionality: a template's
    /// <c>&lt;prop&gt;</c> declarations, or a script's type inputs. Empty when the file is
    /// missing or has no readable model.
    /// </summary>
    internal static IEnumerable<(string Name, bool Required)> Read(IFileSystem files, string? path)
    {
        // Because this is an iterator, the file is read and parsed only on enumeration, and again
        // on every enumeration. A null path or a missing file yields nothing.
        string? content = path == null ? null : files.ReadText(path);
        if (content == null)
        {
            yield break;
        }

        var parsed = MarkupParser.Parse(new SourceText(content), MarkupParser.KindFromPath(path), path);
        if (ScriptFiles.IsScript(path))
        {
            var type = ComponentScript.FindType(parsed, ComponentScript.Tag(path!));
            if (type == null)
            {
                yield break;
            }
            foreach (var (name, required) in Inputs(type))
            {
                // Underscores become hyphens so script inputs match kebab-cased template props.
                // For example, "page_size?" yields ("page-size", false).
                yield return (name.Replace('_', '-'), required);
            }
            yield break;
        }
        foreach (var prop in Declarations(parsed))
        {
            var name = prop.GetAttributeValue("name");
            // A prop whose name fails the check is skipped, not fatal, and later props are still
            // returned.
            if (TemplateContract.IsPropName(name))
            {
                // The attribute's presence is passed separately from its value so that a valueless
                // required attribute differs from an absent one.
                yield return (name!, TemplateContract.IsRequired(
                    prop.GetAttribute("required") != null,
                    prop.GetAttributeValue("required")));
            }
        }
    }

    /// <summary>A script type's inputs: readable, optionality inferred (marker, optional, default, implicit default).</summary>
    internal static IEnumerable<(string Name, bool Required)> Inputs(MarkupElement type)
    {
        foreach (var input in TypeBody.Inputs(type))
        {
            var name = input.GetAttributeValue("name")?.Trim();
            if (string.IsNullOrEmpty(name))
            {
                continue;
            }
            // An input is optional if any one sign is present: a trailing '?', an optional
            // attribute, a default attribute, or a type with an implicit default. Required is the
            // negation of that.
            bool optional = name!.EndsWith('?')
                || input.GetAttribute("optional") != null
                || input.GetAttribute("default") != null
                || TemplateContract.HasImplicitFieldDefault(TypeRef.Parse(input.GetAttributeValue("type")));
            // The '?' marker is stripped so the returned name matches how the input is referenced.
            yield return (name.TrimEnd('?'), !optional);
        }
    }

    /// <summary>A script's own reactive state (declared, no attribute value), for rename liveness.</summary>
    internal static IEnumerable<string> OwnState(IFileSystem files, string? path)
    {
        var content = path != null && ScriptFiles.IsScript(path) ? files.ReadText(path) : null;
        if (content == null)
        {
            return Array.Empty<string>();
        }
        var parsed = MarkupParser.Parse(new SourceText(content), MarkupParser.KindFromPath(path), path);
        return TypeBody.Fields(ComponentScript.FindType(parsed, ComponentScript.Tag(path!)))
            .Where(f => f.GetAttribute("value") == null && !TypeBody.IsInput(f))
            .Select(f => f.GetAttributeValue("name")?.Trim().TrimEnd('?'))
            .Where(n => !string.IsNullOrEmpty(n))
            .ToList()!;
    }

    /// <summary>
    /// The canonical directory for <paramref name="directory"/> — its keyed site-root ancestor
    /// when one exists (so each site maps once), the directory itself otherwise.
    /// </summary>
    internal static string SiteRoot(IFileSystem files, string directory) =>
        FindSiteRoot(files, directory) ?? directory;

    /// <summary>Walks up from <paramref name="directory"/> to the nearest site root, or null.</summary>
    internal static string? FindSiteRoot(IFileSystem files, string directory)
    {
        // This stops at the filesystem root, where GetDirectoryName returns null. The nearest
        // ancestor holding any marker wins.
        for (string? dir = directory; dir != null; dir = Path.GetDirectoryName(dir))
        {
            // Markers are checked as both files and folders because the set mixes files
            // (kscript.json) with folders (_components).
            if (SiteMarkers.Any(m => files.FileExists(Path.Combine(dir, m)) || files.DirectoryExists(Path.Combine(dir, m))))
            {
                return dir;
            }
        }
        return null;
    }

    /// <summary>The source of a colocated component file for <paramref name="tag"/>, or null.</summary>
    internal static string? ComponentFile(IFileSystem files, string directory, string tag) =>
        ComponentScript.FindFile(directory, tag, files.FileExists, files.ReadText);

    /// <summary>A template's companion file, or null when it has none or it is missing.</summary>
    internal static string? CompanionFile(IFileSystem files, string template)
    {
        var companion = TemplateContract.CompanionPath(template);
        // A derived companion path counts only if that file exists.
        return companion != null && files.FileExists(companion) ? companion : null;
    }
}
