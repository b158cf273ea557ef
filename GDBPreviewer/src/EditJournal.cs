/*
 * Keeps a JSON journal of pending attribute edits for one geodatabase path and layer, so edits
 * left unsaved by a crash can be offered for recovery in the next session. Edits enter one at a
 * time through RecordEdit, which appends to whatever the file already holds, or as a full
 * replacement through SaveSnapshot. CommitEdits and DiscardEdits mark the in-memory records,
 * rewrite the file, then delete it together with its backup. Reads fall back to the .bak file when
 * the main file cannot be parsed, and journal failures are logged rather than thrown.
 */
using System.IO;
using System.Text.Json;

namespace GdbSchemaParser;

internal sealed class EditJournal : IDisposable
{
    private readonly object _lock = new();
    /// <summary>
    /// Holds only the records added by this instance and is guarded by _lock.
    /// </summary>
    private List<EditRecord> _pendingEdits = new();
    private readonly string _journalDirectoryOverride;
    private readonly string _journalFileName;
    private readonly string _gdbPath;
    private readonly string _layerName;
    private bool _disposed;

    public EditJournal(string gdbPath)
        : this(gdbPath, string.Empty)
    {
    }

    public EditJournal(string gdbPath, string layerName)
        : this(gdbPath, layerName, null)
    {
    }

    private EditJournal(string gdbPath, string layerName, string journalDirectory)
    {
        _gdbPath = gdbPath;
        _layerName = layerName ?? string.Empty;
        _journalDirectoryOverride = string.IsNullOrWhiteSpace(journalDirectory)
            ? null
            : Path.GetFullPath(journalDirectory);
        var directory = _journalDirectoryOverride ?? Path.Combine(DiagnosticsLog.LogDirectory, "journals");
        if (!Directory.Exists(directory))
            Directory.CreateDirectory(directory);

        // The file name is the lowercased "path|layer" text encoded as Base64, with / and +
        // replaced and the padding removed so it forms a valid file name. Paths that differ only
        // in case share one journal, and an empty layer name encodes "path|".
        var safeName = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes((gdbPath + "|" + _layerName).ToLowerInvariant()))
            .Replace("/", "_")
            .Replace("+", "-")
            .Replace("=", "");
        _journalFileName = safeName + ".journal.json";
    }

    /// <summary>
    /// Recomputed on each access, so a change to the log directory moves where later reads and
    /// writes go.
    /// </summary>
    private string _journalPath => Path.Combine(
        _journalDirectoryOverride ?? Path.Combine(DiagnosticsLog.LogDirectory, "journals"),
        _journalFileName);

    /// <summary>
    /// Smoke 只使用临时目录，并不启动 Application 不受编辑生命周期影响。
    /// 覆盖“备份完整而主文件损坏”的最危险崩溃位置，并在失败时保留备份继续可恢复。
    /// </summary>
    internal static bool RunAtomicRecoverySmoke()
    {
        var temp = Path.Combine(Path.GetTempPath(), "gdbpreview-edit-journal-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        try
        {
            var gdb = Path.Combine(temp, "sample.gdb");
            string journalPath;
            using (var journal = new EditJournal(gdb, string.Empty, temp))
            {
                journal.RecordEdit("layer", 1L, "name", "old", "first");
                journal.RecordEdit("layer", 2L, "name", "old", "second");
                journalPath = journal._journalPath;
            }

            // Corrupts the main file after the two recorded edits. The check below expects the
            // backup to hold the journal as it was before the last write, so recovery should
            // return only the first edit.
            File.WriteAllText(journalPath, "{broken", System.Text.Encoding.UTF8);
            using (var journal = new EditJournal(gdb, string.Empty, temp))
            {
                var recovered = journal.TryRecoverEdits();
                if (recovered is null || recovered.Count != 1 || recovered[0].Fid != 1)
                    return false;

                // Discarding also deletes the backup, so the next stage starts with no journal
                // files.
                journal.DiscardEdits();
            }

            // 正常提交会快照并清理；恢复界面“丢弃”也必须无条件断开已打开日志的快照。
            using (var journal = new EditJournal(gdb, string.Empty, temp))
            {
                journal.RecordEdit("layer", 3L, "name", "old", "committed");
                journal.CommitEdits();
                if (journal.HasPendingJournal())
                    return false;
            }

            // 属性空字符串和 NULL 在 Attribute 与 FileGDB 中都是独立状态；恢复不可把二者合并。
            using (var journal = new EditJournal(gdb, "layer2", temp))
            {
                // Saves a cell whose original value is null but whose new value is empty text. The
                // reload then proves the two values come back from JSON as different states.
                journal.SaveSnapshot(new[]
                {
                    new AttributeCellEdit(
                        AttributeCellKey.Create(9, "TEXT"),
                        null,
                        string.Empty,
                        string.Empty,
                        string.Empty)
                });
            }

            using (var journal = new EditJournal(gdb, "layer2", temp))
            {
                // 测试后由同一实例丢弃，避免 smoke 输出或临时自定义根遗留伪恢复文件。
                var recovered = journal.TryRecoverSessionEdits();
                if (recovered.Count != 1 || recovered[0].OriginalValue is not null || recovered[0].Value != string.Empty)
                    return false;
                journal.DiscardEdits();
                if (File.Exists(journalPath) || File.Exists(journalPath + ".bak") || Directory.EnumerateFiles(temp, "*.journal.json*", SearchOption.TopDirectoryOnly).Any())
                    return false;
            }
            return true;
        }
        finally
        {
            try
            {
                Directory.Delete(temp, recursive: true);
            }
            catch (Exception ex)
            {
                DiagnosticsLog.Error("编辑恢复日志 smoke 临时目录清理失败：" + ex.Message);
            }
        }
    }

    /// <summary>
    /// Returns true only when a readable journal or its backup holds at least one Pending record. A
    /// readable journal with no pending records is deleted on the spot, while an unreadable one is
    /// left in place and reported as nothing pending.
    /// </summary>
    public bool HasPendingJournal()
    {
        try
        {
            if (!File.Exists(_journalPath) && !File.Exists(_journalPath + ".bak"))
                return false;

            var journal = LoadJournal();
            var hasPending = journal != null && journal.Edits.Count > 0 && journal.Edits.Any(e => e.Status == EditStatus.Pending);
            if (journal != null && !hasPending)
                CleanupJournal();
            return hasPending;
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Error($"编辑恢复日志状态检查失败：{ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Loads the journal a second time after HasPendingJournal, and returns null rather than an
    /// empty list when nothing is pending.
    /// </summary>
    public List<EditRecord> TryRecoverEdits()
    {
        if (!HasPendingJournal())
            return null;

        var journal = LoadJournal();
        if (journal == null)
            return null;

        var edits = journal.Edits.Where(e => e.Status == EditStatus.Pending).ToList();
        if (edits.Count == 0)
        {
            CleanupJournal();
            return null;
        }
        return edits;
    }

    public IReadOnlyList<AttributeCellEdit> TryRecoverSessionEdits()
    {
        // Keeps the edits for this layer, or for all layers when the name is empty, then collapses
        // repeated edits of one cell to the edit with the latest timestamp. Missing cell text
        // falls back to the raw value, then to empty text. For example, two edits to FID 7 field
        // NAME made at 10:00 and 10:05 yield only the 10:05 value.
        return (TryRecoverEdits() ?? [])
            .Where(edit => string.IsNullOrEmpty(_layerName) || edit.LayerName.Equals(_layerName, StringComparison.OrdinalIgnoreCase))
            .GroupBy(edit => AttributeCellKey.Create(edit.Fid, edit.FieldName))
            .Select(group => group.OrderBy(edit => edit.Timestamp).Last())
            .Select(edit => new AttributeCellEdit(
                AttributeCellKey.Create(edit.Fid, edit.FieldName),
                edit.OldValue,
                edit.OldCellText ?? edit.OldValue ?? string.Empty,
                edit.NewValue,
                edit.NewCellText ?? edit.NewValue ?? string.Empty))
            .ToArray();
    }

    public void SaveSnapshot(IEnumerable<AttributeCellEdit> edits)
    {
        lock (_lock)
        {
            // Replaces the in-memory list wholesale and stamps every record with this journal's
            // layer and the current time. A null or empty sequence deletes the journal and its
            // backup instead.
            _pendingEdits = (edits ?? Array.Empty<AttributeCellEdit>()).Select(edit => new EditRecord
            {
                Timestamp = DateTime.UtcNow,
                LayerName = _layerName,
                FieldName = edit.Key.Field,
                Fid = edit.Key.Oid,
                OldValue = edit.OriginalValue,
                OldCellText = edit.OriginalCellText,
                NewValue = edit.Value,
                NewCellText = edit.CellText,
                Status = EditStatus.Pending
            }).ToList();

            if (_pendingEdits.Count == 0)
            {
                CleanupJournal();
                return;
            }
            RewriteJournalFile();
        }
    }

    public void RecordEdit(string layerName, long fid, string fieldName, string oldValue, string newValue)
    {
        lock (_lock)
        {
            var record = new EditRecord
            {
                Timestamp = DateTime.UtcNow,
                LayerName = layerName,
                FieldName = fieldName,
                Fid = fid,
                OldValue = oldValue,
                NewValue = newValue,
                Status = EditStatus.Pending
            };
            // The record stays in memory even if the file append below fails, because that failure
            // is only logged.
            _pendingEdits.Add(record);
            AppendToJournalFile(record);
        }
    }

    public void CommitEdits()
    {
        lock (_lock)
        {
            // Records are marked Committed and written once more before the files are deleted. If
            // that write fails, the failure is only logged and the cleanup still runs.
            foreach (var edit in _pendingEdits)
                edit.Status = EditStatus.Committed;
            RewriteJournalFile();
            _pendingEdits.Clear();
            CleanupJournal();
        }
    }

    public void DiscardEdits()
    {
        lock (_lock)
        {
            // Follows the same sequence as CommitEdits but uses the Failed status. Because cleanup
            // does not depend on the in-memory list, it also deletes a journal recovered from a
            // previous session.
            foreach (var edit in _pendingEdits)
                edit.Status = EditStatus.Failed;
            RewriteJournalFile();
            _pendingEdits.Clear();
            CleanupJournal();
        }
    }

    public int PendingCount
    {
        get { lock (_lock) return _pendingEdits.Count; }
    }

    /// <summary>
    /// Any failure reading or parsing the main file, including a missing file, moves on to the
    /// backup. A backup that parses to a non-null journal is returned. Otherwise null is returned
    /// after logging the main error, plus the backup error when the backup read also threw.
    /// </summary>
    private JournalFile LoadJournal()
    {
        Exception primaryError = null;
        try
        {
            return JsonSerializer.Deserialize<JournalFile>(File.ReadAllText(_journalPath, System.Text.Encoding.UTF8));
        }
        catch (Exception ex)
        {
            primaryError = ex;
        }

        var backupPath = _journalPath + ".bak";
        try
        {
            if (File.Exists(backupPath))
            {
                var backup = JsonSerializer.Deserialize<JournalFile>(File.ReadAllText(backupPath, System.Text.Encoding.UTF8));
                if (backup != null)
                {
                    DiagnosticsLog.Error($"编辑恢复日志主文件损坏，已回退到原子备份：{primaryError?.Message}");
                    return backup;
                }
            }
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Error($"编辑恢复日志及备份均无法读取：{primaryError?.Message}; backup={ex.Message}");
            return null;
        }
        DiagnosticsLog.Error($"编辑恢复日志无法读取：{primaryError?.Message}");
        return null;
    }

    private void AppendToJournalFile(EditRecord record)
    {
        try
        {
            // Loading first keeps the records already in the file, including ones from an earlier
            // session, so appends accumulate instead of replacing.
            var journal = LoadJournal();
            if (journal == null)
            {
                journal = new JournalFile { GdbPath = _gdbPath, LayerName = _layerName };
            }
            journal.Edits.Add(record);
            journal.LastModified = DateTime.UtcNow;
            var json = JsonSerializer.SerializeToUtf8Bytes(journal, new JsonSerializerOptions { WriteIndented = true });
            AtomicFileWriter.Write(_journalPath, json);
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Error($"编辑恢复日志追加失败：{ex.Message}");
        }
    }

    private void RewriteJournalFile()
    {
        try
        {
            if (_pendingEdits.Count == 0)
            {
                CleanupJournal();
                return;
            }
            // Unlike the append path, this writes only the in-memory records and drops anything
            // else the file held.
            var journal = new JournalFile
            {
                GdbPath = _gdbPath,
                LayerName = _layerName,
                LastModified = DateTime.UtcNow,
                Edits = new List<EditRecord>(_pendingEdits)
            };
            var json = JsonSerializer.SerializeToUtf8Bytes(journal, new JsonSerializerOptions { WriteIndented = true });
            AtomicFileWriter.Write(_journalPath, json);
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Error($"编辑恢复日志写入失败：{ex.Message}");
        }
    }

    private void CleanupJournal()
    {
        try
        {
            if (File.Exists(_journalPath))
                File.Delete(_journalPath);
            // 提交会在最终快照写入后清理备份；恢复/丢弃也必须同步删除它，
            // 否则下一次会话会把“已处理”的编辑重新诱导恢复到 GDB。
            var backupPath = _journalPath + ".bak";
            if (File.Exists(backupPath))
                File.Delete(backupPath);
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Error($"编辑恢复日志清理失败：{ex.Message}");
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
    }
}

/// <summary>
/// Serialized with default System.Text.Json options, so property names in the file match these
/// names.
/// </summary>
internal sealed class JournalFile
{
    public string GdbPath { get; set; } = "";
    public string LayerName { get; set; } = "";
    public DateTime LastModified { get; set; }
    public List<EditRecord> Edits { get; set; } = new();
}

internal sealed class EditRecord
{
    public DateTime Timestamp { get; set; }
    public string LayerName { get; set; } = "";
    public string FieldName { get; set; } = "";
    public long Fid { get; set; }
    /// <summary>
    /// Null and empty strings are separate states here and stay distinct through serialization.
    /// </summary>
    public string OldValue { get; set; }
    public string OldCellText { get; set; }
    public string NewValue { get; set; }
    public string NewCellText { get; set; }
    public EditStatus Status { get; set; }
}
