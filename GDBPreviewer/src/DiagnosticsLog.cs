/*
 * Appends timestamped, level-tagged lines to a diagnostics log under the configured log root, and
 * rolls the file into numbered backups once the next line would push it past 5 MB. Info, Error and
 * Perf write only when both the catalog feature and the matching user setting are on, while
 * RuntimeHealth always writes. Measure wraps a stopwatch, and disposing it reports the elapsed
 * milliseconds through Perf or Info. All file work runs under one static lock, and failures during
 * normal logging are swallowed.
 */
#nullable disable
using System.Diagnostics;
using System.IO;
using System.Text;

namespace GdbSchemaParser;

internal static class DiagnosticsLog
{
    private const long MaxLogFileBytes = 5L * 1024 * 1024;
    private const int RetainedLogFileCount = 4;
    private const int MaxMessageCharacters = 64 * 1024;
    private static readonly object s_lock = new();

    /// <summary>
    /// The directory is resolved from settings on every access rather than cached here.
    /// </summary>
    public static string LogDirectory => StoragePathManager.ResolveLogRoot(AppSettings.ConfiguredLogDirectoryForRuntime);

    public static string LogFilePath => Path.Combine(LogDirectory, "diagnostics.log");

    public static void Info(string message)
    {
        if (!FeatureGate.IsEnabled(PreviewerFeatureCatalog.Diagnostics))
            return;

        if (!AppSettings.Current.DiagnosticLoggingEnabled)
            return;

        Write("INFO", message);
    }

    public static void Error(string message)
    {
        if (!FeatureGate.IsEnabled(PreviewerFeatureCatalog.Diagnostics))
            return;

        if (!AppSettings.Current.DiagnosticLoggingEnabled)
            return;

        Write("ERROR", message);
    }

    public static void Perf(string message)
    {
        if (!FeatureGate.IsEnabled(PreviewerFeatureCatalog.PerformanceLogging))
            return;

        if (!AppSettings.Current.PerformanceLoggingEnabled)
            return;

        Write("PERF", message);
    }

    /// <summary>
    /// 记录异步/后台线程的关键健康事件。即使诊断日志默认关闭也会写入，
    /// 作为异常、退出时机和内存溢出事故的诊断证据。
    /// </summary>
    public static void RuntimeHealth(string message)
    {
        Write("RUNTIME", message);
    }

    /// <summary>
    /// The gates are checked when the scope is created and again at disposal through Perf or Info,
    /// so turning logging off mid-measurement drops the timing line. When logging is disabled, a
    /// shared no-op scope is returned so callers can always use a using block.
    /// </summary>
    public static IDisposable Measure(string name, bool performance = true)
    {
        if (performance && !FeatureGate.IsEnabled(PreviewerFeatureCatalog.PerformanceLogging))
            return NoopScope.Instance;

        if (!performance && !FeatureGate.IsEnabled(PreviewerFeatureCatalog.Diagnostics))
            return NoopScope.Instance;

        if (performance && !AppSettings.Current.PerformanceLoggingEnabled)
            return NoopScope.Instance;

        if (!performance && !AppSettings.Current.DiagnosticLoggingEnabled)
            return NoopScope.Instance;

        return new MeasureScope(name, performance);
    }

    private static void Write(string level, string message)
    {
        try
        {
            lock (s_lock)
            {
                Directory.CreateDirectory(LogDirectory);
                // A null message is logged as empty text. A message longer than 65,536 characters
                // is cut to that length and gets an ellipsis appended.
                var safeMessage = message ?? string.Empty;
                if (safeMessage.Length > MaxMessageCharacters)
                    safeMessage = safeMessage[..MaxMessageCharacters] + "…";
                var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} [{level}] {safeMessage}{Environment.NewLine}";
                // The line is encoded before the size check, so rolling compares UTF-8 byte counts
                // rather than character counts.
                AppendWithRolling(LogFilePath, Encoding.UTF8.GetBytes(line), MaxLogFileBytes, RetainedLogFileCount);
            }
        }
        catch
        {
            // 诊断日志不能影响主流程。
        }
    }

    /// <summary>
    /// Test entry point that shares the logging lock but, unlike Write, lets validation and I/O
    /// exceptions reach the caller.
    /// </summary>
    internal static void AppendWithRollingForSmoke(string logFilePath, byte[] content, long maxFileBytes, int retainedFileCount)
    {
        lock (s_lock)
        {
            AppendWithRolling(logFilePath, content, maxFileBytes, retainedFileCount);
        }
    }

    private static void AppendWithRolling(string logFilePath, ReadOnlySpan<byte> content, long maxFileBytes, int retainedFileCount)
    {
        if (maxFileBytes <= 0)
            throw new ArgumentOutOfRangeException(nameof(maxFileBytes));
        if (retainedFileCount < 0)
            throw new ArgumentOutOfRangeException(nameof(retainedFileCount));

        var file = Path.GetFullPath(logFilePath);
        var directory = Path.GetDirectoryName(file);
        if (string.IsNullOrWhiteSpace(directory))
            throw new InvalidOperationException("日志文件缺少有效目录。");

        Directory.CreateDirectory(directory);
        // Rolling happens only when the file already has content, so a single line larger than the
        // limit is still written to an empty file instead of triggering a roll on every write. For
        // example, with 5,242,880 bytes allowed, a 5,242,700-byte file plus a 200-byte line rolls
        // first.
        var currentLength = File.Exists(file) ? new FileInfo(file).Length : 0L;
        if (currentLength > 0 && currentLength + content.Length > maxFileBytes)
            Roll(file, retainedFileCount);

        using var stream = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.Read, 16 * 1024, FileOptions.SequentialScan);
        stream.Write(content);
    }

    /// <summary>
    /// With four retained files, the .4 file is deleted, .3 becomes .4, .2 becomes .3, .1 becomes
    /// .2, and the live log becomes .1, so the next append creates a fresh file. A count of zero
    /// simply deletes the live log.
    /// </summary>
    private static void Roll(string logFilePath, int retainedFileCount)
    {
        if (retainedFileCount == 0)
        {
            File.Delete(logFilePath);
            return;
        }

        var oldest = GetRolledPath(logFilePath, retainedFileCount);
        if (File.Exists(oldest))
            File.Delete(oldest);

        for (var index = retainedFileCount - 1; index >= 1; index--)
        {
            var source = GetRolledPath(logFilePath, index);
            if (File.Exists(source))
                File.Move(source, GetRolledPath(logFilePath, index + 1), overwrite: true);
        }

        if (File.Exists(logFilePath))
            File.Move(logFilePath, GetRolledPath(logFilePath, 1), overwrite: true);
    }

    private static string GetRolledPath(string logFilePath, int index)
    {
        return logFilePath + "." + index.ToString();
    }

    private sealed class MeasureScope : IDisposable
    {
        private readonly string _name;
        private readonly bool _performance;
        private readonly Stopwatch _watch = Stopwatch.StartNew();

        public MeasureScope(string name, bool performance)
        {
            _name = name;
            _performance = performance;
        }

        public void Dispose()
        {
            _watch.Stop();
            if (_performance)
                Perf($"{_name}: {_watch.ElapsedMilliseconds}ms");
            else
                Info($"{_name}: {_watch.ElapsedMilliseconds}ms");
        }
    }

    private sealed class NoopScope : IDisposable
    {
        public static readonly NoopScope Instance = new();
        public void Dispose()
        {
        }
    }
}
