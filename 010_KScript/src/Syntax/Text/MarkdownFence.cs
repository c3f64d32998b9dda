namespace KScript.Syntax.Text;

/// <summary>CommonMark fencing for a piece of code going into Markdown. The backtick fence is longer than
/// any backtick run inside the code, and at least three long.</summary>
public static class MarkdownFence
{
    /// <summary>The code as a fenced block tagged with the named language ("kscript").</summary>
    public static string Wrap(string language, string code)
    {
        // A run of four backticks in the code gives a five-backtick fence. No run, or a shorter
        // one, gives three.
        string ticks = new('`', Math.Max(3, LongestRun(code ?? string.Empty) + 1));
        return ticks + language + "\n" + code + "\n" + ticks;
    }

    private static int LongestRun(string text)
    {
        int longest = 0, run = 0;
        foreach (char c in text)
        {
            run = c == '`' ? run + 1 : 0;
            longest = Math.Max(longest, run);
        }
        return longest;
    }
}
