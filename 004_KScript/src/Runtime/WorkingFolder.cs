using System;
using System.IO;
using KScript.Syntax;

namespace KScript.Runtime;

/// <summary>
/// The folder a running program uses as its own position: every relative path a
/// program reads or writes resolves against the process's working folder. When
/// that folder has been deleted, file operations go back to the folder the
/// program started in if it still exists, and otherwise say plainly that the
/// folder is gone.
/// </summary>
public static class WorkingFolder
{
	/// <summary>
	/// Null until Remember runs or Current first succeeds. Current never overwrites a value already
	/// held.
	/// </summary>
	private static string remembered;

	internal static string Remembered => remembered;

	/// <summary>Remember the folder a program STARTED in. If that folder is
	/// already gone, the PWD environment variable is remembered instead.</summary>
	public static void Remember()
	{
		// PWD may be unset too; Missing then reports the folder without a path.
		try { remembered = Directory.GetCurrentDirectory(); }
		catch (Exception ex) when (IsMissingFolder(ex)) { remembered = Environment.GetEnvironmentVariable("PWD"); }
	}

	/// <summary>The folder file operations resolve against.</summary>
	public static string Current
	{
		get
		{
			try
			{
				var folder = Directory.GetCurrentDirectory();
				remembered ??= folder;
				return folder;
			}
			catch (Exception ex) when (IsMissingFolder(ex)) { return Recover(ex); }
		}
	}

	/// <summary>A file operation that touches no path can still refuse to
	/// run in a dead folder (cd with no path is a file operation).</summary>
	public static void Check() => _ = Current;

	private static string Recover(Exception ex)
	{
		var folder = remembered;
		// Moves the process back into the remembered folder, so later relative paths resolve there
		// instead of failing again.
		if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
		{
			Directory.SetCurrentDirectory(folder);
			return folder;
		}
		throw Missing(folder, ex);
	}

	internal static KScriptException Missing(string path, Exception inner = null)
		=> new KScriptException((Wording)((string.IsNullOrEmpty(path) ? "The folder kscript was started in" : "The folder kscript was started in (" + path + ")")
			+ " no longer exists: it was deleted, moved or replaced. Go to a folder that exists (cd) and run the command again."), "FileNotFound", inner);

	/// <summary>
	/// Any IOException, including file-not-found and directory-not-found, and an access refusal are
	/// all read as a gone folder.
	/// </summary>
	internal static bool IsMissingFolder(Exception ex)
		=> ex is FileNotFoundException || ex is DirectoryNotFoundException || ex is IOException || ex is UnauthorizedAccessException;
}
