/*
 * Holds the command-line reference as data and derives both flag parsing and help text from it.
 * Commands is a table of records, one per command, each with its usage lines, summary, options,
 * examples, guide name, group and details. Groups orders those commands for the top-level listing,
 * and GlobalOptions holds the flags every command accepts. Find and Get look a command up by name.
 * Parse, Unknown and OptionProblem combine a command's options with GlobalOptions to work out
 * which flags exist, which take a value and which single letters stand for long names, and leave
 * the word splitting to CliArgs. PrintUsage and PrintCommand write the same records through
 * CliOutput, so the help shown and the flags accepted come from one table.
 */
using KScript.Output;

namespace KScript;

/// <summary>
/// The command reference: one record per command and option, the source of
/// 'kscript --help' and 'kscript help'.
/// </summary>
public static class CliReference
{
    /// <summary>
    /// Shorthand used throughout the tables below to build a CliOption from its help-column text
    /// and description. Parse and Unknown later read each record's flags, long name and
    /// value-taking mark through CliOption's own members.
    /// </summary>
    static CliOption O(string name, string description) => new(name, description);

    /// <summary>
    /// Turns (command line, what it does) pairs into CliExample records. ToArray materialises them
    /// once, so each command stores a fixed array rather than a deferred query that would rerun the
    /// projection every time PrintCommand enumerates it.
    /// </summary>
    static IReadOnlyList<CliExample> Ex(params (string Command, string Does)[] examples) =>
        examples.Select(e => new CliExample(e.Command, e.Does)).ToArray();

    /// <summary>
    /// Each entry is positional: name, usage, summary, options and examples, then the named Guide;
    /// the object initializer sets Group and Details after the constructor runs. Names must differ,
    /// because Find returns the first match. A usage or details string may hold several lines
    /// separated by '\n', which Usage and PrintCommand split on. Top-level help lists only the
    /// summary up to its first period-space, so that opening sentence has to stand alone.
    /// </summary>
    public static readonly IReadOnlyList<CliCommand> Commands =
    [
        new("run",
            "kscript [run] [--env name] [--jit | --no-jit] [--debug [--break line]...] [script-or-folder] [script arguments]",
            "Run a script ($args holds the arguments; --env picks kscript.staging.json, .env.staging...). The word run can be left out. With no script, or a folder, it runs the main script: app.main in kscript.json, then main.kscript, then index.kscript.",
            [O("--env name", "The environment for $config: lays kscript.<name>.json over kscript.json, reads .env.<name> and sets KSCRIPT_ENV."),
                O("--debug", "Run the script in the terminal debugger: it pauses before the first statement (or at each --break line), then steps a line at a time and prints variables."),
                O("--break line", "Run the script in the debugger and pause at this line of it, or at file:line in another script. Give it once for each breakpoint."),
                O("--jit | --no-jit", "Run the script on the JIT runtime, which makes long loops and number work several times faster but starts about a third of a second slower. The release kscript downloads it the first time. \"jit\": true in kscript.json or KSCRIPT_JIT=1 does the same for every script; --no-jit turns it off.")],
            Ex(("kscript hello.kscript Joan", "Runs hello.kscript with Joan as its first argument ($args[0])."),
                ("kscript run hello.kscript Joan", "The same, with the command written out."),
                ("kscript run", "Runs the project's main script: app.main in kscript.json, or main.kscript, or index.kscript."),
                ("kscript . Joan", "Runs this folder's main script with Joan as $args[0]."),
                ("kscript --env staging deploy.kscript", "Runs deploy.kscript with the staging settings (kscript.staging.json and .env.staging)."),
                ("kscript --debug --break 12 basket.kscript", "Runs basket.kscript in the debugger, pausing at line 12."),
                ("kscript --jit solve.kscript", "Runs solve.kscript on the JIT runtime, for a script that spends seconds in loops."),
                ("kscript --timings timings.trace.json basket.kscript", "Runs basket.kscript, shows where the time went, and saves a trace to open in Perfetto.")),
            Guide: "language")
        {
            // Each record carries a Group here, but PrintUsage orders and heads commands by the
            // separate Groups list. Moving a command to another group therefore means changing
            // both places to keep them matching.
            Group = "run"
        },
        new("check",
            "kscript check [file-or-folder]... [--fix] [--all] [--warnings-as-errors] [--output text|json]",
            "Check scripts and pages without running them (no path: the current project).",
            [O("--fix", "Apply the fixes that are always safe (text in quotes, true and false, lists as arrays), then check what is left."),
                O("--all", "Analyse every file. Without it, a project's files that nothing has changed for since the last check give the problems they gave then."),
                O("--warnings-as-errors", "Fail on warnings too, for CI (lint.warnings_as_errors in kscript.json does the same)."),
                O("--output text|json", "How to print the problems: text (the default), or json with each one's range and its fixes as exact text edits (for coding agents and tools)."),
                O("--print-config [path]", "Show the lint and format settings that apply, and which standard set each.")],
            Ex(("kscript check", "Checks every script in the project for errors and warnings."),
                ("kscript check scripts/ --warnings-as-errors", "Checks one folder, and fails on warnings too (for CI)."),
                ("kscript check --fix", "Fixes what can be fixed for you, such as old spellings, and reports the rest.")),
            Guide: "standards")
        {
            // Every flag check accepts must appear in this options list, because Unknown builds
            // its known set only from these records and GlobalOptions.
            Group = "code"
        },
        new("agents", "kscript agents [folder] [--check] [--print]",
            "Write AGENTS.md and .kscript/agents from project code, packages and Markdown listed in agents.merge.",
            [O("--check", "Write nothing; fail if the agent docs are out of date (for CI)."),
                O("--print", "Print AGENTS.md's generated section instead of writing files.")],
            Ex(("kscript agents", "Writes AGENTS.md for coding agents from the project's code."),
                ("kscript agents --check", "Fails when AGENTS.md is out of date (for CI).")),
            Guide: "agents")
        {
            // agents and watch both name the agents guide, so both help pages end with the same
            // pointer to kscript docs agents.
            Group = "code"
        },
        new("watch", "kscript watch [folder] [--once] [--check]",
            "Rebuild everything the project makes from its code (the agent docs, the OpenAPI file http.openapi.file names, and more as packages add to it) each time a file changes, until Ctrl+C. kscript serve and the editor (on save) do the same.",
            [O("--once", "Build once and stop."),
                O("--check", "Write nothing; fail if anything is out of date (for CI).")],
            Ex(("kscript watch", "Keeps the project's generated files up to date as you save."),
                ("kscript watch --check", "Also checks each file you save and prints its problems.")),
            Guide: "agents")
        {
            // watch carries group run on this record and Groups also lists it under run, even
            // though its guide is agents.
            Group = "run"
        },
        new("fmt", "kscript fmt [file-or-folder]... [--check]",
            "Tidy scripts and pages.",
            [O("--check", "Only report files that would change, and fail if any would (for CI).")],
            Ex(("kscript fmt", "Formats every script and page in the project."),
                ("kscript fmt --check", "Changes nothing, and fails when a file isn't formatted (for CI).")),
            Guide: "formatting")
        {
            // PrintCommand prints Details under the summary as extra wrapped text. The top-level
            // listing in PrintUsage reads only Summary, so nothing here shows there.
            Group = "code",
            Details = "Tidies .kscript and .ks.xml scripts and kscript serve .html pages. With no path, formats the current project."
        },
        new("test",
            "kscript test [file-or-folder]... [--all | --failed | --changed [base]] [--watch] [--filter text] [--timeout s] [--junit file]",
            "Run *.test.kscript and *.test.ks.xml tests.",
            [O("--all", "Run every test. Without it, a project run runs only the tests a change since the last run can affect."),
                O("--failed", "Run only the tests that failed in the last run."),
                O("--changed [base]", "Run only the tests git's changes can affect: the changes not committed yet, or everything since base (a branch, tag or commit)."),
                O("--watch, -w", "Keep running: each time a file is saved, run the tests the change can affect."),
                O("--filter text", "Only run tests whose name contains the text."),
                O("--timeout s", "Stop a test that runs longer than this many seconds (default 10)."),
                O("--junit file", "Also write a JUnit XML report, for CI.")],
            Ex(("kscript test", "Runs the project's tests that a change since the last run can affect (all of them the first time)."),
                ("kscript test --all", "Runs every test in the project."),
                ("kscript test --failed", "Runs the tests that failed last time."),
                ("kscript test --changed master", "Runs the tests this branch's changes since master can affect."),
                ("kscript test --watch", "Runs the affected tests again each time you save."),
                ("kscript test tests/cart.test.kscript --filter total", "Runs only the tests in one file whose names contain total.")),
            Guide: "testing")
        {
            // The test summary contains no period followed by a space, so FirstSentence returns it
            // whole for the top-level listing. The longer explanation lives in Details instead.
            Group = "run",
            Details = "Runs *.test.kscript and *.test.ks.xml files (or the files test.include names in kscript.json). With no paths, runs the current project's tests: only those that reached something that changed since they last passed, unless --all is given or CI is set. Naming files or --filter runs what you name."
        },
        new("serve", "kscript serve [site folder] [--docker | --no-docker] [--port 8080] [--host localhost] [--env name] [--no-reload] [--migrate] [--with-docs [--docs-port 4180]] [--with-worker] [--with-scheduler] [--no-jit]",
            "Serve pages, and routes.kscript / api.kscript routes.",
            [O("--docker | --no-docker", "Launch the project's Compose service or serve locally. serve.docker sets the default."),
                O("--migrate", "Apply pending database migrations before the server starts."),
                O("--no-reload", "Disable automatic browser reload when site source or assets change. Production and compiled sites never inject the reload script."),
                O("--port, -p N", "The port to listen on (default 8080, or serve.port in kscript.json)."),
                O("--host H", "The address to listen on: localhost (default), 0.0.0.0 or * for every address."),
                O("--env name", "The environment for $config."),
                O("--with-docs", "Also serve the docs on localhost, with a page about this project: its conventions, routes, and the functions, types and constants its scripts declare. serve.docs in kscript.json turns it on by default; --no-docs turns it off. Never for compiled programs or the production environment."),
                O("--docs-port N", "The port for the docs (default 4180, or a free one if that is in use)."),
                O("--with-worker", "Also run a queue worker in the server's process, for working on a site: it runs the jobs routes dispatch, including on the memory connection."),
                O("--with-scheduler", "Also run the schedule file's tasks at their times, as kscript schedule work does, while the server runs."),
                O("--no-jit | --jit", "Serve from the installed kscript instead of the JIT runtime. The release kscript hands the server to the JIT runtime (downloaded the first time), whose compiler makes busy routes several times faster; \"jit\": false in kscript.json or KSCRIPT_JIT=0 does the same as --no-jit.")],
            Ex(("kscript serve", "Serves the project on http://localhost:8080, reloading as you save."),
                ("kscript serve site --port 3000", "Serves the site folder on port 3000."),
                ("kscript serve --with-docs", "Also serves these docs, with a page about your project, on a second port."),
                ("kscript serve --with-worker", "Also runs a queue worker, so queued jobs run while you work."),
                ("kscript serve --with-worker --with-scheduler", "Also runs the scheduled tasks, and a worker for the jobs they dispatch.")),
            Guide: "web")
        {
            // serve lists an option named --env name, the same Name as the global one.
            // PrintCommand filters the global copy out by Name, so serve's help shows it once.
            Group = "web"
        },
        new("worker",
            "kscript worker [--connection name] [--queue a,b] [--concurrency n] [--once] [--stop-when-empty] [--max-jobs n] [--max-time 1h] [--sleep 1s]",
            "Run queued jobs until stopped. Ctrl+C lets the running jobs finish first.",
            [O("--connection, -c name", "The connection in queue.connections to work (default queue.default)."),
                O("--queue, -q a,b", "The queues to check, first to last (default queue.queues, else default and then every other queue)."),
                O("--concurrency n", "How many jobs to run at once (default queue.worker.concurrency, else 1)."),
                O("--once", "Run one job, if there is one, then stop: handy from cron."),
                O("--stop-when-empty", "Stop once every queue is empty instead of waiting for more jobs."),
                O("--max-jobs n", "Stop after this many jobs."),
                O("--max-time t", "Stop after this long, such as 1h."),
                O("--sleep t", "How long to wait when the queues are empty (default 1s)."),
                O("--project folder", "The project to work on (default: the current folder's).")],
            Ex(("kscript worker", "Runs queued jobs until you stop it."),
                ("kscript worker --queue high,default --concurrency 4", "Takes jobs from high before default, four at a time."),
                ("kscript worker --stop-when-empty", "Runs the jobs waiting now, then stops (for CI or a scheduled task).")),
            Guide: "queues")
        {
            // The worker summary has two sentences. FirstSentence cuts at the first period-space,
            // so kscript --help lists only "Run queued jobs until stopped."
            Group = "queue",
            Details = "Settings come from the queue section of kscript.json."
        },
        new("queue",
            "kscript queue status|list [queue]|failed|retry <id>|delete <id>|clear [queue] [--all] [--connection name] [--output text|json]",
            "Look after the queues: what is waiting, what failed and why, and run failed jobs again.",
            [O("status", "Waiting, delayed, running and failed jobs per queue."),
                O("list [queue]", "The waiting jobs with their fields."),
                O("failed", "The failed jobs with their errors."),
                O("retry <id> | --all", "Put failed jobs back on their queues, with their tries reset."),
                O("delete <id> | --all", "Delete failed jobs."),
                O("clear [queue]", "Remove the waiting jobs of a queue (or of every queue)."),
                O("--connection, -c name", "The connection to look at (default queue.default)."),
                O("--project folder", "The project to look at (default: the current folder's)."),
                O("--output text|json", "How to print: text (a table, the default) or json.")],
            Ex(("kscript queue status", "Shows how many jobs are waiting, running and failed in each queue."),
                ("kscript queue failed", "Lists the failed jobs with their errors."),
                ("kscript queue retry --all", "Puts every failed job back on its queue.")),
            Guide: "queues")
        {
            // The first six entries of this options list are subcommand words rather than flags.
            // PrintCommand still lists them in the same Options block as the flags that follow
            // them.
            Group = "queue"
        },
        new("schedule",
            "kscript schedule run [--task name]|work|list [--file path] [--project folder]",
            "Run the tasks of the schedule file (schedule.kscript) at their times: once for this minute, every minute until stopped, or list them.",
            [O("run", "Run the tasks due this minute, then stop: for a system cron line that runs it every minute."),
                O("run --task name", "Run one task now, whether or not it is due."),
                O("work", "Run the due tasks at the start of every minute until Ctrl+C, which lets running tasks finish."),
                O("list", "Each task with when it runs, what it does and its next run."),
                O("--file path", "The schedule file (default schedule.kscript, or routes/schedule.kscript)."),
                O("--project folder", "The project whose schedule to run (default: the current folder's).")],
            Ex(("kscript schedule work", "Runs the scheduled tasks at their times until you stop it."),
                ("kscript schedule list", "Shows each task and when it next runs."),
                ("kscript schedule run --task prune-sessions", "Runs one task now, to try it.")),
            Guide: "scheduling")
        {
            // This Details string holds no '\n', so PrintCommand wraps it as one paragraph.
            Group = "queue",
            Details = "Jobs a task dispatches go on their queue, for kscript worker. In production, run kscript schedule work as a service, or kscript schedule run from cron every minute."
        },
        new("db",
            "kscript db diff [name] [--syntax kscript|xml]|migrate|rollback [--steps n]|status [--output text|json]|fresh [--seed]|seed [name] [--pretend] [--force]",
            "Migrations and seeders: write a migration from the models, run it on the database, undo it, and fill the tables.",
            [O("diff [name]", "Write a migration to database/migrations with the changes the models want that the migrations don't make yet."),
                O("migrate", "Run the migrations that haven't run, as one batch. --seed runs the seeders after."),
                O("rollback", "Undo the last batch. --steps n undoes the last n migrations, --all every one."),
                O("status", "Which migrations have run, and the changes the models want that no migration makes."),
                O("fresh", "Drop every table and run every migration again. --seed runs the seeders after."),
                O("seed [name]", "Run the seeders in database/seeders (or the one named)."),
                O("--seed", "With migrate or fresh: run the seeders after."),
                O("--steps n", "With rollback: undo the last n migrations."),
                O("--all", "With rollback: undo every migration."),
                O("--pretend", "Print the SQL instead of running it (migrate, rollback, fresh: nothing is dropped), or the migration instead of writing it (diff)."),
                O("--force", "Go ahead in the production environment without asking."),
                O("--output text|json", "How status prints: text (a table, the default) or json."),
                O("--syntax kscript|xml", "The syntax diff writes the migration in: .kscript (the default, or make.syntax in kscript.json) or .ks.xml."),
                O("--project folder", "The project to work on (default: the current folder's).")],
            Ex(("kscript db diff", "Writes a migration for what changed in the models since the last one."),
                ("kscript db migrate", "Runs the migrations that haven't run yet."),
                ("kscript db rollback", "Undoes the last batch of migrations."),
                ("kscript db fresh --seed", "Drops every table, runs all the migrations again and fills the tables from the seeders.")),
            Guide: "data")
        {
            // The db usage is a single long line. PrintCommand indents usage lines but never wraps
            // them, unlike summary, details and example text, so this line runs past the output
            // width.
            Group = "data",
            Details = "The database is the project's default connection: database in config, else SQLite at data/app.sqlite."
        },
        new("routes", "kscript routes [site folder] [-v] [--output text|json]",
            "List the routes of a site.",
            [O("-v, --verbose", "Also show each route's middleware, and the file and line it is declared on."),
                O("--output text|json", "Print the route table as text, or return structured HTTP routes and file-based pages as JSON.")],
            Ex(("kscript routes", "Lists the project's routes: method, path, name and what answers it."),
                ("kscript routes samples/http-app -v", "Lists a site's routes with their middleware and where each is declared."),
                ("kscript routes --output json", "Prints the routes and file pages as JSON, for scripts and tools.")),
            Guide: "http")
        {
            // routes, serve, openapi and css share the web group. routes and openapi also share
            // the http guide, so both help pages end with the same docs pointer.
            Group = "web"
        },
        new("openapi", "kscript openapi [site folder] [--output json|yaml] [--out file]",
            "Write the OpenAPI 3.1 document for a site's routes, made from the code. kscript serve also answers /_openapi.json, /_openapi.yaml and /_api.",
            [O("--output json|yaml", "How to print the document: json (the default) or yaml (also chosen by an --out file ending in .yaml or .yml)."),
                O("--out file", "Write to a file instead of the terminal.")],
            Ex(("kscript openapi", "Prints the OpenAPI document for the project's routes, as JSON."),
                ("kscript openapi --output yaml --out openapi.yaml", "Writes it to openapi.yaml as YAML.")),
            Guide: "http")
        {
            // In the openapi summary, "3.1" has no space after its dot, so the first period-space
            // comes after "made from the code". The listing therefore leaves out the sentence
            // about what serve answers.
            Group = "web"
        },
        new("docs", "kscript docs [search words] [--port 4180] [--syntax kscript|xml] [--no-open] [--project] [--export-to folder [--published] [--hide list] [--config file] [--versions url] [--stylesheet url]] [--translate folder --locales folder [--langs list] [--missing file | --import file [--prune] | --check]]",
            "Open these docs: a local website with every package, element, command and method, and examples you can run.",
            [O("--port, -p N", "The port to serve the docs on (default 4180, or a free port if that one is taken)."),
                O("--syntax kscript|xml", "Show examples as .kscript or XML (default: the project's make.syntax, else .kscript)."),
                O("--no-open", "Don't open a browser; just print the address."),
                O("--project", "Write .kscript/docs/project.md, the docs of this project's own code (its conventions, routes, functions and types). From then on kscript watch, kscript serve and saving in the editor keep it up to date."),
                O("--export-to folder", "Write the whole docs site into a folder as plain files that work offline: open its index.html in a browser, no server or network needed. Search works; examples can't run, so each one carries a hidden placeholder for a runner of your own."),
                O("--published", "With --export-to: a copy for a website, read as the product's documentation: no playground, no \"Edit this page on GitHub\" links, and no notes about how it was made."),
                O("--hide list", "With --export-to: pages and reference entries to leave out, with every link to them, separated by commas: playground, /guide/editor, /reference/methods/* (every page under a path), /reference/ai#ask (one entry), or edit-links."),
                O("--config file", "With --export-to: a JSON file that shapes the copy, with published, hide, pages (replace a page with your Markdown), before and after (add Markdown under a page's title or at its end), files (a folder of pictures and other files to copy in), versions, stylesheet and syntax."),
                O("--versions url", "With --export-to: a JSON list of published versions, {\"latest\": \"0.55.0\", \"versions\": [...]}, that turns the version in the header into a picker. Each version's copy is a folder named after it, side by side."),
                O("--stylesheet url", "With --export-to: a stylesheet to load after the docs' own, so they match the site they're put on."),
                O("--translate folder", "Write a copy of exported docs in each language of --locales, in <folder>/<lang>/, with a language menu on every page. Words are translated; code, links and ids stay as they are."),
                O("--locales folder", "With --translate: the translations, a folder per language with JSON files in it, as a site's locales are."),
                O("--langs list", "With --translate: the languages, separated by commas (default: every folder in --locales)."),
                O("--missing file", "With --translate: write the text that has no translation yet to a file, to be filled in, instead of the copies."),
                O("--import file", "With --translate: check the translations filled in to a --missing file and add them to --locales."),
                O("--prune", "With --import: drop translations the docs no longer use."),
                O("--check", "With --translate: fail if any text has no translation, instead of writing the copies.")],
            Ex(
                ("kscript docs", "Opens these docs in your browser."),
                ("kscript docs replace", "Opens them at the search results for replace."),
                ("kscript docs --syntax xml", "Shows the examples in XML."),
                ("kscript docs --project", "Writes .kscript/docs/project.md about this project's own code, and keeps it up to date."),
                ("kscript docs --export-to kscript-docs", "Writes the docs into the kscript-docs folder, to read offline or put on any web server."),
                ("kscript docs --export-to public/docs --config docs.json", "Writes a copy shaped by docs.json: pages hidden, added to or replaced, for your website."))) {
            // This record passes no Guide, so PrintCommand ends the docs help after its examples,
            // with no guide pointer.
            Group = "docs",
            Details = "Examples show in the project's make.syntax (kscript.json), or .kscript outside a project; --syntax picks one."
        },
        new("mcp", "kscript mcp [--syntax kscript|xml] [--dir folder] [--http [--port 4181]]",
            "Serve these docs to AI coding assistants (Claude Code, Cursor, VS Code...) over MCP, offline.",
            [O("--syntax kscript|xml", "Show examples as .kscript or XML (default: the project's make.syntax, else .kscript)."),
                O("--dir folder", "The project whose kscript.json sets the syntax and the check and fmt rules (default: the current folder)."),
                O("--http", "Serve on http://localhost:4181/mcp instead of stdin and stdout."),
                O("--port, -p N", "The port for --http (default 4181).")],
            Ex(("claude mcp add kscript -- kscript mcp", "Adds the KScript docs to Claude Code."),
                ("kscript mcp --http", "Serves them on http://localhost:4181/mcp for clients that connect over HTTP.")),
            Guide: "mcp")
        {
            // Parse builds its alias map afresh for each command name. A letter used by several
            // commands' options is therefore resolved against this command's list only.
            Group = "docs",
            Details = "Setup for Claude Code, Cursor, VS Code and other clients: the \"AI assistants (MCP)\" page of kscript docs."
        },
        new("css", "kscript css [file-or-folder]... [--out folder] [--var name=value]",
            "Compile .ks.css, .ks.scss and .ks.sass stylesheets.",
            [O("--out folder", "Where to write the .css files (default: next to each stylesheet)."),
                O("--var name=value", "Set a stylesheet variable; repeat for more.")],
            Ex(("kscript css styles/ --out public", "Compiles every stylesheet in styles/ into public/."),
                ("kscript css styles/ --var brand=#3355ff", "Compiles them with $vars.brand set to #3355ff.")),
            Guide: "stylesheets")
        {
            // --var may be given more than once. Collecting the repeats is left to CliArgs; Parse
            // only tells it which long names take a value.
            Group = "web"
        },
        new("convert", "kscript convert <file-or-folder>... [--syntax kscript|xml] [--out file] [--stdout] [--force]",
            "Write the .kscript version of an XML script, or the reverse.",
            [O("--syntax kscript|xml", "The syntax to write (default: the other one)."),
                O("--out, -o file", "Where to write the result, for one file (default: next to it, with the new extension)."),
                O("--stdout", "Print the result instead of writing a file."),
                O("--force, -f", "Replace a file that is already there.")],
            Ex(("kscript convert hello.ks.xml", "Writes hello.kscript beside the XML script."),
                ("kscript convert hello.kscript --syntax xml --stdout", "Prints the XML version instead of writing a file.")),
            Guide: "code-format")
        {
            // The '\n' in Details splits it into two paragraphs in PrintCommand. Each is wrapped
            // on its own, so the second starts on a fresh line.
            Group = "code",
            Details = "The original is left as it is. A folder converts every script in it (*.kscript and *.ks.xml, tests too).\nImports, and file names in comments and strings, that point at a converted script are changed to its new name."
        },
        new("repo", "kscript repo add <owner/repo|github-url>",
            "Register a GitHub repository that provides named libraries.",
            [],
            Ex(("kscript repo add acme/kscript-libraries", "Adds a GitHub repository that publishes libraries to this project."),
                ("kscript lib add acme/kscript-libraries@slugs", "Installs the slugs library from it.")),
            Guide: "projects")
        {
            // repo has an empty options list. Its help's Options block therefore holds only the
            // global options other than --version, and Parse sees only global flags.
            Group = "build",
            Details = "Give a custom publisher as owner/repo or its HTTPS GitHub URL. The command records the repository in .kscript/repos/ beside the nearest kscript.json, or in the current folder outside a project. The built-in catalog jallenix/kscript and public repositories under the trusted GitHub owners lorledex-gb and sydarel are available in every project."
        },
        new("lib",
            "kscript lib add <library|owner/repo@library|owner/repo|github-url>\nkscript lib restore",
            "Install a KScript source library or restore the project's pinned libraries.",
            [],
            Ex(("kscript lib add galsarel-connect", "Finds a library by name and installs it."),
                ("kscript lib add lorledex-gb/galsarel-connect@galsarel-connect", "Installs a library from one repository, without searching."),
                ("kscript lib restore", "Installs the libraries kscript.json lists, at their recorded commits.")),
            Guide: "projects")
        {
            // lib's usage holds two lines. Usage("lib") prefixes the first with "Usage: " and
            // indents the second, kscript lib restore, by seven spaces so it sits under the first.
            Group = "build",
            Details = "A bare name searches jallenix/kscript, all public repositories under sydarel and lorledex-gb, and repositories registered in this project. Each repository can publish libraries/<name>/ or a matching library manifest at its root. One match installs immediately. For multiple matches, the CLI prints the count and each distinct owner/repo@library name. Rerun lib add with owner/repo@library to install your choice. A qualified name avoids the catalog search and uses GitHub API quota only for the selected publisher. Register another publisher with kscript repo add owner/repo. You can also install a GitHub repository or tree URL directly. The installer prints the import path and records the source and commit in the project's kscript.json. Commit that file so kscript lib restore fetches directly from the recorded repository at that commit."
        },
        new("compile",
            "kscript compile [script or folder] [--target mac-arm64,win-x64,linux-x64|all] [--out dist] [--to exe]",
            "Build programs that run without kscript.",
            [O("--target name[,name]", "mac-arm64, mac-x64, linux-x64, linux-arm64, win-x64, or all (default: this computer)."),
                O("--out folder", "Where programs go (default: dist/ next to the script or kscript.json), one folder per target."),
                O("--name \"My App\"", "The program's name (default: the app section of kscript.json, or the script's name)."),
                O("--runtime file", "A kscript release binary or archive for the target, instead of downloading one."),
                O("--to exe", "What to make: exe, a program, is the default and the only choice so far.")],
            Ex(("kscript compile hello.kscript", "Builds hello.kscript into a program for this computer."),
                ("kscript compile --target all", "Builds the project for macOS, Windows and Linux.")),
            Guide: "compile")
        {
            // compile's summary is one sentence ending in a period with nothing after it, so
            // kscript --help lists it whole.
            Group = "build",
            Details = "It holds the script, its imports and files, and only the packages it uses: a terminal script, a KScript.Window desktop app, or a kscript serve site.\nWith no script, kscript.json names it: { \"app\": { \"main\": \"app.kscript\", \"name\": \"My App\", \"icon\": \"icon.png\" } }. Without app.main, a project with pages compiles to a program that serves the site, and any other compiles its main.kscript (or index.kscript)."
        },
        new("make",
            "kscript make project [folder] [--template web|api|fullstack|bare] [--db sqlite] [--auth] [--docker] [--examples]\nkscript make <type> <name> [--key value]\nkscript make auth [--passkeys] [--origin URL] [--rp-id DOMAIN] [--api]\nkscript make --list",
            "Start a new project, or generate a file: a route (added to the routes file), controller, request, middleware, view, mail, page, component, stylesheet, model, type, enum, window, config, test and more. kscript make --list shows them all, with their options.",
            [O("--list", "Every type of file kscript make can make, with its options and examples. kscript make <type> --help shows one."),
                O("--template name", "kscript make project: web (the default), api (a JSON API), fullstack (pages and their API) or bare. With no options at a terminal, a setup wizard asks."),
                O("--examples", "Add the optional Notes example to a fullstack project."),
                O("-n, --no-interaction", "kscript make project: ask nothing, and take the defaults."),
                O("--syntax kscript|xml", "Write .kscript (the default) or .ks.xml files."),
                O("--dry-run", "Show what would be made, and make nothing."),
                O("--force", "Replace a file that is already there."),
                O("--key value", "Values for the template, such as --resource or --fields \"name: string\"."),
                O("--model Name", "kscript make controller: fill the resource actions in with the model's records (Post->paginate, ->find_or_fail, ->create, ->update, ->delete)."),
                O("--policy, --migration, --controller, --seeder, --all", "kscript make model: also make its policy, the migration for its table (with kscript db diff), a resource controller for it, a seeder, or all of them with --component.")],
            Ex(("kscript make project my-site", "Makes a new project in my-site, asking what it needs."),
                ("kscript make project shop --template api --db postgres --docker", "Makes an API project on Postgres, with Docker files."),
                ("kscript make route users --api", "Adds an API route for users and its controller."),
                ("kscript make controller people --resource", "Makes a controller with the index, show, store, update and destroy actions."),
                ("kscript make model Post --fields \"title: string\" --all", "Makes the Post model with its policy, migration, controller, seeder and component."),
                ("kscript make mail welcome --vars name", "Makes views/mail/welcome.html, an email's view for @send_mail.")),
            Guide: "projects")
        {
            // make's usage has four '\n'-separated lines. Usage("make") gives one line starting
            // with "Usage: ", followed by three lines indented seven spaces to match.
            Group = "build"
        },
        new("publish", "kscript publish [model...|queue|sessions] [--syntax kscript|xml] [--force] [--dry-run] [--dir <folder>] [--connection <name>]",
            "Copy a model a package ships, such as User, Guest or Ownable, into your models folder to change it, or write the migration for the database queue's tables or the database sessions table.",
            [O("--syntax kscript|xml", "Write a .kscript (the default) or .ks.xml file."),
                O("--force", "Replace the project's copy with the package's again."),
                O("--dry-run", "Show where the copy would go, and write nothing."),
                O("--dir <folder>", "Use the project in this folder instead of the current one."),
                O("--connection <name>", "With queue: the database queue connection whose tables to write (default: database).")],
            Ex(("kscript publish", "Lists the models and mixins the packages ship, and which ones the project has its own copy of."),
                ("kscript publish User", "Copies KScript.Auth's User model to models/user.kscript."),
                ("kscript publish queue", "Writes the migration that makes the database queue's tables, so kscript db migrate makes them."),
                ("kscript publish sessions", "Writes the migration for the table database sessions are kept in, and sets http.auth.sessions to database.")),
            Guide: "projects")
        {
            // publish's usage contains angle-bracket placeholders such as <folder>. Usage and
            // PrintCommand print usage text as written, so they appear literally.
            Group = "build",
            Details = "The copy replaces the package's model everywhere the package is imported: in scripts, routes, tests, migrations and the editor. Change its fields, its key or its options there. Ownable's user and guest follow the User and Guest models, so a uuid key on User makes Ownable's user_id a uuid too."
        },
        new("ide", "kscript ide [install|uninstall|config] [editor] [--version <tag>] [--vsix file]",
            "Set up VS Code, Cursor, VSCodium or another editor.",
            [O("--version tag", "With install: the extension of a specific release, such as v0.3.0 (default: the one for this kscript)."),
                O("--vsix file", "With install: an extension file you already have, instead of downloading one.")],
            Ex(("kscript ide install", "Installs the KScript extension in every editor it finds."),
                ("kscript ide config neovim", "Prints the settings to use the language server in Neovim.")),
            Guide: "install")
        {
            // ide's option is named "--version tag", which differs from the global "--version" by
            // Name. PrintCommand keeps it, while still leaving the global --version out of every
            // command's list.
            Group = "tools"
        },
        new("debug", "kscript debug",
            "Start the step debugger (Debug Adapter Protocol over stdio).",
            [],
            Ex(("kscript debug", "Starts the debugger. VS Code runs it for you when you press F5 in a script.")),
            Guide: "debugging")
        {
            // debug's only example is the bare command. Highlight colours word zero green and has
            // nothing else to mark.
            Group = "tools",
            Details = "Editors start it and talk to it on stdin and stdout: it runs the script, stops at breakpoints, steps in, over and out, and shows the variables of every call on the stack."
        },
        new("lsp", "kscript lsp", "Start the language server (LSP over stdio).", [],
            Ex(("kscript lsp", "Starts the language server. Editors run it for you; kscript ide config shows how.")), Guide: "install")
        {
            // lsp is built in a single expression with no options and one example. Its guide,
            // install, is shared with ide, update and version.
            Group = "tools"
        },
        new("update", "kscript update [--check] [--force] [--no-ide]",
            "Update to the latest release.",
            [O("--check", "Only report whether there is a newer release."),
                O("--force", "Install even if this version is already the latest."),
                O("--no-ide", "Leave the KScript extension in your editors as it is.")],
            Ex(("kscript update", "Updates kscript and its editor extension to the latest release."),
                ("kscript update --check", "Says whether there is a newer release, without installing it.")),
            Guide: "install")
        {
            // update's --check and --force reuse names that other commands also use. Each Parse
            // call reads one command's list, so the same flag is resolved per command.
            Group = "tools",
            Details = "The KScript extension is updated to the same release in every editor that has it (VS Code, Cursor, VSCodium, Windsurf). A default chosen with kscript version use is cleared, so the computer runs the new release; a project's own version in its kscript.json stays. To run an older release, use kscript version."
        },
        new("version",
            "kscript version [list [--available]]\nkscript version install|use|pin|remove <version>\nkscript version unpin\nkscript version jit",
            "Show the version of KScript that runs here, and switch between versions.",
            [O("--available", "With list: every release on GitHub, newest first, not only the ones on this computer."),
                O("jit", "Download this version's JIT runtime now, the one kscript serve and --jit run on, so they don't download it the first time they run (for Docker images and CI).")],
            Ex(("kscript version", "Shows the version that runs here, and what chose it: the project's kscript.json, KSCRIPT_USE or this computer's default."),
                ("kscript version use 0.50.0", "Runs KScript 0.50.0 everywhere on this computer, downloading it if it isn't here yet."),
                ("kscript version pin 0.50", "Writes \"kscript\": \"0.50\" into the project's kscript.json, so the project runs the newest 0.50.x for everyone."),
                ("kscript version list --available", "Lists every release, marking the ones on this computer."),
                ("kscript version jit", "Downloads the JIT runtime that kscript serve runs on, ahead of time."),
                ("kscript --version", "Prints just the version number that runs here.")),
            Guide: "install")
        {
            // version's examples include kscript --version. There word one starts with '-', so
            // Highlight colours it yellow as a flag, not green as a command.
            Group = "tools",
            Details = "Versions are kept side by side in a versions folder beside the installed kscript (~/.kscript/versions), each checked against its release's SHA256SUMS. The kscript on your PATH picks the version for each command: KSCRIPT_USE first, then the nearest kscript.json's \"kscript\" setting, then the default from kscript version use, and otherwise itself. KSCRIPT_USE=0.49.0 kscript test runs one command with another version. A version can be exact (0.50.0), a series (0.50, its newest release) or latest."
        },
    ];

    /// <summary>The commands grouped as 'kscript --help' prints them.</summary>
    public static readonly IReadOnlyList<(string Heading, string[] Commands)> Groups =
    [
        ("run", ["run", "test", "watch"]),
        ("code", ["check", "fmt", "convert", "agents"]),
        ("web", ["serve", "routes", "openapi", "css"]),
        ("data", ["db"]),
        ("queue", ["worker", "queue", "schedule"]),
        ("build", ["make", "publish", "repo", "lib", "compile"]),
        ("docs", ["docs", "mcp"]),
        ("tools", ["ide", "lsp", "debug", "update", "version"]),
    ];

    /// <summary>
    /// Accepted by every command. Parse and Unknown append these after the command's own options,
    /// and PrintUsage lists them under Options. PrintCommand adds them to each command's list,
    /// except --version and any whose Name the command already lists. Whether --env and --timings
    /// take a value is read from each record's TakesValue, not from the text in the name.
    /// </summary>
    public static readonly IReadOnlyList<CliOption> GlobalOptions =
    [
        O("-h, --help", "Show help: kscript help <command> (or kscript <command> --help) shows one command."),
        O("--version", "Show the version of kscript."),
        O("--env name", "The environment for $config: lays kscript.<name>.json over kscript.json, reads .env.<name> and sets KSCRIPT_ENV."),
        O("--ansi | --no-ansi", "Force colours on, or turn them off. NO_COLOR and FORCE_COLOR do the same."),
        O("--stack-trace", "Show the .NET exception and stack trace behind an error (also KSCRIPT_STACK_TRACE=1)."),
        O("--timings [file.json]", "Time the command and show where the time went: each phase, the calls that took longest and how often each ran. A file also saves them: timings.json for the numbers, timings.trace.json for Perfetto or chrome://tracing, timings.speedscope.json for speedscope.")];

    /// <summary>What each exit code means.</summary>
    public static IReadOnlyList<(int Code, string Description)> ExitCodeMeanings => ExitCodes.All;

    /// <summary>
    /// Uses an exact, case-sensitive match (string ==) and returns null when no command has the
    /// name. With duplicate names, the first record in Commands wins.
    /// </summary>
    public static CliCommand? Find(string name) => Commands.FirstOrDefault(c => c.Name == name);

    /// <summary>
    /// A name not in Commands throws InvalidOperationException instead of returning null. Usage,
    /// Parse and Unknown all go through Get, so each of them throws for an unlisted command.
    /// </summary>
    public static CliCommand Get(string name) => Find(name)
        ?? throw new InvalidOperationException($"kscript has no command '{name}' in its reference.");

    /// <summary>A command's usage lines, 'Usage: ' prefixed, for errors and --help.</summary>
    public static string Usage(string name) =>
        string.Join("\n", Get(name).Usage.Split('\n').Select((u, i) => (i == 0 ? "Usage: " : "       ") + u));

    /// <summary>For a flag a command doesn't understand, and the command itself is known.</summary>
    public static string UnknownOption(string command, string option) =>
        $"Unknown option '{option}' for kscript {command}. Run kscript {command} --help for the options.";

    /// <summary>A command's own and global options: the value-taking flags and their letter aliases.</summary>
    public static CliArgs Parse(string name, IEnumerable<string> args)
    {
        // Joins the command's options with the global ones, command options first. It drops
        // records with no flags, since they contribute neither aliases nor value-taking names.
        var options = Get(name).Options.Concat(GlobalOptions).Where(o => o.Flags.Count > 0).ToList();
        // The ordinal comparer keeps letters that differ only by case distinct, so letter aliases
        // are case-sensitive.
        var aliases = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var option in options)
        {
            // Single-character flags are the letter aliases. CliArgs receives a map from each such
            // letter to its option's long name.
            foreach (var flag in option.Flags.Where(f => f.Length == 1))
            {
                // TryAdd keeps the first mapping for a letter and ignores later duplicates, where
                // Add would throw. The command's own options come before GlobalOptions in the
                // list, so a command's letter wins over a global one.
                aliases.TryAdd(flag, option.Long);
            }
        }
        // Passes only the long names of options marked TakesValue, so CliArgs knows which flags
        // take the following word. This stays a lazy query and is enumerated inside CliArgs.Parse.
        var valueLongs = options.Where(o => o.TakesValue).Select(o => o.Long);
        return CliArgs.Parse(args, valueLongs, aliases);
    }

    /// <summary>The problem with a command's unrecognised words, for an error message, or null when there are none.</summary>
    public static string? OptionProblem(string name, CliArgs args) =>
        Unknown(name, args).Select(flag => CliFlags.Retired(name, flag) ?? UnknownOption(name, flag)).FirstOrDefault();

    /// <summary>The command's unrecognised flags and words, as they would be typed: '-x', '--wrong'.</summary>
    public static IEnumerable<string> Unknown(string name, CliArgs args)
    {
        // Known names are all flags of the command and of GlobalOptions. A flag starting with no-
        // also admits its bare form, so a no-jit entry makes both --no-jit and --jit known. help
        // and h are appended so --help and -h pass for every command.
        var known = Get(name).Options.Concat(GlobalOptions).SelectMany(o => o.Flags)
            .SelectMany(f => f.StartsWith("no-", StringComparison.Ordinal) ? new[] { f, f[3..] } : new[] { f })
            .Append("help").Append("h");
        // CliArgs returns names without dashes. One-letter names get a single dash back and longer
        // names two: x becomes -x and wrong becomes --wrong, as typed.
        return args.Unknown(known).Select(n => (n.Length == 1 ? "-" : "--") + n);
    }

    /// <summary>kscript --help.</summary>
    public static void PrintUsage(TextWriter output, string version)
    {
        // CliOutput wraps the given writer and supplies the styling, headings and wrapping. Every
        // line below goes to that writer, not straight to the console.
        var cli = new CliOutput(output);
        cli.Line($"{cli.Style.Bold("KScript")} {cli.Style.Green(version)}");
        cli.NewLine();
        cli.Heading("Usage:");
        cli.Line("  kscript <command> [options] [arguments]");
        cli.Line("  kscript [run] <script> [script arguments]");
        cli.NewLine();
        cli.Heading("Options:");
        // One column width is shared by the option, command and exit-code lists so their
        // descriptions line up. It is the longest global option or command name. With the names as
        // written in the table, "--timings [file.json]" is 21 characters against 8 for the longest
        // command names, so the width is 21.
        var width = Math.Max(GlobalOptions.Max(g => g.Name.Length), Commands.Max(c => c.Name.Length));
        cli.Definitions(GlobalOptions.Select(g => (g.Name, g.Description)), 2, width);
        cli.NewLine();
        cli.Heading("Available commands:");
        // first suppresses the heading of the opening group, so the run commands sit directly
        // under "Available commands:". Every later group gets a one-space-indented yellow heading.
        var first = true;
        foreach (var (heading, names) in Groups)
        {
            if (!first)
            {
                cli.Line(" " + cli.Style.Yellow(heading));
            }
            // Each name in the group is looked up with Find, and OfType drops any that Commands
            // lacks, so a stale name in Groups is skipped rather than failing. Each command shows
            // only FirstSentence of its summary.
            cli.Definitions(names.Select(Find).OfType<CliCommand>().Select(c => (c.Name, FirstSentence(c.Summary))), 2, width);
            first = false;
        }
        cli.NewLine();
        cli.Heading("Exit codes:");
        // Exit codes reuse the same column width, with each number turned into text for the left
        // column.
        cli.Definitions(ExitCodes.All.Select(c => (c.Code.ToString(), c.Meaning)), 2, width);
        cli.NewLine();
        cli.Comment("  kscript help <command> shows a command's options and examples.");
    }

    /// <summary>kscript help run.</summary>
    public static void PrintCommand(TextWriter output, CliCommand command)
    {
        var cli = new CliOutput(output);
        cli.Heading("Description:");
        // Wraps to two columns less than the output width because each line gets a two-space
        // indent, which keeps the indented line within Width.
        foreach (var text in cli.Wrap(command.Summary, cli.Width - 2))
        {
            cli.Line("  " + text);
        }
        if (command.Details is not null)
        {
            // Splits Details on '\n' first so each paragraph wraps separately and starts on its
            // own line. TrimEnd removes the indent an empty wrapped line would otherwise leave as
            // trailing spaces.
            foreach (var paragraph in command.Details.Split('\n'))
            {
                foreach (var text in cli.Wrap(paragraph, cli.Width - 2))
                {
                    cli.Line(("  " + text).TrimEnd());
                }
            }
        }
        cli.NewLine();
        cli.Heading("Usage:");
        // Usage lines are indented but not wrapped, so a long usage line overflows the width
        // rather than breaking in the middle of its syntax.
        foreach (var usage in command.Usage.Split('\n'))
        {
            cli.Line("  " + usage);
        }
        // run and serve both list --env name, so for them the global copy is filtered out and the
        // option appears once. --version is left out of every command's list.
        var options = command.Options
            .Concat(GlobalOptions.Where(g => g.Name != "--version" && !command.Options.Any(c => c.Name == g.Name)))
            .ToList();
        cli.NewLine();
        cli.Heading("Options:");
        // No width is passed here, unlike in PrintUsage, so the column width is left to
        // CliOutput.Definitions.
        cli.Definitions(options.Select(c => (c.Name, c.Description)), 2);
        if (command.Examples is not null)
        {
            cli.NewLine();
            cli.Heading("Examples:");
            // Each example prints as a gray $ prompt followed by the highlighted command line. Its
            // explanation is wrapped to four columns less than the width and indented four spaces,
            // so the result stays within Width.
            foreach (var example in command.Examples)
            {
                cli.Line("  " + cli.Style.Gray("$") + " " + Highlight(cli.Style, example.Command));
                foreach (var line in cli.Wrap(example.Does, cli.Width - 4))
                {
                    cli.Line("    " + cli.Style.Gray(line));
                }
            }
        }
        // Commands built without a Guide, such as docs, end after their examples. The rest point
        // at kscript docs with the guide name, for example kscript docs testing for test.
        if (command.Guide is not null)
        {
            cli.NewLine();
            cli.Comment($"  More in the {command.Guide} guide: kscript docs {command.Guide}");
        }
    }

    /// <summary>The text up to the end of its first sentence.</summary>
    static string FirstSentence(string text)
    {
        // Searches for a period followed by a space, so dots inside names such as kscript.json or
        // .env.staging don't end the sentence. For run, the first match is the period after the
        // closing parenthesis, so the whole parenthesis stays in.
        var end = text.IndexOf(". ", StringComparison.Ordinal);
        // end + 1 keeps the period. In "Run queued jobs until stopped. Ctrl+C ..." end is 29 and
        // the result is "Run queued jobs until stopped." With no match (-1), or a match at index
        // 0, the text comes back whole.
        return end > 0 ? text[..(end + 1)] : text;
    }

    /// <summary>A command line with its words coloured: the command and script go green, flags yellow.</summary>
    internal static string Highlight(CliStyle style, string command)
    {
        // Splits on single spaces only, so a quoted argument such as "title: string" is coloured
        // word by word.
        var words = command.Split(' ');
        // Word 0 is always green. Word 1 is green only when it doesn't start with '-', word 0 is
        // kscript and it names a command in Commands: in kscript run hello.kscript, run is green
        // and hello.kscript is not. Any other word is yellow when it starts with '-' and plain
        // otherwise, such as the 12 after --break.
        return string.Join(" ", words.Select((w, i) => i switch
        {
            0 => style.Green(w),
            1 when !w.StartsWith('-') && words[0] == "kscript" && Commands.Any(c => c.Name == w) => style.Green(w),
            _ => w.StartsWith('-') ? style.Yellow(w) : w,
        }));
    }
}
