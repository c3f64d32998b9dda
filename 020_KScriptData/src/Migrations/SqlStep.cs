/*
 * Two steps that change nothing in the schema model. SqlStep passes its Up text through as its
 * only SQL, and RunStep yields no SQL and calls its delegate when Execute is invoked. Each can be
 * undone only when it was given an undo, Down text or an Undo step; otherwise Reverse returns
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace KScript.Data.Migrations;

/// <summary>Raw SQL, for a change the steps don't cover (CHECK constraints, triggers, backfills). It changes nothing in
/// the model.</summary>
internal sealed class SqlStep : Step
{
    public SqlStep(string up, string? down) { Up = up; Down = down; }
    public string Up { get; }
    public string? Down { get; }

    /// <summary>
    /// SQL longer than 40 characters is cut to its first 40 plus an ellipsis for the description.
    /// </summary>
    public override string Describe() => "SQL: " + (Up.Length > 40 ? Up.Substring(0, 40) + "…" : Up);

    public override void Apply(Schema schema) { }

    public override IEnumerable<string> Sql(Ddl ddl, Schema before, Schema after, Lookup lookup) => new[] { Up };

    /// <summary>
    /// The undo swaps Up and Down, so reversing it again gives back the original pair.
    /// </summary>
    public override IEnumerable<Step>? Reverse(Schema before) => Down == null ? null : new Step[] { new SqlStep(Down, Up) };

    public override void Write(MigrationWriter w) => w.Line(MigrationWriter.Call("Sql", new[] { ("up", MigrationWriter.Text(Up)) }
        .Concat(Down == null ? Array.Empty<(string, string?)>() : new[] { ("down", (string?)MigrationWriter.Text(Down)) }).ToArray()));
}

/// <summary>A Run block: code that runs between the steps either side of it. It changes nothing in the model.</summary>
internal sealed class RunStep : Step
{
    private readonly Action? body;

    /// <summary>
    /// A line of zero or less makes Describe leave the line number out.
    /// </summary>
    public RunStep(int line, Runtime.Interpreter interpreter, Action? body, IReadOnlyList<string>? code = null)
    {
        Line = line;
        Interpreter = interpreter;
        this.body = body;
        // Code holds the block's text lines for Write to print; without it the block is written
        // empty.
        Code = code ?? Array.Empty<string>();
    }

    public int Line { get; }
    public Runtime.Interpreter Interpreter { get; }
    public IReadOnlyList<string> Code { get; }
    public override string Describe() => Line <= 0 ? "Run { }" : "Run { } on line " + Line.ToString(System.Globalization.CultureInfo.InvariantCulture);
    public override void Apply(Schema schema) { }
    public override IEnumerable<string> Sql(Ddl ddl, Schema before, Schema after, Lookup lookup) => Array.Empty<string>();

    public Migrations.RunStep? Undo { get; init; }
    public string? Table { get; init; }

    public override IEnumerable<Step>? Reverse(Schema before) => Undo == null ? null : new Step[] { Undo };

    /// <summary>
    /// A step built with no body throws here instead of running.
    /// </summary>
    public void Execute() => (body ?? throw new Runtime.KScriptException("This Run block was written by db diff and hasn't been read from its file.", "Migration"))();

    public override void Write(MigrationWriter w)
    {
        w.Open("Run");
        foreach (string line in Code)
            w.Line(line);
        w.Close();
    }
}
