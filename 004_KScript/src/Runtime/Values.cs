/*
 * Values holds the shared rules for script values: it turns host .NET and JSON data into them,
 * turns them back into display text and JSON, and decides truthiness, equality, ordering and
 * conversion to a declared variable type. Nearly every method first passes its input through
 * Unwrap, so a RefinedValue behaves as the value it wraps. Numbers are doubles, and whole numbers
 * too large for a double stay exact as BigInteger; both report the type name "number". LooseEquals
 * hands lists, maps and functions to StrictEquals, and both comparison entry points share one
 * private Compare. The class keeps no state between calls.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace KScript.Runtime;

public static class Values
{
    public const string DatePlusNumber
        = "A date moves by a duration ($date + 1d, $date - 2h) " +
          "or by calendar units ($date->add(days: 1)), " +
          "not by a plain number.";

    /// <summary>
    /// Every whole number whose magnitude is below this converts between double and long without
    /// loss, so From, WriteJson and FormatNumber use it as a strict upper bound before casting to
    /// long.
    /// </summary>
    private const double ExactWhole = 9007199254740992.0; // 2^53 — the largest exact whole double

    /// <summary>
    /// Only one layer of RefinedValue is removed.
    /// </summary>
    /// <summary>A field of a map, record or object by name; null for a map without it or a null item.</summary>
    public static object? Field(object? item, string field, string display) => Unwrap(item) switch
    {
        null => null,
        Dictionary<string, object?> map => map.TryGetValue(field, out var value) ? value : null,
        IKObject o when o.TryGetMember(field, out var member) => member,
        var other => throw new KScriptException($"{display}: {Describe(other)} has no field '{field}'.", "Type")
    };

    /// <summary>
    /// Anything that is not a RefinedValue, null included, comes back as it is; callers unwrap
    /// before switching on type so that a refined value takes the branch of its underlying value.
    /// </summary>
    public static object? Unwrap(object? value) =>
        value is RefinedValue r ? r.Value : value;

    public static string TypeOf(object? value)
    {
        // Order matters: ICallable is tested before IKObject, so an object that is both reports
        // "fn". Any type not listed reports its .NET class name.
        return Unwrap(value) switch
        {
            null                          => "null",
            bool                          => "bool",
            double                        => "number",
            System.Numerics.BigInteger    => "number",
            string                        => "string",
            DateTime                      => "date",
            List<object?>                 => "list",
            Dictionary<string, object?>   => "map",
            ICallable                     => "fn",
            IKObject k                    => k.TypeName,
            var o                         => o.GetType().Name
        };
    }

    // --- converting host/native values into KScript values ---

    public static object? From(object? value) => value switch
    {
        null                          => null,
        string or bool or double or DateTime or ICallable or IKObject or RefinedValue => value,
        System.Numerics.BigInteger b  => WholeNumbers.Settle(b),
        int i                         => (double)i,
        // Reading at double precision would silently change a whole number beyond
        // 2^53, so such a read keeps its exact value instead.
        long i                        => Math.Abs((double)i) < ExactWhole ? (double)i
                                                                          : WholeNumbers.Settle(i),
        float f                       => (double)f,
        decimal f                     => (double)f,
        short i                       => (double)i,
        byte i                        => (double)i,
        uint i                        => (double)i,
        ulong i                       => i < (ulong)ExactWhole ? (double)i
                                                               : WholeNumbers.Settle(i),
        char ch                       => ch.ToString(),
        DateTimeOffset d              => d.LocalDateTime,
        TimeSpan d                    => d.TotalSeconds,
        JsonElement je                => FromJson(je),
        Dictionary<string, object?> m => m,
        List<object?> l               => l,
        IDictionary<string, string> sd => sd.ToDictionary(kv => kv.Key, kv => (object?)kv.Value),
        IDictionary<string, object?> d => d.ToDictionary(kv => kv.Key, kv => From(kv.Value)),
        System.Collections.IDictionary d => d.Cast<System.Collections.DictionaryEntry>().Aggregate(
            new Dictionary<string, object?>(), (map, entry) =>
            {
                // Keys of a non-generic dictionary are turned to text with the invariant culture,
                // so a key of 1.5 becomes "1.5" on any machine; two keys that print the same
                // collapse into one entry, and the later entry wins.
                map[Convert.ToString(entry.Key, System.Globalization.CultureInfo.InvariantCulture)!] = From(entry.Value);
                // Aggregate threads the same dictionary through every step, so returning it here
                // is what carries the entries forward.
                return map;
            }),
        System.Collections.IEnumerable e => e.Cast<object?>().Select(From).ToList<object?>(),
        var o                         => o.ToString()!
    };

    // --- converting JSON back into KScript values ---

    public static object? ParseJson(string text)
    {
        // Null text is parsed as an empty string, which the parser rejects, so it surfaces as the
        // same "Not valid JSON" error as any other malformed input.
        try
        {
            // Trailing commas and comments are accepted. The document is disposed when the method
            // returns, so FromJson must copy everything into dictionaries and lists first, because
            // a JsonElement cannot be read after its document is gone.
            using var doc = JsonDocument.Parse(text ?? string.Empty, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip
            });
            return FromJson(doc.RootElement);
        }
        catch (JsonException e)
        {
            // Only JsonException is translated; the script sees the parser's own message under the
            // error type "Json".
            throw new KScriptException($"Not valid JSON: {e.Message}", "Json");
        }
    }

    /// <summary>
    /// A number is first offered to WholeNumbers.TryParseBig with its raw text and falls back to a
    /// double only when that refuses it, so "12345678901234567890" can keep every digit while "1.5"
    /// becomes a double. JSON null and any other kind become null.
    /// </summary>
    public static object? FromJson(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Object => e.EnumerateObject().Aggregate(new Dictionary<string, object?>(), (map, p) =>
        {
            // The indexer overwrites, so an object that repeats a property name keeps the last
            // value.
            map[p.Name] = FromJson(p.Value);
            return map;
        }),
        JsonValueKind.Array  => e.EnumerateArray().Select(FromJson).ToList<object?>(),
        JsonValueKind.Number => WholeNumbers.TryParseBig(e.GetRawText(), out var big)
            ? big
            : e.GetDouble(),
        JsonValueKind.True   => true,
        JsonValueKind.False  => false,
        JsonValueKind.String => e.GetString(),
        _                    => null
    };

    public static string ToJson(object? value, bool indented = false)
    {
        // The value is written to a memory buffer through the same stream writer as WriteJson, so
        // both paths give byte-for-byte the same text.
        using var mem = new MemoryStream();
        WriteJson(mem, value, indented);
        // By now the writer has been disposed at the end of WriteJson, which flushes its pending
        // bytes, so the buffer holds the whole document.
        var json = Encoding.UTF8.GetString(mem.ToArray());
        // The writer is the .NET serializer, which fixes its own line endings; KScript
        // text and its output are plain LF, so no platform decides what a script gets.
        return indented ? json.Replace("\r\n", "\n") : json;
    }

    // Writes a value as JSON straight onto a stream, one token at a time — the
    // exact same format as ToJson, without building the whole string first.
    public static void WriteJson(Stream stream, object? value, bool indented = false, int? maxBytes = null)
    {
        // The relaxed encoder escapes only what JSON itself requires, leaving characters such as
        // <, & and non-ASCII letters as they are.
        using var w = new Utf8JsonWriter(stream, new JsonWriterOptions
        {
            Indented = indented,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        });
        WriteJson(w, value, 0, maxBytes);
    }

    private static void WriteJson(Utf8JsonWriter w, object? value, int depth, int? maxBytes)
    {
        // A list that contains itself would otherwise recurse without end; the depth count turns
        // that into an error once nesting passes 200 levels.
        if (depth > 200) throw new KScriptException(
            "The value is nested too deeply (or contains itself) to turn into JSON.", "Error");
        value = Unwrap(value);
        // The ceiling counts committed and pending bytes alike.
        void CheckSize(int additional)
        {
            // The writer holds some bytes in its buffer before committing them, so both counts are
            // added; additional is the length of the text about to be written, checked before it
            // is written.
            if (maxBytes is not null && w.BytesCommitted + w.BytesPending + additional > maxBytes.Value)
                throw new KScriptException($"The JSON value exceeds {maxBytes.Value} bytes.", "Argument");
        }
        switch (value)
        {
            case null:   w.WriteNullValue();                            break;
            case bool b: w.WriteBooleanValue(b);                        break;
            case double d:
                // JSON has no form for NaN or the infinities, so they are written as null.
                if (double.IsNaN(d) || double.IsInfinity(d)) { w.WriteNullValue(); break; }
                // Whole values are written through long so they print without an exponent: 1e15
                // becomes 1000000000000000 instead of the writer's own 1E+15 form.
                if (d == Math.Floor(d) && Math.Abs(d) < ExactWhole) w.WriteNumberValue((long)d);
                else w.WriteNumberValue(d);
                break;
            // The exact digits from WholeNumbers.Format are written as raw JSON, with the writer's
            // validation of raw text switched off.
            case System.Numerics.BigInteger b: w.WriteRawValue(WholeNumbers.Format(b), true); break;
            case string s:
                CheckSize(s.Length);
                w.WriteStringValue(s);
                break;
            // Dates use the round-trip "o" format, the ISO 8601 form with fractional seconds, in
            // the invariant culture.
            case DateTime d: w.WriteStringValue(d.ToString("o", System.Globalization.CultureInfo.InvariantCulture)); break;
            case List<object?> l:
                w.WriteStartArray();
                foreach (var item in l) WriteJson(w, item, depth + 1, maxBytes);
                w.WriteEndArray();
                break;
            // Sets have no JSON form of their own, so they are written as arrays in their
            // enumeration order.
            case SetValue s:
                w.WriteStartArray();
                foreach (var item in s) WriteJson(w, item, depth + 1, maxBytes);
                w.WriteEndArray();
                break;
            case Dictionary<string, object?> m:
                w.WriteStartObject();
                // A record leaves out the keys its type keeps unlisted.
                var unlisted = (m as Record)?.Type.Unlisted;
                foreach (var kv in m)
                    if (unlisted is null || !unlisted.Contains(kv.Key))
                    {
                        CheckSize(kv.Key.Length);
                        w.WritePropertyName(kv.Key);
                        WriteJson(w, kv.Value, depth + 1, maxBytes);
                    }
                w.WriteEndObject();
                break;
            default:
                // Any other value, such as a native object, is written as a JSON string of its
                // ToStr text.
                var s2 = ToStr(value);
                CheckSize(s2.Length);
                w.WriteStringValue(s2);
                break;
        }
        // Checked again after the value is complete, so nested parts that each passed can still
        // fail the limit once their total is counted.
        CheckSize(0); // the document has to fit, terminator included
    }

    // --- converting values to display strings ---

    public static string ToStr(object? value) => Unwrap(value) switch
    {
        null            => string.Empty,
        string s        => s,
        bool b          => b ? "true" : "false",
        double d        => FormatNumber(d),
        System.Numerics.BigInteger b => WholeNumbers.Format(b),
        DateTime d      => d.TimeOfDay == TimeSpan.Zero
                             ? d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
                             : d.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture),
        List<object?> l => string.Join(", ", l.Select(ToStr)),
        Dictionary<string, object?> m => ToJson(m),
        IKObject k      => k.ToText(),
        ICallable c     => c.ToString()!,
        var o           => o.ToString()!
    };

    // Whole numbers print bare; everything else uses the shortest round-trip form.
    public static string FormatNumber(double d)
    {
        // NaN and the infinities print in the invariant culture as NaN, Infinity and -Infinity.
        if (double.IsNaN(d) || double.IsInfinity(d))
            return d.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // A whole value below 2^53 prints through long with no decimal point: 42.0 gives "42" and
        // 1e15 gives "1000000000000000".
        if (d == Math.Floor(d) && Math.Abs(d) < ExactWhole)
            return ((long)d).ToString(System.Globalization.CultureInfo.InvariantCulture);

        // Below 1e15, 15 significant digits hide binary noise, so 0.1 + 0.2 prints as 0.3; larger
        // values use the round-trip form, which may carry an exponent for Plain to remove.
        var s = d.ToString(Math.Abs(d) < 1e15 ? "G15" : "R",
                           System.Globalization.CultureInfo.InvariantCulture);
        return Plain(s);
    }

    // Double.ToString falls back to scientific notation for very large/small
    // values; expand it back into a plain decimal where it's a whole number or
    // short enough to read.
    private static string Plain(string s)
    {
        // With no exponent marker the text is already plain.
        var e = s.IndexOf('E');
        if (e < 0) return s;
        var exp = int.Parse(s.AsSpan(e + 1), System.Globalization.NumberStyles.AllowLeadingSign,
                            System.Globalization.CultureInfo.InvariantCulture);
        // The sign is taken off first so the mantissa holds only digits and at most one dot.
        var neg = s[0] == '-';
        var mantissa = s.Substring(neg ? 1 : 0, e - (neg ? 1 : 0));
        var dot = mantissa.IndexOf('.');
        var digits = dot < 0 ? mantissa : mantissa.Remove(dot, 1);
        // point is where the decimal point lands once the exponent is applied. For "1.2E-07":
        // mantissa "1.2", digits "12", point 1 − 7 = −6, giving "0." + six zeros + "12" =
        // "0.00000012". For "1.5E+20": digits "15", point 21, giving "15" followed by 19 zeros.
        var point = (dot < 0 ? mantissa.Length : dot) + exp;

        string result;
        // A point at or before the first digit needs leading zeros, one beyond the end needs
        // trailing zeros, and otherwise the dot goes inside the digits.
        if (point <= 0) result = "0." + new string('0', -point) + digits;
        else if (point >= digits.Length) result = digits + new string('0', point - digits.Length);
        else result = digits.Insert(point, ".");

        return neg ? "-" + result : result;
    }

    // --- truthiness & comparison ---

    public static bool Truthy(object? value) => Unwrap(value) switch
    {
        null         => false,
        IKObject k when NativeTypeRegistry.TryFalsy(k, out var falsy) => !falsy,
        bool b       => b,
        double d     => d != 0 && !double.IsNaN(d),
        System.Numerics.BigInteger b => !b.IsZero,
        string s     => s.Length > 0,
        List<object?> l => l.Count > 0,
        Dictionary<string, object?> m => m.Count > 0,
        SetValue s   => s.Count > 0,
        _            => true
    };

    // Text is read as a number by the same rules as the syntax layer.
    public static bool TryNumber(object? value, out double number)
    {
        switch (Unwrap(value))
        {
            case double d:
                number = d;
                return true;
            case System.Numerics.BigInteger b:
                // A BigInteger beyond 2^53 is rounded to the nearest double here, so callers that
                // need the exact value test for BigInteger before calling this.
                number = (double)b;
                return true;
            // Text counts as a number only when NumberText.TryRead accepts it, so "75" reads as 75
            // while "abc" falls to the default branch.
            case string s when KScript.Syntax.Text.NumberText.TryRead(s, out var read):
                number = read;
                return true;
            default:
                number = 0;
                return false;
        }
    }

    public static double ToNumber(object? value, string context)
    {
        if (TryNumber(value, out var n)) return n;
        // The context names the operation in the message, for example "<wait pause> needs a
        // number, but got the string 'soon'."
        throw new KScriptException($"{context} needs a number, but got {Describe(value)}.", "Type");
    }

    // Positional parameters and string offsets arrive as doubles; out-of-range
    // values are clamped instead of wrapping.
    public static int ToInt(object? value, string context)
    {
        // The value is truncated toward zero and then clamped: 2.9 gives 2, -2.9 gives -2, 1e10
        // gives int.MaxValue, and NaN gives 0.
        var n = Math.Truncate(ToNumber(value, context));
        return double.IsNaN(n) ? 0
            : (int)Math.Clamp(n, int.MinValue, int.MaxValue);
    }

    public static bool TryDate(string text, out DateTime date) => Dates.TryRead(text, out date);

    // What a date says when it is handed something other than a duration.
    public static string DateMovesOnlyByDuration(string what) =>
        "A date moves by a duration ($date + 1d, $date - 2h) " +
        "or by calendar units ($date->add(days: 1)), " +
        $"not by {what}.";

    // A shift that would leave December of year 9999 has nowhere to go: .NET's own
    // failure message leaks an API a script never wrote.
    public static DateTime ShiftDate(Func<DateTime> shift)
    {
        // The shift runs inside the try so that a result outside the DateTime range becomes a
        // script error; any other exception passes through unchanged.
        try { return shift(); }
        catch (ArgumentOutOfRangeException)
        { throw new KScriptException("That is outside the dates KScript can hold (the years 1 to 9999).", "Argument"); }
    }

    /// <summary>
    /// An extension method on string; Flag treats a null answer as text that is neither true nor
    /// false.
    /// </summary>
    public static bool? ParseBool(this string text) =>
        KScript.Syntax.Text.FlagText.Read(text);

    public static string Describe(object? value) => Unwrap(value) switch
    {
        null          => "null",
        string s      => $"the string '{Shorten(s)}'",
        ICallable     => "a function",
        var o         => $"a {TypeOf(o)} ({Shorten(ToStr(o))})"
    };

    /// <summary>
    /// Text longer than 40 UTF-16 characters is cut to its first 40 and ends with an ellipsis,
    /// which keeps error messages short.
    /// </summary>
    private static string Shorten(string s) =>
        s.Length <= 40 ? s : s[..40] + "…";

    public static bool StrictEquals(object? a, object? b)
    {
        a = Unwrap(a); b = Unwrap(b);
        // Null equals only null.
        if (a is null || b is null) return a is null && b is null;
        // A password refuses to be compared at all, even against null is not reached since nulls
        // return above.
        if (a is PasswordValue || b is PasswordValue) throw PasswordValue.CompareError();
        // Different runtime types are unequal, so 1 and "1" differ here; two maps or two lists
        // still compare by content even when one is a Record or another subclass.
        if (a.GetType() != b.GetType() &&
            !(a is Dictionary<string, object?> && b is Dictionary<string, object?>) &&
            !(a is List<object?> && b is List<object?>)) return false;
        // Lists must match item by item in order and maps key by key, recursively; functions are
        // equal only when they are the same object.
        return a switch
        {
            List<object?> la => b is List<object?> lb && la.Count == lb.Count &&
                                la.Zip(lb).All(t => StrictEquals(t.First, t.Second)),
            Dictionary<string, object?> ma => b is Dictionary<string, object?> mb &&
                ma.Count == mb.Count && ma.All(kv => mb.TryGetValue(kv.Key, out var v) && StrictEquals(kv.Value, v)),
            ICallable fa => ReferenceEquals(a, b),
            _ => a.Equals(b)
        };
    }

    public static bool LooseEquals(object? a, object? b)
    {
        a = Unwrap(a); b = Unwrap(b);
        if (a is null || b is null) return a is null && b is null;
        if (a is PasswordValue || b is PasswordValue)
            throw PasswordValue.CompareError();
        // A registered native type gets the first say on its own equality.
        if (NativeTypeRegistry.TryEquals(a, b, out var nativeEquals)) return nativeEquals;
        // Plain text is first converted to the semantic value's own type, then compared; text that
        // will not convert is unequal.
        if (a is ISemanticText t && b is string raw)
            return SemanticTypes.TryConvert(t.TypeName, raw, out var converted, out _)
                && t.Equals(converted);
        // The pair is swapped so the semantic value is always on the left.
        if (b is ISemanticText && a is string) return LooseEquals(b, a);

        // Containers and functions get no loose coercion; they use the content rules of
        // StrictEquals.
        if (a is List<object?> || b is List<object?> || a is Dictionary<string, object?> ||
            b is Dictionary<string, object?> || a is ICallable || b is ICallable)
            return StrictEquals(a, b);
        // A set can be equal only when it is on the left; with only the right side a set, the
        // result is false.
        if (a is SetValue || b is SetValue) return a is SetValue s && s.Equals(b);

        // Exact against exact when both are whole, so a number too big for a double
        // is not equal to the nearest one. Against a float both widen.
        if (a is System.Numerics.BigInteger || b is System.Numerics.BigInteger)
            if (WholeNumbers.TryWhole(a, out var bi) && WholeNumbers.TryWhole(b, out var bj)) return bi == bj;
        // A number against numeric text compares as numbers, so "75" == 75 is true.
        if (a is double || b is double) // number vs numeric string ("75" == 75)
            if (TryNumber(a, out var x) && TryNumber(b, out var y)) return x == y;
        if (a is DateTime x1 && b is DateTime y1) return x1 == y1;
        // Two numeric strings also compare as numbers, so "1.0" equals "1".
        if (a is string s1 && b is string s2 && TryNumber(s1, out var n1) && TryNumber(s2, out var n2)) return n1 == n2;
        // Everything else compares by display text, character for character.
        return string.Equals(ToStr(a), ToStr(b), StringComparison.Ordinal);
    }

    // Public path (comparison operators): unordered pairs are refused.
    public static int Compare(object? a, object? b, string op) => Compare(a, b, op, allowUnordered: false)!.Value;

    // Relation checks: a number against text that is not a number gives null
    // instead of an order.
    internal static int? CompareRelation(object? a, object? b, string op)
        => Compare(a, b, op, allowUnordered: true);

    /// <summary>
    /// The public operator path and the relation path share this body; allowUnordered is what
    /// separates them.
    /// </summary>
    private static int? Compare(object? a, object? b, string op, bool allowUnordered)
    {
        a = Unwrap(a); b = Unwrap(b);
        // Checked once on entry, so both the ordering branch and the string branch
        // are refused.
        if (a is PasswordValue || b is PasswordValue) throw PasswordValue.CompareError();
        // A native type compares itself, returning the -1/0/1 this method means by
        // comparison.
        if (NativeTypeRegistry.TryCompare(a, b, op, out var ordered)) return ordered;

        // When both sides are whole and at least one is a BigInteger, they are ordered exactly, so
        // a value past 2^53 does not tie with its nearest double.
        if (a is System.Numerics.BigInteger || b is System.Numerics.BigInteger)
            if (WholeNumbers.TryWhole(a, out var bi) && WholeNumbers.TryWhole(b, out var bj))
                return bi.CompareTo(bj);
        // Numbers and numeric text order by value, so "10" comes after 9 and after "9".
        if (TryNumber(a, out var x) && TryNumber(b, out var y)) return x.CompareTo(y);
        // Only on the relation path, a bool against a number is an error rather than an order.
        if (allowUnordered && ((a is bool && (b is double || b is System.Numerics.BigInteger)) ||
                               ((a is double || a is System.Numerics.BigInteger) && b is bool)))
            // Ordering across the logic/number boundary is meaningless.
            throw new KScriptException(
                $"Can't compare {Describe(a)} with {Describe(b)} using '{op}'.", "Type");
        // Reached only when the text did not read as a number above; the relation has no order and
        // answers null.
        if (allowUnordered && ((a is double && b is string) || (a is string && b is double)))
            // Text that is not a number is not a position.
            return null;
        if (a is DateTime x1 && b is DateTime y1) return x1.CompareTo(y1);
        // Null against a value that is not a number has no order and throws.
        if (a is null || b is null) throw new KScriptException($"Can't compare {Describe(a)} with {Describe(b)} using '{op}'.", "Type");
        // The last resort orders display text ordinally, so "Z" comes before "a".
        return string.Compare(ToStr(a), ToStr(b), StringComparison.Ordinal);
    }

    // A comparer for sorting, with the same ordering as the comparison operators.
    public static IComparer<object?> Comparer(string op) =>
        Comparer<object?>.Create((a, b) => Compare(a, b, op));

    // --- conversion from text into a declared variable type ---

    // The basic type names, as the metadata lists them.
    private static IReadOnlyList<string> BasicTypes => KScript.Metadata.KType.BasicNames;

    // The basic types, then the native object types not already among them, then `any`.
    public static IReadOnlyList<string> DeclarableTypes =>
        BasicTypes.Concat(KScript.Metadata.NativeTypes.Names
                  .Where(n => !BasicTypes.Contains(n))).Append("any").ToList();

    public static bool IsDeclarable(string name) =>
        KScript.Metadata.KType.IsBuiltInName(name);

    /// <summary>
    /// The fast path tests the type name as written and before unwrapping, so "Number" or a refined
    /// double goes on to the full conversion below.
    /// </summary>
    public static object? ConvertTo(object? value, string type, string what)
    {
        // A value that already has the declared type is kept as it is.
        if (type switch
        {
            "number" or "float" => value is double,
            "string"            => value is string,
            "bool"              => value is bool,
            "map"               => value is Dictionary<string, object?>,
            "list"              => value is List<object?>,
            "any"               => true,
            _                   => false
        }) return value;
        // A null or empty type is treated as any.
        var t = (type ?? "any").Trim().ToLowerInvariant();
        if (t == "any" || t == "") return value;
        value = Unwrap(value);
        switch (t)
        {
            case "string":
                return value is string ? value : ToStr(value);
            case "int":
                // A BigInteger is kept; text is tried as an exact whole number first; any other
                // number is truncated toward zero and stays a double, so 3.9 gives 3 and -3.9
                // gives -3.
                if (value is System.Numerics.BigInteger) return value;
                if (value is string ts && WholeNumbers.TryParseBig(ts.Trim(), out var big)) return big;
                if (TryNumber(value, out var n)) return Math.Truncate(n);
                break;
            case "number": case "float":
                // A BigInteger already counts as a number and is kept exact.
                if (value is System.Numerics.BigInteger) return value;
                if (TryNumber(value, out var f)) return f;
                break;
            case "bool":
                if (value is bool) return value;
                // Text converts through ParseBool and a number through non-zero, so 0 gives false
                // and 2 gives true; nothing else converts.
                if (value is string s && ParseBool(s) is { } b) return b;
                if (value is double flag) return flag != 0;
                break;
            // File-backed types only accept a value of the same type.
            case "latex": case "markdown": case "document": case "formatted_file":
                // These types are compared by TypeOf, which for a native object is its own
                // TypeName.
                if (TypeOf(value) == t) return value;
                break;
            case "list":
                if (value is List<object?>) return value;
                // A set becomes a list, and a list a set through SetValue.Of, so declared list and
                // set variables accept each other.
                if (value is SetValue ls) return ls.ToList();
                break;
            case "set":
                if (value is SetValue) return value;
                if (value is List<object?> unique) return SetValue.Of(unique);
                break;
            case "map":
                if (value is Dictionary<string, object?>) return value;
                break;
            case "fn":
                if (value is ICallable) return value;
                break;
            case "date":
                if (value is DateTime) return value;
                if (value is string ds && TryDate(ds, out var d)) return d;
                break;
            // Semantic types convert by their own rules.
            case "handle": case "email": case "regex": case "uuid": case "password":
                // These names convert through SemanticTypes; a refusal carries the converter's
                // reason in the message.
                var semanticType = type.Trim().ToLowerInvariant();
                if (SemanticTypes.TryConvert(semanticType, value, out var predicted, out var reason)) return predicted;
                throw new KScriptException(
                    $"{what} {SemanticTypes.Mismatch(semanticType, value, reason)}.", "Type");
            default:
                // Other semantic names are looked up by their trimmed spelling, without
                // lowercasing.
                if (SemanticTypes.IsSemantic(type.Trim()))
                {
                    var semantic = type.Trim();
                    if (SemanticTypes.TryConvert(semantic, value, out var converted, out var why))
                        return converted;
                    throw new KScriptException(
                        $"{what} {SemanticTypes.Mismatch(semantic, value, why)}.", "Type");
                }
                // An unknown type name lists every declarable type in the message.
                throw new KScriptException(
                    $"Unknown type '{type}' for {what}. Use one of: {string.Join(", ", DeclarableTypes)}.", "Type");
        }
        // Reached from every case that breaks instead of returning; converting "abc" to number as
        // x gives "x must be a number, but got the string 'abc'."
        throw new KScriptException(
            $"{what} must be {Article(type)} {type}, but got {Describe(value)}.", "Type");
    }

    /// <summary>
    /// The article goes by the first letter alone: "email" gives "an", "list" gives "a".
    /// </summary>
    private static string Article(string word) => "aeiou".Contains(char.ToLowerInvariant(word[0])) ? "an" : "a";

    // Escapes &, <, >, " and '.
    public static string HtmlEscape(string s)
    {
        // Null and empty input both give an empty string.
        if (string.IsNullOrEmpty(s)) return string.Empty;
        var b = new System.Text.StringBuilder(s.Length + 8);
        // Each character is replaced on its own, so existing entities are escaped again: "&lt;"
        // becomes "&amp;lt;".
        foreach (var c in s) b.Append(c switch
        {
            '<' => "&lt;", '>' => "&gt;", '&' => "&amp;", '"' => "&quot;", '\'' => "&#39;",
            _ => c.ToString()
        });
        return b.ToString();
    }

    // "a, b or c" — the last two are joined with "or", not "and".
    public static string OrList(this IReadOnlyList<string> words) =>
        words.Count > 1
            ? $"{string.Join(", ", words.Take(words.Count - 1))} or {words[^1]}"
            : string.Concat(words);
}
