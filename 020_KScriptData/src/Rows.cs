using System.Globalization;
using KScript.Runtime;
using KScript.Syntax.Text;

namespace KScript.Data;

/// <summary>The two directions between KScript values and the values a database driver carries.</summary>
internal static class Rows
{
    /// <summary>
    /// Seven fractional digits hold every tick (100 ns), so nothing is cut when a date is written
    /// as text.
    /// </summary>
    internal const string DateFormat = "yyyy-MM-dd HH:mm:ss.fffffff";

    /// <summary>
    /// The instant records are made at: to the microsecond, but no finer, so a date compares equal
    /// to the one read back.
    /// </summary>
    internal static DateTime Now()
    {
        var now = DateTime.Now;
        // Ten ticks make a microsecond, so this drops the last tick digit: Ticks ending in 1234567
        // become 1234560.
        return now.AddTicks(-(now.Ticks % 10));
    }

    /// <summary>The value a statement carries: a refinement is stored as the text it wraps.</summary>
    private static object? Stored(object? value) =>
        value is RefinedValue refined ? refined.Checked : value;

    /// <summary>A KScript value turned into what the driver expects, for a value the column doesn't decide.</summary>
    public static object? ToDb(object? value, Column? column, Dialect dialect)
    {
        value = Stored(value);
        // A whole double goes to the driver as a long. With no column, this only happens below
        // 9e15, which is under 2^53, so the cast is exact. 3.0 becomes 3L, while 1e16 stays a
        // double.
        return value switch
        {
            null => null,
            BareWord w => w.Name,                       // an enum written out in source
            bool b => dialect.Bool(b),
            double d when d == Math.Floor(d) && (column?.Kind == ColumnKind.Integer ||
                column is null && Math.Abs(d) < 9e15) => (long)d,
            double d => d,
            string s when column?.Kind == ColumnKind.Integer && long.TryParse(s,
                NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) => n, // an integer column
            string s => s,
            DateTime dt => dialect.Date(StoredDates.ToStored(dt)),
            // A password box stores the hash it declared to accept; a ready hash is itself.
            PasswordValue password => password.Hash(password.Algorithm),
            PasswordHash stored => stored.Stored,
            List<object?> or Dictionary<string, object?> => Values.ToJson(value),
            IKObject obj => obj.ToText(),
            _ => Values.ToStr(value),
        };
    }

    /// <summary>
    /// A value for a column, by the column's own kind rather than whatever .NET type carried it
    /// here: a number, boolean, date, email, handle or uuid is converted to the column's kind, and
    /// an enum is *checked* against the column's own words.
    /// </summary>
    public static object? ForColumn(object? value, Column? column, Dialect dialect)
    {
        // BareWord is unwrapped before the null check, so an enum word still reaches the column
        // conversion.
        value = Stored(value);
        if (value is BareWord w) value = w.Name;
        // With no column, or a null value, nothing decides the kind and ToDb picks by the .NET
        // type.
        if (column is null || value is null) return ToDb(value, column, dialect);
        // This check runs before any conversion, so text can never reach a password column, in a
        // filter or in a write.
        if (column.Kind == ColumnKind.Password && value is not (PasswordHash or PasswordValue))
            // Plain text stored as a hash would pass a login that types it.
            throw new KScriptException(
                $"{column.Name} holds password hashes, so it can't be compared with or set to text. Find the record, then check with ->verify().", "Type");
        value = column.Kind switch
        {
            ColumnKind.Integer or ColumnKind.Real => Values.ConvertTo(value, "number", column.Name),
            ColumnKind.Bool => Values.ConvertTo(value, "bool", column.Name),
            ColumnKind.Date => Values.ConvertTo(value, "date", column.Name),
            ColumnKind.Email => Values.ConvertTo(value, "email", column.Name),
            ColumnKind.Handle => Values.ConvertTo(value, "handle", column.Name),
            ColumnKind.Uuid => Values.ConvertTo(value, "uuid", column.Name),
            ColumnKind.Enum => Word(value, column),
            _ => value,
        };
        // The converted value still passes through ToDb, so booleans and dates take the dialect's
        // stored form.
        return ToDb(value, column, dialect);
    }

    /// <summary>The value as one of the column's own words, or a refusal that lists them.</summary>
    private static object? Word(object value, Column column)
    {
        var text = Values.ToStr(value);
        // The match ignores case but returns the column's own spelling, so that spelling is what
        // gets stored.
        if (column.Words.FirstOrDefault(w => string.Equals(w, text, StringComparison.OrdinalIgnoreCase)) is { } word)
            return word;
        // Closest may find nothing; the message then lists the words without a suggestion.
        var near = Spelling.Closest(text, column.Words);
        throw new KScriptException(
            $"'{text}' isn't a {column.Field.Type.Name} for {column.Name}." +
            (near is not null ? $" Did you mean {near}?" : string.Empty) +
            $" Use one of: {string.Join(", ", column.Words)}.", "Value");
    }

    /// <summary>
    /// A value from the database, on the way back. What the column was declared as decides what the
    /// record sees: a number, boolean or date as that kind, an email, handle or uuid as its checked
    /// value where it converts, a password as a <see cref="PasswordHash"/> to ask to verify with,
    /// and a JSON document as its value.
    /// </summary>
    /// <remarks>The interpreter the read is for is taken as the callers pass it; the column alone decides the value.</remarks>
    public static object? FromDb(object? raw, Column? column, Interpreter? interpreter = null)
    {
        // Null and DBNull are read as null before the column is consulted.
        if (raw is null or DBNull) return null;
        if (column is null) return Plain(raw);
        // Numbers come back as doubles, the one number type Plain also produces. A non-bool
        // boolean is read as an integer, with anything nonzero true. A date is taken as a DateTime
        // when the driver gives one, and otherwise parsed from its invariant text. An email,
        // handle or uuid that no longer converts is returned as plain text rather than failing the
        // read.
        return column.Kind switch
        {
            ColumnKind.Integer or ColumnKind.Real =>
                Convert.ToDouble(raw, CultureInfo.InvariantCulture),
            ColumnKind.Bool => raw is bool b ? b : Convert.ToInt64(raw, CultureInfo.InvariantCulture) != 0,
            ColumnKind.Date => StoredDates.FromStored(raw is DateTime t ? t :
                DateTime.Parse(Values.ToStr(Plain(raw)), CultureInfo.InvariantCulture, DateTimeStyles.None)),
            ColumnKind.Email or ColumnKind.Handle or ColumnKind.Uuid
                when SemanticTypes.TryConvert(
                    column.Kind == ColumnKind.Email ? "email" : column.Kind == ColumnKind.Handle ? "handle" : "uuid",
                    Values.ToStr(Plain(raw)), out var semantic, out _) => semantic,
            ColumnKind.Email or ColumnKind.Handle or ColumnKind.Uuid => Values.ToStr(Plain(raw)),
            ColumnKind.Password => new PasswordHash(Values.ToStr(Plain(raw))),
            ColumnKind.Json => ParseStored(Values.ToStr(Plain(raw))),
            _ => Values.ToStr(Plain(raw)),
        };
    }

    /// <summary>
    /// A stored JSON document back as its value. A column's declared word promises what it holds,
    /// so a damaged value stays the text rather than failing a query it shares with good rows.
    /// </summary>
    private static object? ParseStored(string text)
    {
        // Only KScript errors are caught, and they fall back to the raw text.
        try { return Values.ParseJson(text); }
        catch (KScriptException) { return text; }   // tampered storage stays readable as text
    }

    /// <summary>A driver's value with no column to decide it: what the value is, in KScript's terms.</summary>
    public static object? Plain(object? raw) => raw switch
    {
        null or DBNull => null,
        long l => (double)l,
        ulong u => (double)u,
        int i => (double)i,
        uint ui => (double)ui,
        short s => (double)s,
        ushort us => (double)us,
        byte by => (double)by,
        sbyte sb => (double)sb,
        decimal m => (double)m,
        float f => (double)f,
        double d => d,
        bool b => b,
        string s => s,
        DateTime dt => dt,
        byte[] bytes => Convert.ToBase64String(bytes),
        _ => Convert.ToString(raw, CultureInfo.InvariantCulture),
    };

    /// <summary>A driver's row as a map of plain values.</summary>
    public static Dictionary<string, object?> Map(Dictionary<string, object?> row) =>
        row.ToDictionary(kv => kv.Key, kv => Plain(kv.Value), StringComparer.Ordinal);

    /// <summary>The clock a statement's timestamps come from.</summary>
    internal static Func<DateTime> Clock = Now;
}
