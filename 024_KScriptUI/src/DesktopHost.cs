using System;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using KScript.Runtime;
using KScript.Syntax;

namespace KScript.UI;

/// <summary>
/// The window host.
///
/// Avalonia has one application and one main loop, so the window system is set
/// up once, and each window runs the dispatcher's loop until it closes.
/// </summary>
public static class DesktopHost
{
	static bool started;

	/// <summary>
	/// What to do for each window as it opens, called once the window is shown
	/// and activated, before its loop runs.
	/// </summary>
	internal static Action<Window>? Opened;

	/// <summary>The wording for a desktop with no display.</summary>
	internal const string NoDisplayMessage = "There is no display to open the window on. Run the script on a computer's desktop; on a server or over SSH there is none (on Linux, DISPLAY says which display to use).";

	/// <summary>
	/// The wording when the per-OS GUI libraries that ship beside kscript — libSkiaSharp / libHarfBuzzSharp —
	/// are missing, so installing them needs no Avalonia knowledge.
	/// </summary>
	internal const string MissingLibraryMessage = "Windows need the UI libraries that ship beside kscript (libSkiaSharp and libHarfBuzzSharp), and they aren't there. Run `kscript update --force`, or reinstall with install.sh or install.ps1.";

	/// <summary>
	/// Opens the window system, once. `ShowError` calls it itself, and so
	/// does <see cref="Show"/>, so an error can be told even if a window had
	/// never opened.
	/// </summary>
	public static void Start(Func<AppBuilder, AppBuilder>? platform = null)
	{
		// Once started, any platform passed to a later call is ignored.
		if (started) return;

		// SetupWithoutStarting lets KScript own the loop. A hosting app may
		// pass the platform setup it renders with; absent that, pick one for
		// the OS.
		var app = AppBuilder.Configure<UIApplication>();
		// A platform callback that returns null also falls back to detecting the platform.
		app = platform?.Invoke(app) ?? app.UsePlatformDetect();
		app.SetupWithoutStarting();
		// This is set only after setup succeeds, so a start that throws is tried again by the next
		// call.
		started = true;
	}

	/// <summary>
	/// KScript's own error window — a selectable text block in a scrollable panel, sized for a
	/// long message, with its own loop run until it closes.
	///
	/// If the window can't be shown, the error is dropped here; the caller still ends the run.
	/// </summary>
	public static void ShowError(string title, string message)
	{
		// Any failure, including Start's, is swallowed here, so reporting an error never raises a
		// new one.
		try
		{
			Start();

			var text = new SelectableTextBlock
			{
				Text = message,
				Margin = new Thickness(16),
				TextWrapping = TextWrapping.Wrap,
				// A monospace face; the list falls back to whichever one is installed.
				FontFamily = new FontFamily("Menlo, Consolas, monospace"),
			};

			// A title of "Demo" gives "Demo stopped".
			var window = new Window
			{
				Title = title + " stopped",
				Width = 640, Height = 320,
				Content = new ScrollViewer { Content = text },
				WindowStartupLocation = WindowStartupLocation.CenterScreen,
			};

			RunUntilClosed(window);
		}
		catch (Exception)
		{
		}
	}

	/// <summary>Opens KScript's window for the session and runs it until it closes.</summary>
	internal static void Show(UISession session)
	{
		// Start goes in through Open so that failures while setting up, not only while building
		// the window, become script errors.
		WindowView view = Open(session, () => Start());
		// A close the script asks for closes the window the same way its close button does.
		UIElements.CloseRequested = () => view.Window.Close();

		try
		{
			RunUntilClosed(view.Window);
		}
		finally
		{
			// This runs even if the loop throws, so a later close request can't reach this
			// finished window.
			UIElements.CloseRequested = null;
			view.StopTimers();
		}
	}

	/// <summary>Starts the window system and opens a window for a session.</summary>
	internal static WindowView Open(UISession session, Action start)
	{
		// The library check comes first, so an exception chain that matches both is reported as a
		// missing library.
		try
		{
			start();
			return new WindowView(session);
		}
		catch (Exception exception) when (MissingLibrary(exception))
		{
			// kscript's per-OS GUI libraries (libSkiaSharp / libHarfBuzzSharp) are missing,
			// so no window can open until they're installed.
			throw new KScriptException((Wording)MissingLibraryMessage, "UI");
		}
		catch (Exception exception) when (NoDisplay(exception))
		{
			// There's no display to give the script.
			throw new KScriptException((Wording)NoDisplayMessage, "UI");
		}
	}

	/// <summary>
	/// Whether this is the no-display failure, recognised by XOpenDisplay in the message of the
	/// exception or of any of its inner exceptions.
	/// </summary>
	internal static bool NoDisplay(Exception exception)
	{
		for (Exception? current = exception; current is not null; current = current.InnerException)
		{
			// Ordinal, so the match is case-sensitive.
			if (current.Message.Contains("XOpenDisplay", StringComparison.Ordinal)) return true;
		}
		return false;
	}

	/// <summary>
	/// Whether this is the failure the UI libraries give when a per-OS GUI library kscript needs
	/// is missing — <see cref="System.DllNotFoundException"/>, walked through its inner exceptions
	/// the way <see cref="NoDisplay"/> walks for XOpenDisplay.
	/// </summary>
	internal static bool MissingLibrary(Exception exception)
	{
		for (Exception? current = exception; current is not null; current = current.InnerException)
		{
			// Subclasses of DllNotFoundException match too.
			if (current is DllNotFoundException) return true;
		}
		return false;
	}

	static void RunUntilClosed(Window window)
	{
		// Runs the dispatcher — this thread's message queue — until the
		// window closes.
		using var closed = new CancellationTokenSource();
		// Cancelling the token is what ends MainLoop below; the handler is attached before Show so
		// no close is missed.
		window.Closed += (_, _) => closed.Cancel();
		window.Show();
		// Without focus, key events go nowhere.
		window.Activate();
		Opened?.Invoke(window);
		Dispatcher.UIThread.MainLoop(closed.Token);
	}
}
