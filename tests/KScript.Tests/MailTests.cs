/*
 * Tests the mail package end to end through DataTests.Run. Each test builds a project folder whose
 * config.mail section picks a driver, with a file queue in a queue subfolder. For SMTP, SmtpServer
 * starts an external receiving process on a free loopback port and waits until it accepts
 * connections. It then collects the process's standard output, which Received polls for an
 * expected piece of text. In the queue test the script only queues the mail, and the worker run
 * afterwards is what delivers it to the server.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using KScript.Queueing;
using Xunit;

namespace KScript.Tests;

/// <summary>
/// KScript.Mail: @send_mail over SMTP to Debian's python3-aiosmtpd, which the test starts on a free port of
/// 127.0.0.1 and whose printout of each message it reads; to the log; to the fake mailer; and on a queue.
/// </summary>
public class MailTests
{
    /// <summary>
    /// In the double-dollar raw string, single braces are literal JSON and {{mail}} inserts the
    /// given mail config. The queue section makes a file-driver connection named main the default.
    /// </summary>
    private static string Project(string mail) =>
        DataTests.Folder($$"""{ "name": "shop", "config": { "mail": {{mail}} }, "queue": { "default": "main", "connections": { "main": { "driver": "file", "path": "queue" } } } }""");

    /// <summary>An SMTP server that prints what it receives; Dispose stops it and gives what it printed.</summary>
    internal sealed class SmtpServer : IDisposable
    {
        private readonly Process process;
        private readonly System.Text.StringBuilder printed = new();

        public SmtpServer()
        {
            // Binding to port 0 lets the OS pick a free port; the port is read and the listener is
            // stopped so the server can take it.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            // Debian's python3 is the one python3-aiosmtpd installs into.
            string python = File.Exists("/usr/bin/python3") ? "/usr/bin/python3" : "python3";
            // -u turns off Python's output buffering, so each message's printout reaches the test
            // as soon as it is written.
            process = Process.Start(new ProcessStartInfo(python, $"-u -m aiosmtpd -n -l 127.0.0.1:{Port}")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            })!;
            // Output lines arrive on another thread, so every append and read of the buffer takes
            // the lock.
            process.OutputDataReceived += (_, e) => { lock (printed) printed.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            // Standard error is read but not kept, so the process cannot stall on a full stderr
            // pipe.
            process.BeginErrorReadLine();
            // Up to 100 connection attempts 100 ms apart, about 10 seconds in all; the constructor
            // returns as soon as one connection succeeds.
            for (int i = 0; i < 100; i++)
            {
                try { using var client = new TcpClient("127.0.0.1", Port); return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new InvalidOperationException("aiosmtpd did not start; install python3-aiosmtpd.");
        }

        public int Port { get; }

        /// <summary>
        /// Waits up to about 5 seconds (50 polls of 100 ms) for the expected text, then returns
        /// everything printed so far, found or not, so the caller's asserts show what arrived.
        /// </summary>
        public string Received(string expected)
        {
            for (int i = 0; i < 50; i++)
            {
                lock (printed) if (printed.ToString().Contains(expected)) break;
                Thread.Sleep(100);
            }
            lock (printed) return printed.ToString();
        }

        public void Dispose()
        {
            // Killing the whole process tree also ends any children Python started, and
            // WaitForExit makes sure it has ended before it is disposed.
            process.Kill(entireProcessTree: true);
            process.WaitForExit();
            process.Dispose();
        }
    }

    internal static string Smtp(int port) =>
        $$"""{ "driver": "smtp", "host": "127.0.0.1", "port": {{port}}, "encryption": "none", "from": { "name": "Shop", "address": "shop@example.com" } }""";

    [Fact]
    public void SendsOverSmtp()
    {
        using var server = new SmtpServer();
        string output = DataTests.Run(Project(Smtp(server.Port)), """
            import KScript.Mail
            $sent = @send_mail(to: 'joan@example.com', subject: 'Welcome', html: '<p>Thanks for <b>signing up</b>.</p>')
            echo $sent.from
            """);
        Assert.Equal("Shop <shop@example.com>", output);
        string received = server.Received("END MESSAGE");
        Assert.Contains("Subject: Welcome", received);
        Assert.Contains("joan@example.com", received);
        Assert.Contains("Content-Type: text/html", received);
        // The parts go base64-encoded; the html and its plain copy both read back.
        var parts = System.Text.RegularExpressions.Regex.Matches(received, @"base64\r?\n\r?\n([A-Za-z0-9+/=\r\n]+)")
            .Select(m => System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(m.Groups[1].Value.Replace("\r", "").Replace("\n", "")))).ToList();
        Assert.Equal(["Thanks for signing up.", "<p>Thanks for <b>signing up</b>.</p>"], parts);
    }

    [Fact]
    public void QueuedMailIsSentByTheWorker()
    {
        using var server = new SmtpServer();
        string folder = Project(Smtp(server.Port));
        Assert.Equal("true", DataTests.Run(folder, """
            import KScript.Mail
            echo @send_mail(to: 'ada@example.com', subject: 'Later', text: 'From the queue', queue).is_queued
            """));
        var output = new StringWriter();
        // --stop-when-empty lets the worker return once the one queued mail is handled.
        // workingFolder points it at the project so it reads the same file queue.
        Assert.Equal(0, QueueCommand.RunWorker(["--stop-when-empty"], output, output, CancellationToken.None, workingFolder: folder));
        Assert.Contains("From the queue", server.Received("From the queue"));
    }

    [Fact]
    public void FakeMailerKeepsWhatWasSent()
    {
        // The SMTP settings point at port 1, where no test server runs. The output shows fake_mail
        // kept the mail, and a send to two recipients counts as one message listed under each.
        string output = DataTests.Run(Project("""{ "driver": "smtp", "host": "127.0.0.1", "port": 1 }"""), """
            import KScript.Mail
            $mail = @fake_mail()
            @send_mail(to: ['joan@example.com', 'ada@example.com'], subject: 'Hi', text: 'Hello', from: 'shop@example.com')
            echo "{ $mail->has_sent('ada@example.com') } { $mail->count() } { $mail->sent('joan@example.com')[0].subject }"
            """);
        Assert.Equal("true 1 Hi", output);
    }

    [Fact]
    public void LogDriverWritesTheMailToTheLog()
    {
        string output = DataTests.Run(Project("""{ "driver": "log", "from": "shop@example.com" }"""), """
            import KScript.Mail
            @send_mail(to: 'joan@example.com', subject: 'Logged', text: 'Only in the log')
            """);
        Assert.Contains("Mail to joan@example.com: Logged", output);
    }

    [Theory]
    [InlineData("''")]
    [InlineData("'not an address'")]
    public void BadAddressIsTheScriptsError(string to)
    {
        using var server = new SmtpServer();
        // Both an empty address and text that is not an address must be caught inside the script,
        // with type Argument or Validation.
        string output = DataTests.Run(Project(Smtp(server.Port)), $$"""
            import KScript.Mail
            try {
              @send_mail(to: {{to}}, subject: 'Hi', text: 'Hello')
            } catch err {
              echo "{ $err.type }: { $err.message }"
            }
            """);
        Assert.Matches("^(Argument|Validation): ", output);
    }

    [Fact]
    public void UnknownDriverIsAConfigError()
    {
        // An unknown driver is not handled inside the script. It comes out of Run as a
        // KScriptException of type Config, whose message names the config path and the bad value.
        var error = Assert.Throws<KScript.Runtime.KScriptException>(() => DataTests.Run(Project("""{ "driver": "pigeon" }"""), """
            import KScript.Mail
            @send_mail(to: 'joan@example.com', subject: 'Hi', text: 'Hello')
            """));
        Assert.Equal("Config", error.Type);
        Assert.Contains("config.mail.driver is 'pigeon'", error.Message);
    }
}
