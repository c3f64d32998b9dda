using KScript.Output;
using KScript.Runtime;
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace KScript.Docs.Mcp;

/// <summary>The <c>kscript mcp</c> command: serves the docs to AI coding assistants over MCP, offline.</summary>
public static class McpCommand
{
    /// <summary>The port <c>--http</c> listens on by default.</summary>
    public const int DefaultPort = 4181;

    /// <summary>The usage line.</summary>
    public static string Usage => CliReference.Usage("mcp");

    /// <summary>Runs the server: stdin and stdout by default, an MCP endpoint with <c>--http</c>; returns the exit code.</summary>
    public static int Run(string[] args, Stream input, Stream output, TextWriter log, CancellationToken stop = default)
    {
        var cli = CliReference.Parse("mcp", args);
        if (cli.Has("help"))
        {
            // Help and errors go to log, so output carries only protocol messages in stdio mode.
            log.WriteLine(Usage);
            log.WriteLine("Serves the KScript docs to AI coding assistants (MCP), offline. Clients start it as: kscript mcp");
            log.WriteLine("  --syntax   Show examples as .kscript or XML (default: the project's make.syntax, else .kscript).");
            log.WriteLine("  --dir      The project folder: its kscript.json sets the syntax and the check/fmt rules (default: this folder).");
            log.WriteLine("  --http     Serve on http://localhost:4181/mcp instead of stdin and stdout.");
            log.WriteLine("Setup for Claude Code, Cursor, VS Code and other clients: the \"AI assistants (MCP)\" page of kscript docs.");
            return 0;
        }

        // Option errors are reported first; otherwise any positional word is reported as an
        // unknown option. Usage errors exit with 2, runtime failures with 1.
        var error = CliReference.OptionProblem("mcp", cli)
            ?? cli.Positional.Select(p => CliReference.UnknownOption("mcp", p)).FirstOrDefault();
        if (error != null) { log.WriteLine(error); return 2; }

        var http = cli.Flag("http") == true;
        var port = DefaultPort;
        // TryParse leaves port at 0 on failure, and either way only 1 to 65535 gets through.
        if (cli.Has("port") && (!int.TryParse(cli.Value("port"), out port) || port is < 1 or > 65535))
        {
            log.WriteLine("--port needs a number, e.g. --port 4181");
            return 2;
        }
        string format = null;
        if (cli.Has("syntax") && (format = DocsCommand.NormalizeFormat(cli.Value("syntax"))) == null)
        {
            log.WriteLine("--syntax needs kscript or xml, e.g. --syntax xml");
            return 2;
        }
        // --dir names the project the assistant works in: its kscript.json sets the syntax and the
        // check/fmt rules; unnamed, the folder KScript was run from is the project.
        var dir = cli.Value("dir");
        // A value of "true" counts as no folder given, the same as a missing value.
        if (cli.Has("dir") && (dir == null || dir == "true" || !Directory.Exists(dir)))
        {
            log.WriteLine(dir == null || dir == "true" ? "--dir needs a folder, e.g. --dir my-app" : "There is no folder '" + dir + "'.");
            return 2;
        }
        // Made absolute once, so the server keeps a fixed path.
        dir = Path.GetFullPath(dir ?? WorkingFolder.Current);
        // An explicit --syntax overrides the project's setting.
        var server = new McpServer(null, format ?? DocsCommand.ProjectFormat(dir), dir);

        if (http)
        {
            // Checked before starting, so a taken port gives a message and exit code 1.
            if (!DocsCommand.IsFree(port))
            {
                log.WriteLine($"Port {port} is in use. Pick another with --port.");
                return 1;
            }
            server.RunHttpAsync(port, stop, url => log.WriteLine("KScript docs MCP server: " + url + "\nPress Ctrl+C to stop.")).GetAwaiter().GetResult();
            return 0;
        }

        // Stdio speaks UTF-8 without a byte-order mark (a first-line BOM would break the first request).
        var utf8 = new System.Text.UTF8Encoding(false);
        using var reader = new StreamReader(input, utf8);
        using var writer = new StreamWriter(output, utf8) { NewLine = "\n" }; // LF: the client splits lines
        // Only a cancellation caused by stop ends quietly; any other cancellation propagates.
        try { server.RunStdioAsync(reader, writer, stop).GetAwaiter().GetResult(); }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }

        return 0;
    }

}
