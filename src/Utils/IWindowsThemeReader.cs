
namespace ZalroRia.Utils;

public enum WindowsTheme { Light, Dark }

public interface IWindowsThemeReader
{
    /// <summary>
    /// Read AppsUseLightTheme; null if key missing or on read error.
    /// </summary>
    WindowsTheme? TryGetAppsTheme();
}
