/*
 * Takes an exclusive lock on a geodatabase folder by creating a lock file inside it that others
 * may only read (on Windows) or not open at all. The file holds JSON naming the holding process,
 * user, machine and UTC time, and the handle stays open until disposal. A second opener fails
 * with an IOException, which the constructor turns into GdbConcurrentAccessException with whatever
 * holder details ReadLockInfo can recover. Dispose closes the handle first and then deletes the
 * file, so the lock lasts exactly as long as the instance lives.
 */
#nullable enable
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;

namespace GdbSchemaParser;

/// <summary>
/// 写 GDB 前的并发保护锁。
/// 这里用 .gdb_previewer.lock 文件做应用层互斥，写入前显式探测是否已被其他程序持有。
/// </summary>
internal sealed class GdbWriteLock : IDisposable
{
    private const string LockFileName = ".gdb_previewer.lock";

    private readonly FileStream _lockStream;
    private readonly string _lockPath;
    private bool _disposed;

    public GdbWriteLock(string gdbPath)
    {
        if (string.IsNullOrWhiteSpace(gdbPath))
        {
            throw new ArgumentException("路径不能为空", nameof(gdbPath));
        }

        if (!Directory.Exists(gdbPath))
        {
            throw new DirectoryNotFoundException("找不到 GDB 目录：" + gdbPath);
        }

        // The lock file sits inside the GDB folder itself, so every process that targets the same
        // path contends for the same file.
        _lockPath = Path.Combine(gdbPath, LockFileName);

        try
        {
            var info = new LockInfo
            {
                ProcessId = Process.GetCurrentProcess().Id,
                ProcessName = Process.GetCurrentProcess().ProcessName,
                UserName = Environment.UserName,
                MachineName = Environment.MachineName,
                AcquiredAt = DateTime.UtcNow,
                GdbPath = gdbPath
            };

            string json = JsonSerializer.Serialize(info, new JsonSerializerOptions { WriteIndented = true });

            // FileMode.Create truncates a leftover file that no one holds open, so a file left
            // behind by a process that has exited does not block. On Windows FileShare.Read makes
            // any concurrent open for writing, even from this same process, throw IOException,
            // while ReadLockInfo can still read the holder's details. Elsewhere .NET maps every
            // share mode but None to a shared advisory lock, so only None keeps a second writer out.
            _lockStream = new FileStream(
                _lockPath,
                FileMode.Create,
                FileAccess.ReadWrite,
                OperatingSystem.IsWindows() ? FileShare.Read : FileShare.None);

            byte[] content = Encoding.UTF8.GetBytes(json);
            _lockStream.Write(content, 0, content.Length);
            // Flush writes the holder JSON to the file now rather than leaving it buffered until
            // disposal.
            _lockStream.Flush();
        }
        catch (IOException)
        {
            string holderInfo = ReadLockInfo(_lockPath);
            throw new GdbConcurrentAccessException(
                "该 GDB 正在被其他程序编辑，无法写入。\n\n锁持有者信息：\n" + holderInfo +
                "\n\n请先关闭 ArcGIS、QGIS、其他 GDB Previewer 窗口或任何正在使用该 GDB 的程序，然后重试。");
        }
    }

    /// <summary>
    /// Turns any failure into a short placeholder, whether the file is gone, unreadable or holds
    /// bad JSON, so building the conflict message never throws.
    /// </summary>
    private static string ReadLockInfo(string lockPath)
    {
        try
        {
            if (!File.Exists(lockPath))
            {
                return "(锁文件已消失，可能是瞬时冲突，请重试)";
            }

            // The holder keeps the file open for writing, so the read must share write access.
            using var stream = new FileStream(lockPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            string json = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
            var info = JsonSerializer.Deserialize<LockInfo>(json);
            if (info is null)
            {
                return "(锁文件格式异常)";
            }

            // AcquiredAt was taken from DateTime.UtcNow, hence the UTC label.
            return $"  程序：{info.ProcessName} (PID {info.ProcessId})\n" +
                   $"  用户：{info.UserName}@{info.MachineName}\n" +
                   $"  时间：{info.AcquiredAt:yyyy-MM-dd HH:mm:ss} UTC";
        }
        catch
        {
            return "(无法读取锁文件详情)";
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;

        // Each cleanup step has its own try, so a failure to release the handle still lets the
        // file deletion run, and neither failure escapes Dispose.
        try
        {
            _lockStream?.Dispose();
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("GDB 写锁句柄释放失败：" + ex.Message);
        }

        try
        {
            File.Delete(_lockPath);
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("GDB 写锁文件清理失败：path=" + _lockPath + ", error=" + ex.Message);
        }
    }
}

/// <summary>
/// Both the constructor and ReadLockInfo use default System.Text.Json naming, so these property
/// names are the JSON keys that are written and then read back.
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

internal sealed class GdbConcurrentAccessException : Exception
{
    public GdbConcurrentAccessException(string message) : base(message)
    {
    }
}
