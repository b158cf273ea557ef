/*
 * Replaces a file in one step: the bytes go to a temporary file in the same folder, which is
 * flushed to disk and then moved over the target. With backupCurrent the file being replaced is
 * first copied to "<path>.bak", the copy the stores read back when the main file is damaged.
 */
using System.IO;

namespace GdbSchemaParser;

internal static class AtomicFileWriter
{
    internal static void Write(string path, byte[] bytes, bool backupCurrent = true)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(bytes);

        var fullPath = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(fullPath);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        var tempPath = fullPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(flushToDisk: true);
            }

            if (backupCurrent && File.Exists(fullPath))
                File.Copy(fullPath, fullPath + ".bak", overwrite: true);

            File.Move(tempPath, fullPath, overwrite: true);
        }
        finally
        {
            if (File.Exists(tempPath))
            {
                try
                {
                    File.Delete(tempPath);
                }
                catch
                {
                    // A stray temporary file does not affect the target.
                }
            }
        }
    }
}
