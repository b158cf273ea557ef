/*
 * Writes attribute edits into an existing geodatabase through the gdbedit.dll native library,
 * either one feature at a time or as a multi-row batch that writes the earlier values back if any
 * step fails. Both write paths follow the same order: reject an ABI version the library reports as
 * wrong, take a GdbWriteLock, open a native handle, call SetField once per field, commit, and
 * always close the handle. Strings cross the boundary as NUL-terminated UTF-8 byte arrays. Native
 * errors come back in a caller-supplied 1024-byte buffer that is cleared before each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace GdbSchemaParser;

/// <summary>
/// P/Invoke surface for gdbedit.dll — the native helper that writes attribute
/// edits back into an existing .gdb. Every P/Invoke sits in this ONE static
/// class; callers use the thin, string-in/string-out wrappers below.
/// </summary>
internal static class GdbEditNative
{
    private const string Dll = "gdbedit.dll";
    private const int ErrBufSize = 1024;
    internal const int ExpectedAbiVersion = 2;
    /// <summary>
    /// The probe runs at most once per process, even with concurrent callers. Its result is then
    /// cached, including a failure such as a missing library, so later calls never load the library
    /// again to check.
    /// </summary>
    private static readonly Lazy<AbiProbeResult> s_abiProbe = new(ProbeAbiCore, isThreadSafe: true);

    internal readonly record struct AbiProbeResult(
        bool LibraryLoaded,
        bool VersionExportAvailable,
        int Version,
        bool Compatible,
        string Status);

    [DllImport(Dll, EntryPoint = "GdbEdit_GetAbiVersion", CallingConvention = CallingConvention.Cdecl)]
    private static extern int GdbEdit_GetAbiVersion();

    [DllImport(Dll, EntryPoint = "GdbEdit_Open", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr GdbEdit_Open(
        byte[] gdbPath, byte[] errBuf, int errBufSize);

    [DllImport(Dll, EntryPoint = "GdbEdit_SetField", CallingConvention = CallingConvention.Cdecl)]
    private static extern int GdbEdit_SetField(
        IntPtr handle, byte[] layerName, long fid,
        byte[] fieldName, byte[]? value,
        byte[] errBuf, int errBufSize);

    [DllImport(Dll, EntryPoint = "GdbEdit_Commit", CallingConvention = CallingConvention.Cdecl)]
    private static extern int GdbEdit_Commit(
        IntPtr handle, byte[] errBuf, int errBufSize);

    [DllImport(Dll, EntryPoint = "GdbEdit_Close", CallingConvention = CallingConvention.Cdecl)]
    private static extern void GdbEdit_Close(IntPtr handle);

    internal static AbiProbeResult ProbeAbi() => s_abiProbe.Value;

    private static AbiProbeResult ProbeAbiCore()
    {
        try
        {
            // Any of the three load failures caught below can surface here, because this is the
            // first P/Invoke into the library.
            var version = GdbEdit_GetAbiVersion();
            var compatible = version == ExpectedAbiVersion;
            return new AbiProbeResult(true, true, version, compatible,
                compatible ? "compatible" : $"incompatible:{version}");
        }
        catch (EntryPointNotFoundException)
        {
            // The library loaded but does not export a version function. This case is not rejected
            // later, so such a library is still used for writing.
            return new AbiProbeResult(true, false, 0, false, "legacy-no-version-export");
        }
        catch (DllNotFoundException)
        {
            return new AbiProbeResult(false, false, 0, false, "library-not-found");
        }
        catch (BadImageFormatException)
        {
            return new AbiProbeResult(false, false, 0, false, "invalid-library-architecture");
        }
    }

    private static void RejectKnownIncompatibleAbi()
    {
        var probe = ProbeAbi();
        // Only a library that reports a wrong version is refused. A missing library or one without
        // the version export gets through, and the failure then comes from the GdbEdit_Open call.
        if (probe.VersionExportAvailable && !probe.Compatible)
        {
            throw new GdbEditException(
                $"gdbedit.dll ABI 不兼容：需要 {ExpectedAbiVersion}，" +
                $"实际 {probe.Version}。请重新部署匹配版本的原生组件。");
        }
    }

    // Cross-language write mutex
    public static void WriteFields(
        string gdbPath, string layerName, long fid,
        IReadOnlyList<FieldEdit> edits)
    {
        if (string.IsNullOrWhiteSpace(gdbPath))
            throw new ArgumentException("gdbPath 不能为空", nameof(gdbPath));
        if (string.IsNullOrWhiteSpace(layerName))
            throw new ArgumentException("layerName 不能为空", nameof(layerName));
        // A null or empty edit list returns before the ABI check, the lock and the native open, so
        // nothing is touched on disk.
        if (edits == null || edits.Count == 0) return;

        RejectKnownIncompatibleAbi();
        // The lock is held until the method returns, which covers open, every SetField, commit and
        // close.
        using var _gdbLock = new GdbWriteLock(gdbPath);

        var err = new byte[ErrBufSize];
        var handle = GdbEdit_Open(Utf8(gdbPath), err, err.Length);
        if (handle == IntPtr.Zero)
        {
            var msg = ReadUtf8(err);
            // The native message is matched by case-insensitive substrings, so an open failure
            // that mentions being in use, locked or permission becomes
            // GdbConcurrentAccessException. Every other open failure becomes GdbEditException.
            if (msg.Contains("being used", StringComparison.OrdinalIgnoreCase) ||
                msg.Contains("locked",     StringComparison.OrdinalIgnoreCase) ||
                msg.Contains("permission", StringComparison.OrdinalIgnoreCase))
            {
                throw new GdbConcurrentAccessException(
                    "GDB 文件被占用或权限不足：" + msg +
                    "\n\n请确保没有其他程序（ArcGIS、QGIS 等）正在编辑该 GDB。");
            }
            throw new GdbEditException("打开数据库失败：" + msg);
        }

        try
        {
            foreach (var edit in edits)
            {
                // The buffer is cleared so that ReadUtf8 does not pick up text left over from an
                // earlier call.
                Array.Clear(err, 0, err.Length);
                var valueBytes = edit.Value == null ? null : Utf8(edit.Value);
                var rc = GdbEdit_SetField(
                    handle, Utf8(layerName), fid,
                    Utf8(edit.FieldName), valueBytes,
                    err, err.Length);
                // The first failing field aborts the loop before commit. Fields set earlier in the
                // same call are not written back by this method.
                if (rc != 0)
                {
                    throw new GdbEditException(
                        "写入字段 [" + edit.FieldName + "] 失败：" + DescribeSetFieldCode(rc, ReadUtf8(err)));
                }
            }

            Array.Clear(err, 0, err.Length);
            var commitRc = GdbEdit_Commit(handle, err, err.Length);
            if (commitRc != 0)
                throw new GdbEditException("提交失败：" + ReadUtf8(err));
        }
        finally
        {
            // The handle is closed on success and on every exception, after the commit attempt.
            GdbEdit_Close(handle);
        }
    }

    /// <summary>
    /// ExpectedValue is the value the field held before the batch. It is what compensation writes
    /// back.
    /// </summary>
    internal readonly record struct CompensatingFieldEdit(
        string FieldName,
        string? ExpectedValue,
        string? Value);

    internal readonly record struct CompensatingRowEdit(
        long Fid,
        IReadOnlyList<CompensatingFieldEdit> Fields);

    internal sealed class CompensatingBatchWriteException : Exception
    {
        internal CompensatingBatchWriteException(
            Exception writeError,
            bool compensationAttempted,
            bool compensationSucceeded,
            Exception? compensationError)
            : base(BuildMessage(writeError, compensationAttempted, compensationSucceeded, compensationError),
                writeError)
        {
            CompensationAttempted = compensationAttempted;
            CompensationSucceeded = compensationSucceeded;
            CompensationError = compensationError;
        }

        internal bool CompensationAttempted { get; }
        internal bool CompensationSucceeded { get; }
        internal Exception? CompensationError { get; }
        /// <summary>
        /// False only when a restore was tried and failed, so the stored data must be read again to
        /// learn its state.
        /// </summary>
        internal bool FinalStateKnown => !CompensationAttempted || CompensationSucceeded;

        private static string BuildMessage(
            Exception writeError,
            bool compensationAttempted,
            bool compensationSucceeded,
            Exception? compensationError)
        {
            if (!compensationAttempted)
                return "属性批次写回失败，尚未写入任何字段：" + writeError.Message;
            if (compensationSucceeded)
                return "属性批次写回失败，已恢复全部已写字段：" + writeError.Message;
            return "属性批次写回失败，补偿恢复未完成，数据状态需要复读确认：" +
                writeError.Message + (compensationError == null
                    ? string.Empty : "；恢复错误：" + compensationError.Message);
        }
    }

    internal static void WriteRowsWithCompensation(
        string gdbPath,
        string layerName,
        IReadOnlyList<CompensatingRowEdit> rows,
        Action? validateUnderWriteLock = null,
        Action<int>? afterFieldApplied = null)
    {
        if (string.IsNullOrWhiteSpace(gdbPath))
            throw new ArgumentException("gdbPath 不能为空", nameof(gdbPath));
        if (string.IsNullOrWhiteSpace(layerName))
            throw new ArgumentException("layerName 不能为空", nameof(layerName));
        // An empty batch returns with no lock taken. A row with no fields rejects the whole batch
        // before anything is written.
        if (rows == null || rows.Count == 0) return;
        if (rows.Any(row => row.Fields == null || row.Fields.Count == 0))
            throw new ArgumentException("批次中的每条记录必须包含至少一个字段改动。", nameof(rows));

        RejectKnownIncompatibleAbi();
        using var writeLock = new GdbWriteLock(gdbPath);
        var err = new byte[ErrBufSize];
        var handle = GdbEdit_Open(Utf8(gdbPath), err, err.Length);
        if (handle == IntPtr.Zero)
            throw BuildOpenException(ReadUtf8(err));

        var changed = new List<(long Fid, CompensatingFieldEdit Edit)>();
        try
        {
            // The callback runs while the lock and handle are held but before any write. An
            // exception it throws propagates unwrapped, and the handle is still closed.
            validateUnderWriteLock?.Invoke();
            try
            {
                foreach (var row in rows)
                    foreach (var field in row.Fields)
                    {
                        SetField(handle, layerName, row.Fid, field.FieldName, field.Value, err);
                        // A field is recorded only after its SetField succeeds, so a field whose
                        // write failed is never part of the restore.
                        changed.Add((row.Fid, field));
                        // The callback receives the running count of applied fields: 1, 2, 3 and
                        // so on. If it throws, that counts as a write failure, and the field just
                        // recorded is restored along with the rest.
                        afterFieldApplied?.Invoke(changed.Count);
                    }
                Flush(handle, err);
            }
            catch (Exception writeError)
            {
                // The failure happened before any field changed. This covers a failure on the very
                // first SetField. The result is reported as no compensation attempted, which makes
                // FinalStateKnown true.
                if (changed.Count == 0)
                    throw new CompensatingBatchWriteException(
                        writeError, false, true, null);

                Exception? compensationError = null;
                var compensationSucceeded = false;
                try
                {
                    // Restoring in reverse order matters when one field appears twice. Take edits
                    // X→Y and then Y→Z: writing back Y and then X leaves X, the value the field
                    // held before the batch.
                    for (var i = changed.Count - 1; i >= 0; i--)
                    {
                        var item = changed[i];
                        SetField(handle, layerName, item.Fid, item.Edit.FieldName,
                            item.Edit.ExpectedValue, err);
                    }
                    // A commit failure after every field was set also reaches this path, and then
                    // every recorded field is restored and committed again.
                    Flush(handle, err);
                    compensationSucceeded = true;
                }
                catch (Exception restoreError)
                {
                    compensationError = restoreError;
                }

                // The original write error stays the inner exception. A restore error is kept only
                // on CompensationError.
                throw new CompensatingBatchWriteException(
                    writeError, true, compensationSucceeded, compensationError);
            }
        }
        finally
        {
            GdbEdit_Close(handle);
        }
    }

    private static Exception BuildOpenException(string errorMessage) =>
        errorMessage.Contains("being used", StringComparison.OrdinalIgnoreCase) ||
        errorMessage.Contains("locked", StringComparison.OrdinalIgnoreCase) ||
        errorMessage.Contains("permission", StringComparison.OrdinalIgnoreCase)
            ? new GdbConcurrentAccessException(
                "GDB 文件被占用或权限不足：" + errorMessage +
                "\n\n请确保没有其他程序（ArcGIS、QGIS 等）正在编辑该 GDB。")
            : new GdbEditException("打开数据库失败：" + errorMessage);

    private static void SetField(
        IntPtr handle, string layerName, long fid, string fieldName,
        string? value, byte[] errorBuffer)
    {
        Array.Clear(errorBuffer, 0, errorBuffer.Length);
        // A null value goes to native code as a null array rather than as an encoded empty string.
        var valueBytes = value == null ? null : Utf8(value);
        var rc = GdbEdit_SetField(
            handle, Utf8(layerName), fid, Utf8(fieldName), valueBytes,
            errorBuffer, errorBuffer.Length);
        if (rc != 0)
            throw new GdbEditException(
                "写入字段 [" + fieldName + "] 失败：" +
                DescribeSetFieldCode(rc, ReadUtf8(errorBuffer)));
    }

    private static void Flush(IntPtr handle, byte[] errorBuffer)
    {
        Array.Clear(errorBuffer, 0, errorBuffer.Length);
        var rc = GdbEdit_Commit(handle, errorBuffer, errorBuffer.Length);
        if (rc != 0)
            throw new GdbEditException("提交失败：" + ReadUtf8(errorBuffer));
    }

    /// <summary>One pending attribute change — plain string value.</summary>
    public readonly struct FieldEdit
    {
        public FieldEdit(string fieldName, string? value)
        {
            FieldName = fieldName;
            Value = value;
        }

        public string FieldName { get; }
        public string? Value { get; }
    }

    /// <summary>
    /// Codes 1 to 5 map to fixed texts, and any other code is reported with its number. Native
    /// detail from the buffer is appended only when it is not blank.
    /// </summary>
    private static string DescribeSetFieldCode(int rc, string err) =>
        rc switch
        {
            1 => "参数或句柄无效",
            2 => "未找到图层",
            3 => "未找到字段",
            4 => "未找到指定要素（OBJECTID/FID 不存在）",
            5 => "写入要素失败",
            _ => $"未知错误码 {rc}",
        } + (string.IsNullOrWhiteSpace(err) ? "" : "：" + err);

    private static byte[] Utf8(string s)
    {
        // The extra byte stays zero and acts as the NUL terminator. For example, "ab" becomes 3
        // bytes, the last one 0.
        var b = new byte[Encoding.UTF8.GetByteCount(s) + 1];
        Encoding.UTF8.GetBytes(s, 0, s.Length, b, 0);
        return b;
    }

    private static string ReadUtf8(byte[] buf)
    {
        // Reads up to the first zero byte, or the whole buffer if the native side filled all 1024
        // bytes without one.
        var end = Array.IndexOf(buf, (byte)0);
        if (end < 0) end = buf.Length;
        return Encoding.UTF8.GetString(buf, 0, end);
    }
}

internal sealed class GdbEditException : Exception
{
    public GdbEditException(string message) : base(message) { }
}
