/*
 * Runs KScript scripts that open real Avalonia windows and checks what those windows do. Each
 * window test first stores a callback in DesktopHost's private static Opened field by reflection.
 * That callback receives the opened window and starts a background thread that drives it, through
 * xdotool or by raising events directly, and then closes it. Interpreter.RunText returns only
 * after the window closes, so the assertions read what the thread captured. A failure on the
 * thread is stored in a local and asserted afterwards, and Opened is cleared in finally so later
 * tests run without the hook.
 */
using System.Diagnostics;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using KScript.Runtime;
using KScript.UI;
using Xunit;

namespace KScript.Tests;

/// <summary>
/// A real Avalonia window under Xvfb (.ci/run starts one and sets DISPLAY; without DISPLAY the test starts its own),
/// driven with xdotool: real X pointer and key events that Avalonia's own input reads.
/// </summary>
public class UITests
{
    /// <summary>
    /// Two clicks on "Add one" and typing "Ada" should make the Text read "Hello Ada: 2". The echo
    /// after the window only runs once the window has closed, and its output is asserted.
    /// </summary>
    const string Script = """
        <kscript>
          <import package="KScript.UI" />
          <KScript.Window title="KScript UI test" width="420" height="260">
            <let name="name" value="''" />
            <let name="count" value="0" />
            <TextBox bind="name" placeholder="Your name" />
            <Button on_click="$count += 1">Add one</Button>
            <Text>Hello {$name}: {$count}</Text>
            <Button on_click="@close_window()">Close</Button>
          </KScript.Window>
          <echo>window closed</echo>
        </kscript>
        """;

    static void EnsureDisplay()
    {
        // When DISPLAY is already set, for example by .ci/run or an earlier test in this process,
        // no new Xvfb is started.
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))) return;
        // -displayfd: Xvfb picks a free display and writes its number once it accepts clients.
        var xvfb = Process.Start(new ProcessStartInfo("Xvfb", ["-displayfd", "1", "-screen", "0", "1024x768x24", "-nolisten", "tcp"]) { RedirectStandardOutput = true })!;
        // Xvfb is killed when the test process exits, so it does not outlive the run.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => xvfb.Kill();
        // ReadLine blocks until Xvfb reports its display number, so an output of 99 gives ":99".
        string display = ":" + xvfb.StandardOutput.ReadLine();
        // X11 reads DISPLAY from the process's own environment, which Environment.SetEnvironmentVariable doesn't change on Linux.
        setenv("DISPLAY", display, 1);
        // The managed copy is updated too, so a later EnsureDisplay call sees DISPLAY set and does
        // not start a second server.
        Environment.SetEnvironmentVariable("DISPLAY", display);
    }

    [System.Runtime.InteropServices.DllImport("libc")]
    static extern int setenv(string name, string value, int overwrite);

    /// <summary>
    /// Runs xdotool with the given arguments, waits for it to exit and returns its trimmed standard
    /// output, which window search uses.
    /// </summary>
    static string Xdo(params string[] args)
    {
        using var p = Process.Start(new ProcessStartInfo("xdotool", args) { RedirectStandardOutput = true })!;
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output.Trim();
    }

    // The middle of a control, in the window's own coordinates.
    static (int X, int Y) Middle(Window window, Control control) => Dispatcher.UIThread.Invoke(() =>
    {
        var point = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        // Scaled from device-independent units to pixels for xdotool, so a point at (50, 20) with
        // RenderScaling 2 becomes (100, 40).
        return ((int)(point.X * window.RenderScaling), (int)(point.Y * window.RenderScaling));
    });

    [Fact]
    public void WindowTakesClicksAndTyping()
    {
        EnsureDisplay();
        string shot = Path.Combine(Path.GetTempPath(), "kscript-ui-test.png");
        string? seen = null;
        Exception? failure = null;
        var opened = typeof(DesktopHost).GetField("Opened", BindingFlags.NonPublic | BindingFlags.Static)!;
        opened.SetValue(null, (Action<Window>)(window => new Thread(() =>
        {
            try
            {
                string id = "";
                // Polls up to 50 times, 100 ms apart, until xdotool finds a window with this
                // title, and keeps the first id it lists.
                for (int i = 0; i < 50 && id.Length == 0; i++) { Thread.Sleep(100); id = Xdo("search", "--name", "KScript UI test").Split('\n')[0]; }
                Thread.Sleep(500);
                var (box, buttons) = Dispatcher.UIThread.Invoke(() => (window.GetVisualDescendants().OfType<TextBox>().Single(),
                    window.GetVisualDescendants().OfType<Button>().ToList()));
                // buttons[0] is "Add one", the first button in the script. The click at 84 and the
                // bare click at 86, made with the pointer not moved, bring count to 2.
                var add = Middle(window, buttons[0]);
                Xdo("mousemove", "--window", id, add.X.ToString(), add.Y.ToString(), "click", "1");
                Thread.Sleep(200);
                Xdo("click", "1");
                var input = Middle(window, box);
                // Clicking the TextBox focuses it, so the typed keys go into it.
                Xdo("mousemove", "--window", id, input.X.ToString(), input.Y.ToString(), "click", "1");
                Thread.Sleep(200);
                Xdo("type", "--delay", "50", "Ada");
                Thread.Sleep(800);
                seen = Dispatcher.UIThread.Invoke(() =>
                {
                    // The bitmap size is the window's Bounds truncated to whole numbers.
                    var size = new PixelSize((int)window.Bounds.Width, (int)window.Bounds.Height);
                    using var bitmap = new RenderTargetBitmap(size);
                    bitmap.Render(window);
                    bitmap.Save(shot);
                    // All TextBlocks starting with "Hello" are joined with "|", so a duplicated
                    // line shows up as a mismatch against "Hello Ada: 2".
                    return string.Join("|", window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).Where(t => t?.StartsWith("Hello") == true));
                });
                // Buttons are found again: the layout is drawn again after every handler.
                var close = Middle(window, Dispatcher.UIThread.Invoke(() => window.GetVisualDescendants().OfType<Button>().Last()));
                Xdo("mousemove", "--window", id, close.X.ToString(), close.Y.ToString(), "click", "1");
                Thread.Sleep(1000);
                // If the Close button did not close the window, it is closed here so that RunText
                // can return.
                Dispatcher.UIThread.Post(() => { if (window.IsVisible) window.Close(); });
            }
            catch (Exception e) { failure = e; Dispatcher.UIThread.Post(window.Close); }
        }) { IsBackground = true }.Start()));
        try
        {
            var output = new StringWriter();
            int code = new Interpreter(KScriptHost.ForText(output), PackageRegistry.Default).RunText(Script, Path.Combine(Path.GetTempPath(), "window.ks.xml"));
            Assert.Null(failure);
            Assert.Equal((0, "window closed"), (code, output.ToString().Trim()));
            Assert.Equal("Hello Ada: 2", seen);
            // A screenshot file over 1000 bytes shows that something was rendered and saved.
            Assert.True(new FileInfo(shot).Length > 1000);
        }
        finally { opened.SetValue(null, null); }
    }

    [Fact]
    public void ColumnTakesScrollAfterItWasShownWithout()
    {
        EnsureDisplay();
        int scrollers = 0;
        Exception? failure = null;
        var opened = typeof(DesktopHost).GetField("Opened", BindingFlags.NonPublic | BindingFlags.Static)!;
        opened.SetValue(null, (Action<Window>)(window => new Thread(() =>
        {
            try
            {
                Thread.Sleep(500);
                // The click is raised as a routed event, not through X input, and sets $long to
                // true.
                Dispatcher.UIThread.Invoke(() => window.GetVisualDescendants().OfType<Button>().Single().RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent)));
                Thread.Sleep(500);
                scrollers = Dispatcher.UIThread.Invoke(() => window.GetVisualDescendants().OfType<ScrollViewer>().Count());
            }
            catch (Exception e) { failure = e; }
            // The window is closed whether or not the thread failed, so RunText returns.
            Dispatcher.UIThread.Post(window.Close);
        }) { IsBackground = true }.Start()));
        try
        {
            new Interpreter(KScriptHost.ForText(new StringWriter()), PackageRegistry.Default).RunText("""
                <kscript>
                  <import package="KScript.UI" />
                  <KScript.Window title="KScript scroll test">
                    <let name="long" value="false" />
                    <Button on_click="$long = true">Scroll</Button>
                    <Column scroll="{$long}"><Text>one</Text></Column>
                  </KScript.Window>
                </kscript>
                """, Path.Combine(Path.GetTempPath(), "scroll.ks.xml"));
            Assert.Null(failure);
            // The window's own surface scrolls, and now the column too.
            Assert.Equal(2, scrollers);
        }
        finally { opened.SetValue(null, null); }
    }

    [Fact]
    public void ItemOutsideAWindowIsRefused()
    {
        // A Button with no enclosing KScript.Window makes RunText throw a KScriptException that
        // names both elements.
        var error = Assert.Throws<KScriptException>(() => new Interpreter(KScriptHost.ForText(new StringWriter()), PackageRegistry.Default)
            .RunText("<kscript><import package=\"KScript.UI\" /><Button>Hi</Button></kscript>", Path.Combine(Path.GetTempPath(), "button.ks.xml")));
        Assert.Contains("<Button> only works inside <KScript.Window>", error.Message);
    }
}
