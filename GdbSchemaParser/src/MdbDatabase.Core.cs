/*
 * Declares records for I/O diagnostics and source snapshots, plus the exception raised when the
 * source file changes during a read.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace GdbSchemaParser;

internal readonly record struct MdbIoDiagnostics(
    long FileLength,
    int PageSize,
    int CacheCapacityPages,
    int CachedPages,
    int PeakCachedPages,
    long PeakCachedBytes,
    int OpenSourceCount,
    int PeakOpenSourceCount);

internal readonly record struct MdbSourceSnapshot(
    string FullPath,
    long Length,
    DateTime LastWriteTimeUtc,
    string Fingerprint);

internal sealed class MdbSourceChangedException : IOException
{
    internal MdbSourceChangedException(string path, Exception? innerException = null)
        : base("MDB 数据源正在写入或在读取期间被外部修改，本次结果已取消；请稍后重试：" + path, innerException)
    {
    }

    /// <summary>
    /// Always true: a change detected mid-read is reported as something the caller may simply try
    /// again later.
    /// </summary>
    internal bool IsRetryable => true;
}
