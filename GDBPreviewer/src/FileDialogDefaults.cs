/*
 * Stores the folder of the last export in app settings and uses it to set where save dialogs open.
 * ApplyExportDirectory prefers the remembered folder, then the caller's fallback. It leaves the
 * dialog unchanged if neither exists on disk. RememberExportDirectory takes the saved file's path
 * and stores its folder for later dialogs.
 */
using System.IO;
using Microsoft.Win32;

namespace GdbSchemaParser
{
    internal static class FileDialogDefaults
    {
        public static void ApplyExportDirectory(SaveFileDialog dialog, string? fallbackDirectory = null)
        {
            string? remembered = AppSettings.Current.DefaultExportDirectory;
            if (!string.IsNullOrWhiteSpace(remembered) && Directory.Exists(remembered))
            {
                dialog.InitialDirectory = remembered;
                return;
            }

            if (!string.IsNullOrWhiteSpace(fallbackDirectory) && Directory.Exists(fallbackDirectory))
            {
                dialog.InitialDirectory = fallbackDirectory;
            }
        }

        public static void RememberExportDirectory(string? filePath)
        {
            // Any exception from parsing the path or saving settings is swallowed, so it never
            // reaches the export code that calls this.
            try
            {
                string? directory = string.IsNullOrWhiteSpace(filePath)
                    ? null
                    : Path.GetDirectoryName(filePath);

                // Only folders that exist are stored; a bare file name gives an empty directory
                // and is ignored.
                if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
                {
                    return;
                }

                AppSettings.Current.DefaultExportDirectory = directory;
                AppSettings.Current.Save();
            }
            catch
            {
            }
        }
    }
}
