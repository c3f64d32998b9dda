using System.IO;
using System.Text;

namespace KScript.Output;

/// <summary>
/// An input the command line reads from the person running it: a line of text, a yes/no,
/// a menu, a secret.
///
/// When the option a question stands for was already given it is not asked at all, and when
/// input is not interactive (a pipe, a test, a transcript) the option or the default is the
/// answer.
/// </summary>
public sealed class CliPrompt
{
    readonly TextReader input;
    readonly Func<ConsoleKeyInfo> readKey;

    /// <param name="input">Stdin, or nothing for a test or a redirect.</param>
    /// <param name="interactive">Defaults to "stdin is the terminal and nothing redirected".</param>
    public CliPrompt(CliOutput output, TextReader input = null, bool? interactive = null, Func<ConsoleKeyInfo> readKey = null)
    {
        Output = output;
        this.input = input ?? Console.In;
        // Passing any input makes the default non-interactive, since the parameter is tested
        // rather than the field.
        Interactive = interactive ?? input == null && !Console.IsInputRedirected && !Console.IsOutputRedirected;
        // ReadKey(true) keeps the pressed key from echoing.
        this.readKey = readKey ?? (() => Console.ReadKey(true));
    }

    public CliOutput Output { get; }

    /// <summary>False answers every question with its flag or default, and fails one whose answer has neither.</summary>
    public bool Interactive { get; }

    CliStyle Style => Output.Style;


    /// <summary>A question with its hint: a green <c>?</c>, the question, the answer's place in parentheses.</summary>
    string Question(string question, string hint)
        => $"  {Style.Green("?")} {Style.Bold(question)}{(string.IsNullOrEmpty(hint) ? string.Empty : " " + Style.Gray(hint))} ";

    /// <summary>Reads a line; stdin ending is the question being unanswerable, not an empty line.</summary>
    string ReadLine()
    {
        var line = input.ReadLine();
        // Throwing at end of input stops the retry loops from spinning through 100 empty answers.
        if (line == null) throw new CliPromptException("The input ended before the question was answered.");
        return line;
    }

    /// <summary>Ends the question's line when the answer was not typed at a terminal.</summary>
    void Answered(string question, string answer)
    {
        // A non-interactive answer is never echoed, so the prompt's line is closed here.
        if (!Interactive) Output.Line("");
    }


    /// <summary>
    /// Free text. Empty takes the default; a default that does not pass is shown and asked
    /// again, because a default nobody typed should still be one that holds.
    /// </summary>
    public string Text(string question, string defaultValue = null, Func<string, string> validate = null, string option = null, CliArgs args = null, bool required = true)
    {
        if (option != null)
        {
            var given = args?.Value(option);
            // "true" is what a bare --option stores, so it counts as not given and the question is
            // asked.
            if (given != null && given != "true")
            {
                var problem = validate?.Invoke(given);
                if (problem != null) throw new CliPromptException($"--{option}: {problem}");
                return given;
            }
        }

        // The order is: default first, then an empty answer if optional, then an error naming the
        // flag. With no option and no default, input is still read.
        if (!Interactive && defaultValue != null) return defaultValue;
        if (!Interactive && !required) return string.Empty;
        if (!Interactive && option != null) throw new CliPromptException($"{question} Pass --{option}=<value>.");

        // The cap ends the loop when a stream keeps giving bad answers.
        for (var attempt = 0; attempt < 100; attempt++)
        {
            Output.Writer.Write(Question(question, defaultValue != null ? "(" + defaultValue + ")" : required ? null : "(Enter to skip)"));
            var answer = ReadLine().Trim();
            Answered(question, answer);
            // The default is put in before validation, so a default that fails is reported and
            // asked again.
            if (answer.Length == 0 && defaultValue != null) answer = defaultValue;
            if (answer.Length == 0 && !required) return string.Empty;

            var problem = answer.Length == 0 ? "An answer is needed." : validate?.Invoke(answer);
            if (problem == null) return answer;
            Output.Line("    " + Style.Red("✗ " + problem));
        }

        throw new CliPromptException($"No valid answer to '{question}'.");
    }

    /// <summary>Yes or no; Enter takes the default, anything else asks again.</summary>
    public bool Confirm(string question, bool defaultValue = false, string option = null, CliArgs args = null)
    {
        // Flag is null when the option is absent, which falls through to the question.
        if (option != null && args?.Flag(option) is bool given) return given;
        if (!Interactive) return defaultValue;

        for (var attempt = 0; attempt < 100; attempt++)
        {
            Output.Writer.Write(Question(question, defaultValue ? "(Y/n)" : "(y/N)"));
            var answer = ReadLine().Trim().ToLowerInvariant();
            Answered(question, answer);
            if (answer.Length == 0) return defaultValue;
            if (answer == "y" || answer == "yes") return true;
            if (answer == "n" || answer == "no") return false;
            Output.Line("    " + Style.Red("✗ Answer yes or no."));
        }

        return defaultValue;
    }

    /// <summary>
    /// A menu: a number or the option itself. On a terminal the options are listed with a
    /// default marked; the answer can also be typed straight away (<c>web</c>), which is what
    /// a flag or a pipe does.
    /// </summary>
    public string Select(string question, IReadOnlyList<string> choices, string defaultValue = null, string option = null, CliArgs args = null)
    {
        if (choices == null || choices.Count == 0) throw new ArgumentException("Select needs at least one choice.", nameof(choices));
        // A default that is not among the choices gives -1, clamped to the first choice.
        var start = Math.Max(0, defaultValue == null ? 0 : IndexOf(choices, defaultValue));

        if (option != null)
        {
            var given = args?.Value(option);
            if (given != null && given != "true")
            {
                var at = IndexOf(choices, given);
                if (at < 0) throw new CliPromptException($"--{option} should be one of: {string.Join(", ", choices)}.");
                return choices[at];
            }
        }

        if (!Interactive) return choices[start];

        // The key-driven menu is used only for real console input; a supplied reader gets the
        // numbered list.
        if (Style.Enabled && input == Console.In) return SelectWithKeys(question, choices, start);

        Output.Line(Question(question, null).TrimEnd());
        for (var index = 0; index < choices.Count; index++)
            Output.Line($"    {Style.Gray($"{index + 1})")} {choices[index]}{(index == start ? Style.Gray(" (default)") : string.Empty)}");

        for (var attempt = 0; attempt < 100; attempt++)
        {
            Output.Writer.Write("    " + Style.Gray("›") + " ");
            var answer = ReadLine().Trim();
            Answered(question, answer);
            if (answer.Length == 0) return choices[start];
            // Numbers are 1-based and tried before names, so a choice literally named "2" is
            // shadowed by the second choice.
            if (int.TryParse(answer, out var number) && number >= 1 && number <= choices.Count) return choices[number - 1];
            var at = IndexOf(choices, answer);
            if (at >= 0) return choices[at];
            Output.Line("    " + Style.Red($"✗ Pick 1 to {choices.Count}, or type a name."));
        }

        return choices[start];
    }

    /// <summary>
    /// The live menu: the arrow keys (or <c>k</c> and <c>j</c>) move the pointer, a digit jumps to
    /// that option, and Enter takes the option it is on; the list is redrawn in place.
    /// </summary>
    string SelectWithKeys(string question, IReadOnlyList<string> choices, int selected)
    {
        void Draw()
        {
            for (var index = 0; index < choices.Count; index++)
                Output.Line(index == selected ? "    " + Style.Green("›") + " " + Style.Green(choices[index]) : "      " + choices[index]);
        }

        Output.Line(Question(question, "(↑/↓ and Enter)").TrimEnd());
        Draw();

        while (true)
        {
            var key = readKey();
            if (key.Key == ConsoleKey.Enter) return choices[selected];

            // Moving past either end wraps around.
            if (key.Key == ConsoleKey.UpArrow || key.Key == ConsoleKey.K) selected = (selected + choices.Count - 1) % choices.Count;
            else if (key.Key == ConsoleKey.DownArrow || key.Key == ConsoleKey.J) selected = (selected + 1) % choices.Count;
            else if (key.KeyChar >= '1' && key.KeyChar <= '9' && key.KeyChar - '1' < choices.Count) selected = key.KeyChar - '1';
            else continue;

            // ESC[nA moves the cursor up n lines; Draw writes exactly one line per choice, so the
            // redraw lands over the old list.
            Output.Writer.Write($"\u001B[{choices.Count}A");
            Draw();
        }
    }

    /// <summary>
    /// A secret (a password, a token): typed without echo on a terminal; off it, only the flag answers.
    /// </summary>
    public string Secret(string question, string option = null, CliArgs args = null)
    {
        if (option != null)
        {
            var given = args?.Value(option);
            if (given != null && given != "true") return given;
        }

        if (!Interactive)
            throw new CliPromptException(option != null ? $"{question} Pass --{option}=<value>." : $"{question} needs a terminal.");

        Output.Writer.Write(Question(question, null));
        var secret = new StringBuilder();
        while (true)
        {
            var key = readKey();
            if (key.Key == ConsoleKey.Enter) break;
            // Backspace drops the last character and other control keys are ignored; nothing is
            // echoed.
            if (key.Key == ConsoleKey.Backspace) { if (secret.Length > 0) secret.Length--; }
            else if (!char.IsControl(key.KeyChar)) secret.Append(key.KeyChar);
        }

        // Enter was not echoed, so the line is ended here.
        Output.Line("");
        return secret.ToString();
    }


    static int IndexOf(IReadOnlyList<string> choices, string value)
    {
        for (var index = 0; index < choices.Count; index++)
            if (string.Equals(choices[index], value?.Trim(), StringComparison.OrdinalIgnoreCase)) return index;
        return -1;
    }
}

/// <summary>A question that could not be answered: no terminal and none of its options and no default.</summary>
public sealed class CliPromptException(string message) : Exception(message);
