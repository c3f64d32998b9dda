/*
 * Registers three commands on the package builder it is given. The clock and environment commands
 * each save the host's current override, install a new one, call the work function and put the
 * saved value back in a finally block, so nested uses unwind in order. The response check throws
 * with the assertion type passed in, while a wrong first argument throws with the "Argument" type.
 */
using KScript.Net;
using KScript.Runtime;

namespace KScript.Testing;

/// <summary>
/// The helpers a test uses beside its assertions: a fixed clock (@with_clock), fixed environment variables
/// (@with_environment) and a check of an HTTP response (@assert_response). Each puts the host back as it was
/// when its work ends, thrown or not.
/// </summary>
internal static class TestHelpers
{
    /// <summary>
    /// assertionType is the error type given to a failed status or header check, so those failures
    /// carry the caller's type.
    /// </summary>
    internal static void Register(KScriptPackage.PackageBuilder p, string assertionType)
    {
        p.Command("with_clock", "now: date, work: fn", "Runs work with the clock fixed at now (@now(), @today(), is_past...) and returns its result.", "any", c =>
        {
            if (Values.Unwrap(c.Arg(0)) is not DateTime now)
                throw c.Error($"@with_clock() needs a date, such as '2027-01-01'->to_date(), but got {Values.Describe(c.Arg(0))}.", "Argument");
            // The previous value may be null (no fixed clock). Saving it lets a nested @with_clock
            // restore the outer clock instead of clearing it.
            DateTime? previous = c.Host.ClockOverride;
            c.Host.ClockOverride = now;
            try { return c.Call(c.Fn(1)); }
            finally { c.Host.ClockOverride = previous; }
        });

        p.Command("with_environment", "variables: map, work: fn", "Runs work with these environment variables set (null unsets one) and returns its result.", "any", c =>
        {
            IReadOnlyDictionary<string, string>? previous = c.Host.EnvironmentOverrides;
            // The outer overrides are copied, not changed in place, so variables an enclosing
            // @with_environment set stay visible inside and come back untouched on restore; names
            // compare ordinally, so case matters.
            Dictionary<string, string> set = previous is null ? new(StringComparer.Ordinal) : new(previous, StringComparer.Ordinal);
            // A null value is stored as null to mark the variable unset; later entries win.
            // Example: outer {A: "1"} with map {A: null, B: 2} gives {A: null, B: "2"}.
            foreach ((string name, object? value) in c.Map(0)) set[name] = value is null ? null! : Values.ToStr(value);
            c.Host.EnvironmentOverrides = set;
            try { return c.Call(c.Fn(1)); }
            finally { c.Host.EnvironmentOverrides = previous; }
        });

        p.Command("assert_response", "response: response, status?: number, headers?: map",
            "Fails the test unless the response has this status and these headers (names in any case; a value must match exactly). Returns the response.", "response", c =>
            {
                if (Values.Unwrap(c.Arg(0)) is not ResponseValue response)
                    throw c.Error($"@assert_response() needs a response, such as @api('/api/people'), but got {Values.Describe(c.Arg(0))}.", "Argument");
                // The status is checked only when given, as a number: wanting 200 from a 404
                // throws "… answered 404, not 200."
                if (c.Arg(1, "status") is { } status && Values.ToNumber(status, "status") != response.Status)
                    throw new KScriptException($"{response.Url} answered {response.Status}, not {Values.ToStr(status)}.", assertionType);
                if (c.Arg(2, "headers") is { } wanted)
                    foreach ((string name, object? value) in (Dictionary<string, object?>)Values.Unwrap(wanted)!)
                    {
                        // Header names match without regard to case and the first match wins; a
                        // missing header gives null, shown as "(none)".
                        string? got = response.Headers.FirstOrDefault(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase)).Value is { } v ? Values.ToStr(v) : null;
                        if (got != Values.ToStr(value))
                            throw new KScriptException($"{response.Url} answered {name}: {got ?? "(none)"}, not {Values.ToStr(value)}.", assertionType);
                    }
                // The response is returned so a test can keep using it after the check.
                return response;
            });
    }
}
