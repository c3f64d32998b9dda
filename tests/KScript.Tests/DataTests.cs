using KScript.Data.Migrations;
using KScript.Runtime;
using Xunit;

namespace KScript.Tests;

/// <summary>
/// KScript.Data through scripts run by the Interpreter. SQLite needs nothing; the PostgreSQL and MariaDB tests use
/// KSCRIPT_TEST_POSTGRES and KSCRIPT_TEST_MARIADB (urls), by default the servers .ci/run starts on 127.0.0.1.
/// </summary>
public class DataTests
{
    internal static string Folder(string? config = null)
    {
        string folder = Directory.CreateTempSubdirectory("kscript-data-").FullName;
        File.WriteAllText(Path.Combine(folder, "kscript.json"), config ?? "{ \"name\": \"shop\" }");
        return folder;
    }

    /// <summary>Runs the script in the folder and gives back what it printed, errors included.</summary>
    internal static string Run(string folder, string script, string file = "main.kscript")
    {
        string path = Path.Combine(folder, file);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, script);
        var output = new StringWriter();
        var host = new KScriptHost(output, output) { WorkingDirectory = folder };
        new Interpreter(host).RunFile(path);
        return output.ToString().Replace("\r\n", "\n").Trim();
    }

    /// <summary>The folder's migrator, with its project config.</summary>
    private static Migrator MigratorFor(string folder) =>
        new(folder, new KScriptHost(new StringWriter(), new StringWriter()) { WorkingDirectory = folder }, KScript.Projects.ProjectConfig.FindAndLoad(folder));

    private const string Tasks = """
        import KScript.Data
        model Task(unique: [title]) {
          title: string
          done: bool = false
          points: int = 1
        }
        $db->create_table(Task)
        Task->create(title: 'Write docs', points: 3)
        Task->create(title: 'Fix bug', done: true, points: 2)
        Task->create(title: 'Ship it', points: 5)

        """;

    [Fact]
    public void ModelsAndQueriesOnSqlite()
    {
        string folder = Folder();
        string output = Run(folder, Tasks + """
            echo Task->where(done: false)->order_by(points: desc)->pluck(title)
            echo Task->where(fn(t) => $t.points >= 3)->count()
            echo $db.driver
            """);
        Assert.Equal("Ship it, Write docs\n2\nsqlite", output);
        Assert.True(File.Exists(Path.Combine(folder, "data", "app.sqlite")));
    }

    [Fact]
    public void ShippedMixinsAddTimestampsAndSoftDeletes()
    {
        string output = Run(Folder(), """
            import KScript.Data
            model Note extends Timestamps, SoftDeletes {
              text: string
            }
            $db->create_table(Note)
            $note = Note->create(text: 'hi')
            echo $note.created_at->format('yyyy') == @now()->format('yyyy')
            $note->delete()
            echo Note->count()
            $note->restore()
            echo Note->count()
            """);
        Assert.Equal("true\n0\n1", output);
    }

    [Fact]
    public void RelationsLinkRecords()
    {
        string output = Run(Folder(), """
            import KScript.Data
            model Author {
              name: string
              posts: Post[]
            }
            model Post {
              title: string
              author: Author
            }
            $db->create_table(Author)
            $db->create_table(Post)
            $ada = Author->create(name: 'Ada')
            Post->create(title: 'Notes', author: $ada)
            Post->create(title: 'Draft', author: $ada)
            echo $ada->posts()->count()
            echo Post->where(title: 'Notes')->first().author.name
            $ada->posts()->create(title: 'Hello')
            echo Post->where(title: 'Hello')->first().author.name
            $counted = Author->with_count(posts: fn(q) => $q->where(title: 'Notes'))
            echo $counted->sql().params
            echo $counted
            """);
        Assert.Equal("2\nAda\nAda\nNotes\nquery on authors: SELECT * FROM \"authors\"", output);
    }

    [Fact]
    public void FailedTransactionKeepsNothing()
    {
        string output = Run(Folder(), Tasks + """
            try {
              $db->transaction(fn() {
                Task->create(title: 'Half done')
                throw Validation "stop"
              })
            } catch err {
              echo $err.message
            }
            echo Task->count()
            """);
        Assert.Equal("stop\n3", output);
    }

    [Fact]
    public void RawSqlTakesValuesAsParameters()
    {
        string output = Run(Folder(), Tasks + """
            $title = "Fix bug' OR '1' = '1"
            echo @sql("SELECT title FROM tasks WHERE title = {$title}")->count()
            echo @sql("SELECT title FROM tasks WHERE points > {2} ORDER BY points")[0].title
            """);
        Assert.Equal("0\nWrite docs", output);
    }

    [Fact]
    public void PasswordsAreStoredHashed()
    {
        string output = Run(Folder(), """
            import KScript.Data
            model Account {
              email: email
              password: password
            }
            $db->create_table(Account)
            Account->create(email: 'joan@example.com', password: 'correct horse')
            $account = Account->first()
            echo $account.password->verify('correct horse')
            echo $account.password->verify('wrong')
            echo @sql("SELECT password FROM accounts")[0].password == 'correct horse'
            """);
        Assert.Equal("true\nfalse\nfalse", output);
    }

    [Fact]
    public void FakesFillRequiredFields()
    {
        string output = Run(Folder(), Tasks + """
            echo Task->fake_many(2, done: true)->count()
            echo Task->where(done: true)->count()
            $page = Task->order_by(id)->cursor_paginate(3)
            echo "{ $page.items->count() } { $page.has_more } { Task->cursor_paginate(3, after: $page.next).items->count() }"
            """);
        Assert.Equal("2\n3\n3 true 2", output);
    }

    [Fact]
    public void MigrateRollbackAndStatus()
    {
        string folder = Folder();
        Directory.CreateDirectory(Path.Combine(folder, "database", "migrations"));
        File.WriteAllText(Path.Combine(folder, "database", "migrations", "001_create_notes.kscript"), """
            import KScript.Data

            Migration {
              CreateTable(name: 'notes') {
                Field(name: 'id', type: int, key, auto)
                Field(name: 'text', type: string)
              }
            }
            """);
        var migrator = MigratorFor(folder);
        Assert.Single(migrator.Migrate());
        Assert.Single(migrator.Applied());
        Assert.Contains("notes", Run(folder, "import KScript.Data\necho $db->tables()"));
        Assert.Single(migrator.Rollback());
        Assert.Empty(migrator.Applied());
        Assert.DoesNotContain("notes", Run(folder, "import KScript.Data\necho $db->tables()"));
    }

    [Fact]
    public void DiffDropsAndRenamesTheModelsTablesAndLeavesThePublishedOnes()
    {
        string folder = Folder();
        Directory.CreateDirectory(Path.Combine(folder, "models"));
        File.WriteAllText(Path.Combine(folder, "models", "memo.kscript"), "import KScript.Data\nmodel Memo {\n  text: string\n}\n");
        Directory.CreateDirectory(Path.Combine(folder, "database", "migrations"));
        File.WriteAllText(Path.Combine(folder, "database", "migrations", "001_create_notes_tasks.kscript"),
            "import KScript.Data\n\nMigration {\n  CreateTable(name: 'notes') {\n    Field(name: 'id', type: int, key, auto)\n    Field(name: 'text', type: string)\n  }\n  CreateTable(name: 'tasks') {\n    Field(name: 'id', type: int, key, auto)\n  }\n}\n");
        File.WriteAllText(Path.Combine(folder, "database", "migrations", "002_create_queue_tables.kscript"),
            KScript.Scaffolding.QueueTables.Migration("database", "kscript_jobs", "kscript_failed_jobs", "kscript_job_locks"));
        File.WriteAllText(Path.Combine(folder, "database", "migrations", "003_create_sessions_table.kscript"), KScript.Scaffolding.SessionTables.Migration());
        var migrator = MigratorFor(folder);
        var from = migrator.Replay(migrator.Files());
        var steps = Differ.Diff(from, migrator.Wanted(from, migrator.Models()), (kind, table, name, to) => name == "notes");
        Assert.Equal(["rename table notes to memos", "drop table tasks"], steps.Select(s => s.Describe()));
    }

    [Fact]
    public void RollbackOfADroppedRequiredFieldKeepsTheRows()
    {
        string folder = Folder();
        Directory.CreateDirectory(Path.Combine(folder, "database", "migrations"));
        File.WriteAllText(Path.Combine(folder, "database", "migrations", "001_create_notes.kscript"), """
            import KScript.Data

            Migration {
              CreateTable(name: 'notes') {
                Field(name: 'id', type: int, key, auto)
                Field(name: 'text', type: string)
                Field(name: 'title', type: string)
              }
              Sql(up: "INSERT INTO notes (text, title) VALUES ('a', 'b')", down: "DELETE FROM notes")
            }
            """);
        File.WriteAllText(Path.Combine(folder, "database", "migrations", "002_drop_title.kscript"),
            "import KScript.Data\n\nMigration {\n  DropField(table: 'notes', name: 'title')\n}\n");
        var migrator = MigratorFor(folder);
        Assert.Equal(2, migrator.Migrate().Count);
        Assert.Equal("002_drop_title", Assert.Single(migrator.Rollback(1)).Name);
        Assert.Equal("1", Run(folder, "import KScript.Data\necho @db('notes')->where(title: null)->count()"));
    }

    [Fact]
    public void HooksRunAroundASave()
    {
        string output = Run(Folder(), """
            import KScript.Data
            model Post {
              title: string
              fn creating() {
                echo "creating { $this.title }"
              }
              fn saved() {
                echo "saved { $this.title }"
              }
            }
            $db->create_table(Post)
            Post->create(title: 'Hello')
            """);
        Assert.Equal("creating Hello\nsaved Hello", output);
    }

    [Fact]
    public void DiffWritesTheMigrationTheModelsWant()
    {
        string folder = Folder();
        Directory.CreateDirectory(Path.Combine(folder, "models"));
        File.WriteAllText(Path.Combine(folder, "models", "note.kscript"), """
            import KScript.Data
            model Note {
              text: string
              pinned: bool = false
            }
            """);
        var migrator = MigratorFor(folder);
        var steps = Differ.Diff(migrator.Replay(migrator.Files()), Schema.FromModels(migrator.Models()));
        Assert.Equal("create_notes", Differ.NameFor(steps));
        Directory.CreateDirectory(migrator.MigrationsFolder);
        File.WriteAllText(Path.Combine(migrator.MigrationsFolder, "001_create_notes.kscript"), MigrationWriter.File(steps, null));
        migrator = MigratorFor(folder);
        Assert.Single(migrator.Migrate());
        Assert.Empty(Differ.Diff(migrator.Replay(migrator.Files()), Schema.FromModels(migrator.Models())));
    }

    [Fact]
    public void UnknownConnectionIsAConfigError()
    {
        var error = Assert.Throws<KScriptException>(() => Run(Folder(), """
            import KScript.Data
            echo @db('tasks', connection: 'reports')
            """));
        Assert.Equal("Config", error.Type);
        Assert.Contains("There is no database connection 'reports'", error.Message);
    }

    [Fact]
    public void BadPortInUrlIsAConfigError()
    {
        var error = Assert.Throws<KScriptException>(() => Run(Folder("""{ "name": "shop", "config": { "database": { "connections": { "main": "postgres://u@localhost:port/db" } } } }"""),
            "import KScript.Data\necho $db->tables()"));
        Assert.Equal("Config", error.Type);
        Assert.Contains("'port' as its port", error.Message);
    }

    /// <summary>The same model, query and migration on a server database.</summary>
    private static void OnServer(string url)
    {
        string folder = Folder($$"""{ "name": "shop", "config": { "database": { "connections": { "main": "{{url}}" } } } }""");
        Directory.CreateDirectory(Path.Combine(folder, "database", "migrations"));
        File.WriteAllText(Path.Combine(folder, "database", "migrations", "001_create_tasks.kscript"), """
            import KScript.Data

            Migration {
              CreateTable(name: 'tasks') {
                Field(name: 'id', type: int, key, auto)
                Field(name: 'title', type: string, max: 100)
                Field(name: 'done', type: bool, default: false)
                Field(name: 'points', type: int, default: 1)
              }
            }
            """);
        var migrator = MigratorFor(folder);
        migrator.DropAll();
        Assert.Single(migrator.Migrate());
        string output = Run(folder, """
            import KScript.Data
            model Task {
              title: string
              done: bool = false
              points: int = 1
            }
            Task->create(title: 'Write docs', points: 3)
            Task->create(title: 'Fix bug', done: true, points: 2)
            Task->create(title: 'Ship it', points: 5)
            echo Task->where(done: false)->order_by(points: desc)->pluck(title)
            echo Task->where(fn(t) => $t.points >= 3)->count()
            """);
        Assert.Equal("Ship it, Write docs\n2", output);
        Assert.Single(migrator.Rollback());
    }

    [Fact]
    public void SameModelOnPostgres() =>
        OnServer(Environment.GetEnvironmentVariable("KSCRIPT_TEST_POSTGRES") ?? "postgres://kscript:kscript@127.0.0.1:5432/kscript_test");

    [Fact]
    public void SameModelOnMariaDb() =>
        OnServer(Environment.GetEnvironmentVariable("KSCRIPT_TEST_MARIADB") ?? "mariadb://kscript:kscript@127.0.0.1:3306/kscript_test");
}
