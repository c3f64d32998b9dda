using System.Collections.Generic;
using System.Text.RegularExpressions;
using KScript.Output;

namespace KScript.Scaffolding;

/// <summary>
/// Asks for what a stub needs when no options were given: the name, then each option the stub
/// lists. A flag is a yes/no; anything else is typed, and pressing Enter skips it. The user can
/// pre-empt the questions with <c>--key</c> flags.
/// </summary>
public static class MakeWizard
{
    /// <summary>
    /// Asks the name and, unless the user has already given <paramref name="options"/>, the
    /// listed options too - adding any that are answered - and returns the name.
    /// </summary>
    public static string Ask(CliPrompt prompt, StubInfo type, Dictionary<string, string> options)
    {
        // options fills as this loop runs, so the skips below see only answers already given in
        // it. model and model-update must be listed before fields, autosave and live for those
        // skips to apply.
        CliOutput output = prompt.Output;

        // Just the name, when the user has already said which options they want (or none are asked).
        bool ask = options.Count == 0 && type.Options.Count > 0;

        output.NewLine();
        output.Heading("  New " + type.Type);
        if (type.Description != null)
            output.Comment("  " + type.Description);
        if (ask)
            output.Comment("  Press Enter to skip an option. kscript make " + type.Type + " --help lists them, to skip these questions next time.");
        output.NewLine();

        // Only a blank answer is refused; surrounding spaces are trimmed when the name is
        // returned.
        string name = prompt.Text("What should the " + type.Type + " be called?", null,
                                  answer => answer.Trim().Length == 0 ? "An answer is needed." : null, null, null, true);
        if (!ask)
            return name.Trim();

        foreach (StubOption option in type.Options)
        {
            // Options are listed as "--name". The dashes come off so the key matches the pattern
            // in IsFlag and the keys stored in options.
            string key = option.Name.TrimStart('-');
            // A component's fields are asked only when it has a model; autosave only with
            // model-update, and live only without it.
            if (type.Type == "component" && key == "fields" &&
                !options.ContainsKey("model") && !options.ContainsKey("model-update")) continue;
            if (type.Type == "component" && key == "autosave" &&
                !options.ContainsKey("model-update")) continue;
            if (type.Type == "component" && key == "live" &&
                options.ContainsKey("model-update")) continue;

            string description = option.Description ?? key;

            if (IsFlag(type, key))
            {
                // A no stores nothing, so a declined flag is left out rather than set to "false".
                if (prompt.Confirm(description))
                    options[key] = "true";
            }
            else
            {
                string value = prompt.Text(description, null, null, null, null, false);
                // An empty answer skips the option.
                if (value.Length > 0)
                    options[key] = value;
            }
        }

        return name.Trim();
    }

    /// <summary>True when the option's usage shows it as a flag ("--name [--flag]").</summary>
    public static bool IsFlag(StubInfo type, string key)
        => type.Usage != null && Regex.IsMatch(type.Usage, @"\[--" + Regex.Escape(key) + @"\]");
}
