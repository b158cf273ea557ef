/*
 * Writes shapefile attribute values straight into the .dbf and reads the DBF field schemas. A
 * change set is written to a temporary copy of the .dbf under a writer lock, checked, and then
 * swapped in as a whole, so either every row of the change set lands or none does. The FID is the
 * 0-based DBF record number, as on the native side. Values are formatted per DBF column type and
 * encoded with the DBF code page (.cpg first, then the language driver byte), because the native
 * reader recodes them to UTF-8 and the read-back check compares strings.
 */
using System.Globalization;
using System.Text;
using GDBPreviewer.Abstractions;

namespace GdbSchemaParser;

internal static class ShapefileAttributeWriter
{
    internal sealed record RowEdit(long Fid, IReadOnlyList<GdbEditNative.FieldEdit> Fields);

    private sealed record DbfField(int Index, string Name, char Type, int Offset, int Width, int Decimals);

    private sealed record DbfHeader(long RecordCount, int HeaderLength, int RecordLength, byte LanguageDriver, IReadOnlyList<DbfField> Fields);

    /// <summary>
    /// Takes the writer lock, runs validateUnderLock, edits a sibling copy of the .dbf, checks it and
    /// replaces the .dbf with it. The lock is a sidecar file, so readers of the .dbf are never
    /// blocked; a second writer fails to create it.
    /// </summary>
    internal static void WriteRowsAtomically(string shpPath, IReadOnlyList<RowEdit> rows, CancellationToken ct,
        Action? validateUnderLock, IReadOnlyDictionary<string, int> fieldIndexes)
    {
        var dbfPath = DbfPath(shpPath);
        var directory = Path.GetDirectoryName(Path.GetFullPath(dbfPath)) ?? ".";
        var stem = Path.GetFileNameWithoutExtension(dbfPath);
        using var writerLock = AcquireWriterLock(Path.Combine(directory, "." + stem + ".gdbpreviewer-write.lock"));
        ct.ThrowIfCancellationRequested();
        validateUnderLock?.Invoke();
        ct.ThrowIfCancellationRequested();

        var tempPath = Path.Combine(directory, "." + stem + ".gdbpreviewer-" + Guid.NewGuid().ToString("N") + ".dbf.tmp");
        try
        {
            File.Copy(dbfPath, tempPath, false);
            var expected = new List<(long Offset, byte[] Bytes)>();
            using (var stream = new FileStream(tempPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                var header = ReadHeader(stream);
                var encoding = ResolveEncoding(dbfPath, header.LanguageDriver);
                foreach (var row in rows)
                {
                    ct.ThrowIfCancellationRequested();
                    var recordOffset = RecordOffset(header, row.Fid);
                    stream.Position = recordOffset;
                    if (stream.ReadByte() == '*')
                        throw new GdbEditException($"Shapefile 记录 FID={row.Fid} 已删除，拒绝写回。");
                    foreach (var edit in row.Fields)
                    {
                        if (!fieldIndexes.TryGetValue(edit.FieldName, out var index) || index < 0 || index >= header.Fields.Count)
                            throw new GdbEditException($"Shapefile 字段 [{edit.FieldName}] 不存在。");
                        var field = header.Fields[index];
                        var bytes = FormatValue(field, edit.Value, encoding);
                        stream.Position = recordOffset + field.Offset;
                        stream.Write(bytes, 0, bytes.Length);
                        expected.Add((recordOffset + field.Offset, bytes));
                    }
                }
                stream.Flush(true);
            }

            // The copy is read back from disk: its header must still parse and every written cell
            // must hold exactly the bytes that were written.
            using (var check = new FileStream(tempPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var header = ReadHeader(check);
                if (check.Length < header.HeaderLength + header.RecordCount * header.RecordLength)
                    throw new GdbEditException("Shapefile 临时 DBF 校验失败：文件长度不足。");
                foreach (var (offset, bytes) in expected)
                {
                    var actual = new byte[bytes.Length];
                    check.Position = offset;
                    check.ReadExactly(actual);
                    if (!actual.AsSpan().SequenceEqual(bytes))
                        throw new GdbEditException("Shapefile 临时 DBF 校验失败：写入内容与预期不一致。");
                }
            }

            ct.ThrowIfCancellationRequested();
            File.Move(tempPath, dbfPath, true);
        }
        finally
        {
            if (File.Exists(tempPath)) File.Delete(tempPath);
        }
    }

    /// <summary>
    /// Keyed by DBF field index, which is the native field index of the layer.
    /// </summary>
    internal static IReadOnlyDictionary<int, FieldSchemaDescriptor> ReadFieldSchemas(string shpPath)
    {
        using var stream = new FileStream(DbfPath(shpPath), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var result = new Dictionary<int, FieldSchemaDescriptor>();
        foreach (var field in ReadHeader(stream).Fields)
        {
            var kind = field.Type switch
            {
                'N' or 'F' => field.Decimals > 0 ? AttributeValueKind.Double : AttributeValueKind.Int64,
                'D' => AttributeValueKind.DateTime,
                'L' => AttributeValueKind.Boolean,
                _ => AttributeValueKind.String
            };
            result[field.Index] = new FieldSchemaDescriptor(kind, true, field.Type == 'M', false,
                field.Type == 'C' ? field.Width : null, field.Width, field.Decimals);
        }
        return result;
    }

    /// <summary>
    /// Overwrites record i of a freshly exported .dbf with the i-th list. Names are matched ignoring
    /// case, because plans upper-case them while the written DBF keeps their case. Text is cut to
    /// the field width.
    /// </summary>
    internal static void RewriteRowsSequential(string shpPath, IEnumerable<IReadOnlyList<GdbEditNative.FieldEdit>> rows)
    {
        var dbfPath = DbfPath(shpPath);
        using var stream = new FileStream(dbfPath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
        var header = ReadHeader(stream);
        var encoding = ResolveEncoding(dbfPath, header.LanguageDriver);
        var byName = new Dictionary<string, DbfField>(StringComparer.OrdinalIgnoreCase);
        foreach (var field in header.Fields) byName.TryAdd(field.Name, field);
        long index = 0;
        foreach (var row in rows)
        {
            if (index >= header.RecordCount)
                throw new InvalidDataException($"Shapefile 属性校准失败：源记录多于输出 DBF 的 {header.RecordCount:N0} 条记录。");
            var recordOffset = RecordOffset(header, index);
            foreach (var edit in row)
            {
                if (!byName.TryGetValue(edit.FieldName, out var field))
                    throw new InvalidDataException($"Shapefile 属性校准失败：输出 DBF 缺少字段 [{edit.FieldName}]。");
                var bytes = FormatValue(field, edit.Value, encoding, cutText: true);
                stream.Position = recordOffset + field.Offset;
                stream.Write(bytes, 0, bytes.Length);
            }
            index++;
        }
        if (index != header.RecordCount)
            throw new InvalidDataException($"Shapefile 属性校准失败：源记录 {index:N0} 条，输出 DBF {header.RecordCount:N0} 条。");
        stream.Flush(true);
    }

    private static string DbfPath(string shpPath)
    {
        var dbfPath = Path.ChangeExtension(shpPath, ".dbf");
        var upper = Path.ChangeExtension(shpPath, ".DBF");
        return !File.Exists(dbfPath) && File.Exists(upper) ? upper : dbfPath;
    }

    private static FileStream AcquireWriterLock(string lockPath)
    {
        try
        {
            return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
        }
        catch (IOException exception)
        {
            throw new GdbConcurrentAccessException("该 Shapefile 正在被其他写入操作使用，无法写入：" + exception.Message);
        }
    }

    private static long RecordOffset(DbfHeader header, long fid)
    {
        if (fid < 0 || fid >= header.RecordCount)
            throw new GdbEditException($"Shapefile 记录 FID={fid} 不存在。");
        return header.HeaderLength + fid * header.RecordLength;
    }

    /// <summary>
    /// Header: record count at 4, header length at 8, record length at 10, language driver at 29,
    /// then 32-byte field descriptors up to 0x0D. Each record starts with the deletion flag, so the
    /// first field sits at offset 1.
    /// </summary>
    private static DbfHeader ReadHeader(Stream stream)
    {
        var head = new byte[32];
        stream.Position = 0;
        stream.ReadExactly(head);
        var recordCount = BitConverter.ToUInt32(head, 4);
        int headerLength = BitConverter.ToUInt16(head, 8);
        int recordLength = BitConverter.ToUInt16(head, 10);
        var fields = new List<DbfField>();
        var offset = 1;
        var descriptor = new byte[32];
        while (stream.Position + 32 <= headerLength)
        {
            stream.ReadExactly(descriptor, 0, 1);
            if (descriptor[0] == 0x0D) break;
            stream.ReadExactly(descriptor, 1, 31);
            var nameLength = Array.IndexOf(descriptor, (byte)0, 0, 11);
            var name = Encoding.ASCII.GetString(descriptor, 0, nameLength < 0 ? 11 : nameLength).Trim();
            var field = new DbfField(fields.Count, name, char.ToUpperInvariant((char)descriptor[11]), offset, descriptor[16], descriptor[17]);
            fields.Add(field);
            offset += field.Width;
        }
        return new DbfHeader(recordCount, headerLength, recordLength, head[29], fields);
    }

    /// <summary>
    /// Null is written the way shapelib writes it, which the native reader reads back as null:
    /// spaces for text, asterisks for numbers, zeros for dates and '?' for logicals. Text longer than
    /// its field is refused, or with cutText cut at a character boundary, as an export cuts it.
    /// </summary>
    private static byte[] FormatValue(DbfField field, string? value, Encoding encoding, bool cutText = false)
    {
        var text = value?.Trim() ?? string.Empty;
        var isNull = value is null || (field.Type != 'C' && text.Length == 0);
        string cell;
        switch (field.Type)
        {
            case 'N':
            case 'F':
                if (isNull) { cell = new string('*', field.Width); break; }
                cell = FormatNumber(field, text);
                break;
            case 'D':
                if (isNull) { cell = "00000000"; break; }
                if (!DateTime.TryParseExact(text, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                    && !DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                    throw new GdbEditException($"Shapefile 字段 [{field.Name}] 需要合法日期：{value}");
                cell = date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                break;
            case 'L':
                if (isNull) { cell = "?"; break; }
                cell = text.ToUpperInvariant() switch
                {
                    "1" or "T" or "TRUE" or "Y" or "YES" => "T",
                    "0" or "F" or "FALSE" or "N" or "NO" => "F",
                    _ => throw new GdbEditException($"Shapefile 字段 [{field.Name}] 需要布尔值：{value}")
                };
                break;
            default:
                var encoded = encoding.GetBytes(value ?? string.Empty);
                for (var length = Math.Min(value?.Length ?? 0, field.Width + 1); cutText && encoded.Length > field.Width; )
                    encoded = encoding.GetBytes(value![..(length -= char.IsLowSurrogate(value[length - 1]) ? 2 : 1)]);
                if (encoded.Length > field.Width)
                    throw new GdbEditException($"Shapefile 字段 [{field.Name}] 最多 {field.Width} 字节，值过长。");
                var padded = new byte[field.Width];
                padded.AsSpan().Fill((byte)' ');
                encoded.CopyTo(padded, 0);
                return padded;
        }
        if (cell.Length > field.Width)
            throw new GdbEditException($"Shapefile 字段 [{field.Name}] 宽度 {field.Width} 容不下值：{value}");
        return Encoding.ASCII.GetBytes(field.Type is 'N' or 'F' ? cell.PadLeft(field.Width) : cell.PadRight(field.Width));
    }

    private static string FormatNumber(DbfField field, string text)
    {
        const NumberStyles styles = NumberStyles.Float | NumberStyles.AllowThousands;
        var format = "F" + field.Decimals.ToString(CultureInfo.InvariantCulture);
        if (decimal.TryParse(text, styles, CultureInfo.InvariantCulture, out var number))
            return number.ToString(format, CultureInfo.InvariantCulture);
        if (double.TryParse(text, styles, CultureInfo.InvariantCulture, out var real) && double.IsFinite(real))
            return real.ToString(format, CultureInfo.InvariantCulture);
        throw new GdbEditException($"Shapefile 字段 [{field.Name}] 需要数值：{text}");
    }

    /// <summary>
    /// The .cpg wins over the language driver byte, as in GDAL. Without either, GDAL reads the DBF
    /// as ISO-8859-1.
    /// </summary>
    private static Encoding ResolveEncoding(string dbfPath, byte languageDriver)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var cpgPath = Path.ChangeExtension(dbfPath, ".cpg");
        if (File.Exists(cpgPath))
        {
            var cpg = File.ReadAllText(cpgPath).Trim();
            var encoding = EncodingFromCpg(cpg);
            if (encoding is not null) return encoding;
        }
        var codePage = languageDriver switch
        {
            0x01 => 437, 0x02 => 850, 0x03 => 1252, 0x04 => 10000, 0x08 => 865, 0x0A => 850,
            0x0B => 437, 0x0D => 437, 0x0E => 850, 0x0F => 437, 0x10 => 850, 0x11 => 437, 0x12 => 850,
            0x13 => 932, 0x14 => 850, 0x15 => 437, 0x16 => 850, 0x17 => 865, 0x18 => 437, 0x19 => 437,
            0x1A => 850, 0x1B => 437, 0x1C => 863, 0x1D => 850, 0x1F => 852, 0x22 => 852, 0x23 => 852,
            0x24 => 860, 0x25 => 850, 0x26 => 866, 0x37 => 850, 0x40 => 852, 0x4D => 936, 0x4E => 949,
            0x4F => 950, 0x50 => 874, 0x57 => 28591, 0x58 => 1252, 0x59 => 1252, 0x64 => 852, 0x65 => 866,
            0x66 => 865, 0x67 => 861, 0x6A => 737, 0x6B => 857, 0x6C => 863, 0x78 => 950, 0x79 => 949,
            0x7A => 936, 0x7B => 932, 0x7C => 874, 0x86 => 737, 0x87 => 852, 0x88 => 857, 0x96 => 10007, 0x97 => 10029, 0xC8 => 1250,
            0xC9 => 1251, 0xCA => 1254, 0xCB => 1253, 0xCC => 1257,
            _ => 28591
        };
        return Encoding.GetEncoding(codePage);
    }

    private static Encoding? EncodingFromCpg(string cpg)
    {
        var name = cpg.ToUpperInvariant();
        if (name.StartsWith("UTF-8", StringComparison.Ordinal) || name.StartsWith("UTF8", StringComparison.Ordinal)) return new UTF8Encoding(false);
        // "88591" and "8859-1" both mean ISO-8859-1; "ANSI 1252", "CP1252" and "1252" mean code page 1252.
        if (name.StartsWith("8859", StringComparison.Ordinal)) name = "ISO-8859-" + name[4..].TrimStart('-');
        else if (name.StartsWith("ANSI ", StringComparison.Ordinal)) name = name[5..].Trim();
        else if (name.StartsWith("CP", StringComparison.Ordinal) && name.Length > 2 && char.IsDigit(name[2])) name = name[2..];
        try
        {
            return int.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out var codePage)
                ? Encoding.GetEncoding(codePage)
                : Encoding.GetEncoding(name);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException)
        {
            return null;
        }
    }
}
