using Avalonia;
using Avalonia.Themes.Fluent;

namespace KScript.UI;

/// <summary>
/// The Avalonia <see cref="Application"/> every KScript window belongs to.
/// There is one per process, so <see cref="DesktopHost"/> sets it up once,
/// and nothing else creates one.
/// </summary>
internal sealed class UIApplication : Application
{
	/// <summary>
	/// Adds the Fluent theme to this application's own styles and names the application.
	/// </summary>
	public override void Initialize()
	{
		// Controls take their look from this theme; without one they have no templates to draw.
		base.Styles.Add(new FluentTheme());
		this.Name = "KScript";
	}
}
