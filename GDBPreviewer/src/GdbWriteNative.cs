/*
 * Gives one process exclusive write ownership of a geodatabase directory by holding a lock file
 * inside it open until disposed, on Windows shared for reading only. The constructor creates the
 * file, writes the holder's process, user, machine and time as JSON, and keeps the stream open. A
 * second open fails with IOException, which becomes GdbConcurrentAccessException with the holder
 * details read back from the file. Dispose closes the stream and deletes the file, so the lock
 * belongs in a using block around the write.
 */
using System.IO;
using System.Text.Json;

namespace GdbSchemaParser;

internal sealed class GdbWriteLock : IDisposable
{
    private readonly FileStream _lockStream;
    private readonly string _lockPath;
    private bool _disposed;

    public GdbWriteLock(string gdbPath)
    {
        if (string.IsNullOrWhiteSpace(gdbPath))
            throw new ArgumentException("路径不能为空", nameof(gdbPath));
        if (!Directory.Exists(gdbPath))
            throw new DirectoryNotFoundException("找不到 GDB 目录：" + gdbPath);

        _lockPath = Path.Combine(gdbPath, ".gdb_previewer.lock");
        try
        {
            var info = new LockInfo
            {
                ProcessId = System.Diagnostics.Process.GetCurrentProcess().Id,
                ProcessName = System.Diagnostics.Process.GetCurrentProcess().ProcessName,
                UserName = Environment.UserName,
                MachineName = Environment.MachineName,
                AcquiredAt = DateTime.UtcNow,
                GdbPath = gdbPath,
            };
            string json = JsonSerializer.Serialize(info, new JsonSerializerOptions { WriteIndented = true });
            // FileMode.Create overwrites a lock file that no process holds open, so only a live
            // holder blocks; on Windows FileShare.Read is what makes a second open for writing fail
            // while ReadLockInfo can still read the holder's details.
            _lockStream = new FileStream(_lockPath, FileMode.Create, FileAccess.ReadWrite, OperatingSystem.IsWindows() ? FileShare.Read : FileShare.None);
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(json);
            _lockStream.Write(bytes, 0, bytes.Length);
            _lockStream.Flush();
        }
        catch (IOException)
        {
            // Only IOException becomes the concurrency error; other failures, such as
            // UnauthorizedAccessException, propagate unchanged.
            string info = ReadLockInfo(_lockPath);
            throw new GdbConcurrentAccessException(
                "该 GDB 正在被其他程序编辑，无法写入。\n\n" +
                "锁持有者信息：\n" + info +
                "\n\n请先关闭 ArcGIS、QGIS、其他 GDB Previewer 窗口或任何正在使用该 GDB 的程序，然后重试。");
        }
    }

    /// <summary>
    /// Never throws. A missing file, JSON that deserializes to null, or any read or parse error
    /// each give a fixed text in place of holder details.
    /// </summary>
    private static string ReadLockInfo(string lockPath)
    {
        try
        {
            if (!File.Exists(lockPath)) return "(锁文件已消失，可能是瞬时冲突，请重试)";
            using var stream = new FileStream(lockPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            string json = new StreamReader(stream, System.Text.Encoding.UTF8).ReadToEnd();
            var info = JsonSerializer.Deserialize<LockInfo>(json);
            if (info == null) return "(锁文件格式异常)";
            return $"  程序：{info.ProcessName} (PID {info.ProcessId})\n" +
                   $"  用户：{info.UserName}@{info.MachineName}\n" +
                   $"  时间：{info.AcquiredAt:yyyy-MM-dd HH:mm:ss} UTC";
        }
        catch
        {
            return "(无法读取锁文件详情)";
        }
    }

    /// <summary>
    /// A second call returns at once. The stream is closed before the delete because the file can't
    /// be removed while this process holds it open, and errors from either step are
    /// ignored.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { _lockStream?.Dispose(); } catch { }
        try { File.Delete(_lockPath); } catch { }
    }
}

/// <summary>
/// Property names become the JSON keys in the lock file, which ReadLockInfo deserializes, so the
/// writer and reader must agree on them. AcquiredAt is stored in UTC.
/// </summary>
internal sealed class LockInfo
{
    public int ProcessId { get; set; }
    public string ProcessName { get; set; } = "";
    public string UserName { get; set; } = "";
    public string MachineName { get; set; } = "";
    public DateTime AcquiredAt { get; set; }
    public string GdbPath { get; set; } = "";
}

/// <summary>
/// Raised by GdbWriteLock when another holder keeps the lock file open; the message includes that
/// holder's details.
/// </summary>
internal sealed class GdbConcurrentAccessException : Exception
{
    public GdbConcurrentAccessException(string message) : base(message) { }
}
