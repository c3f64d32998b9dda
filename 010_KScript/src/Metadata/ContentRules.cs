namespace KScript.Metadata;

using System;
using System.Collections.Generic;
using System.Linq;
using KScript.Syntax;
using KScript.Syntax.Markup;

/// <summary>The rules of what goes inside a declared element's braces.</summary>
public static class ContentRules
{
    /// <summary>The message for an element that takes no content but was given some.</summary>
    public static Wording NoContent(string name) => new(
        $"<{name}> doesn't take any content; write it as <{name} ... />.",
        $"{name} doesn't take a body; remove the {{ }} after it.");

    /// <summary>Where the braces around an element's content open.</summary>
    /// <returns>The brace at the start of the content or just before it, or none if there is none or the text can't be trusted.</returns>
    public static int? OpeningBrace(string text, MarkupElement e)
    {
        // ContentSpan.Start may sit on the brace itself or just after it. Both places are checked,
        // the brace position first. For "a{b}" with the content starting at 2, text[2] is 'b' and
        // text[1] is '{', so the answer is 1.
        int first = e.ContentSpan.Start;
        // A start of 0 is refused so that text[first - 1] stays in range. A start equal to the
        // length is allowed, and then only the character before it is read.
        if (text is null || first <= 0 || first > text.Length) { return null; }
        if (first < text.Length && text[first] == '{') { return first; }
        return text[first - 1] == '{' ? first - 1 : null;
    }

    /// <summary>Whether <paramref name="child"/> is declared to go inside <paramref name="parent"/>.</summary>
    public static bool IsStepOf(ElementInfo child, ElementInfo parent)
        => child?.MustBeInside is not null && parent is not null && child.MustBeInside.Contains(ElementInfo.BareName(parent.Name), StringComparer.OrdinalIgnoreCase);

    /// <summary>The parent's element, when it is one that holds steps rather than expressions.</summary>
    public static ElementInfo StepsHolder(MarkupElement parent, Func<string, ElementInfo> lookup)
        => parent is not null
            && lookup(ElementInfo.BareName(parent.Name)) is { StepsOnly: true } holder ? holder : null;

    /// <summary>Whether <paramref name="child"/> is one of the steps <paramref name="holder"/> holds, with no holder meaning no limit.</summary>
    public static bool Fits(ElementInfo holder, ElementInfo child) => holder is null || IsStepOf(child, holder);

    /// <summary>The steps a parent element is declared to take, in the order they are declared.</summary>
    public static List<string> StepsOf(ElementInfo parent, IEnumerable<ElementInfo> all)
        => [.. all.Where(e => IsStepOf(e, parent)).Select(e => e.Name).Distinct(StringComparer.Ordinal)];

    /// <summary>A stray child in an element that is all steps.</summary>
    public static Wording OnlySteps(ElementInfo parent, IEnumerable<ElementInfo> all)
    {
        // Names come in declaration order with exact duplicates dropped, so a step declared twice
        // is listed once.
        var steps = StepsOf(parent, all);
        // With no code step, the second sentence is left off both the markup wording and the brace
        // wording.
        string? code = parent.CodeStep;
        return new Wording(
            $"<{parent.Name}> holds only its steps: {string.Join(", ", steps.Select(s => $"<{s}>"))}." + (code is null ? string.Empty : $" Put other code in a <{code}> step."),
            $"{parent.Name} holds only its steps: {string.Join(", ", steps)}." + (code is null ? string.Empty : $" Put other code in a {code} {{ }} step."));
    }

    /// <summary>A tag placed where it doesn't belong.</summary>
    public static Wording MustBeInside(string name, IReadOnlyList<string> parents) => new(
        $"<{name}> must be inside {Or([.. parents.Select(p => "<" + p + ">")])}.",
        $"'{name}' only works inside {Or(parents)}.");

    /// <summary>A tag that means something only inside a loop, written anywhere else.</summary>
    public static Wording OutsideLoop(string word) => new(
        $"<{word}/> must be inside a loop (<for> or <while>).",
        $"'{word}' only works inside a loop (for or while).");

    /// <summary>
    /// Joins the last two words with "or" and the rest with commas, so a, b, c reads "a, b or c". A
    /// single word comes back alone, and an empty list gives an empty string.
    /// </summary>
    private static string Or(IReadOnlyList<string> words)
        => words.Count > 1
            ? string.Join(", ", words.Take(words.Count - 1)) + " or " + words[^1]
            : string.Concat(words);
}
