/*
 * Sets a window's title bar icon from the .ico files packed with the program. A missing icon
 * leaves the default one.
 */
using System.Windows;
using System.Windows.Media.Imaging;

namespace GdbSchemaParser;

internal static class WindowIcon
{
    private const string ApplicationIconUri = "pack://application:,,,/icons/GDBPreviewer.ico";
    private const string SettingsIconUri = "pack://application:,,,/icons/Settings_256.ico";

    internal static void Apply(Window window) => SetIcon(window, ApplicationIconUri);

    /// <summary>
    /// For settings-type dialogs such as the symbology dialog.
    /// </summary>
    internal static void ApplySettings(Window window) => SetIcon(window, SettingsIconUri);

    private static void SetIcon(Window window, string uri)
    {
        try
        {
            window.Icon = BitmapFrame.Create(new Uri(uri, UriKind.Absolute));
        }
        catch
        {
            // The icon is decoration only.
        }
    }
}
