/*
 * Builds an .xlsx workbook by hand: a zip package holding the content-types list, the package and
 * workbook relationship parts, a fixed stylesheet, and one worksheet filled from a DataTable.
 * Write creates each part in turn. Every part goes through its own XmlWriter, which must be
 * disposed before the next entry is created, because a ZipArchive in create mode keeps only one
 * entry open at a time. Part paths and relationship ids are hard-coded and refer to each other, so
 * renaming one means changing all of them. Cells pick one of the two cell formats from WriteStyles
 * by index: 0 for numbers, 1 for text.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;
using GDBPreviewer.Abstractions;

namespace GdbSchemaParser;

/// <summary>
/// Writes Excel workbooks directly as OpenXML.
/// </summary>
internal static class ExcelWorkbookWriter
{
    private const string SpreadsheetNamespace = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private const string PackageRelationshipNamespace = "http://schemas.openxmlformats.org/package/2006/relationships";
    private const string OfficeRelationshipNamespace = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    /// <summary>
    /// File.Create truncates any existing file at filePath. The zip's central directory is written
    /// only when the archive is disposed at the end of this method. The return value is the number
    /// of data rows written, not counting the header. If cancelled, that count can be smaller than
    /// the table's row count, but the workbook is still complete and valid.
    /// </summary>
    internal static long Write(System.Data.DataTable table, string filePath, IReadOnlyList<string> headers, ProgressController? progress = null, CancellationToken cancellationToken = default)
    {
        using var stream = File.Create(filePath);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: false);
        WriteContentTypes(archive);
        WritePackageRelationships(archive);
        WriteWorkbook(archive);
        WriteWorkbookRelationships(archive);
        WriteStyles(archive);
        return WriteWorksheet(archive, table, headers, progress, cancellationToken);
    }

    private static XmlWriter CreateXmlEntry(ZipArchive archive, string path)
    {
        var entry = archive.CreateEntry(path, CompressionLevel.Optimal);
        // The output has no byte-order mark. CloseOutput makes disposing the writer also close the
        // entry stream, which is what frees the archive to create the next entry.
        return XmlWriter.Create(entry.Open(), new XmlWriterSettings
        {
            Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
            Indent = false,
            CloseOutput = true
        });
    }

    private static void WriteContentTypes(ZipArchive archive)
    {
        // Default entries cover every .rels and .xml part by extension. The overrides give the
        // three spreadsheet parts their specific types, and their paths must match the entry names
        // used by the other writers.
        using var xml = CreateXmlEntry(archive, "[Content_Types].xml");
        xml.WriteStartDocument();
        xml.WriteStartElement("Types", "http://schemas.openxmlformats.org/package/2006/content-types");
        WriteDefault(xml, "rels", "application/vnd.openxmlformats-package.relationships+xml");
        WriteDefault(xml, "xml", "application/xml");
        WriteOverride(xml, "/xl/workbook.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml");
        WriteOverride(xml, "/xl/worksheets/sheet1.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml");
        WriteOverride(xml, "/xl/styles.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml");
        xml.WriteEndElement();
    }

    private static void WriteDefault(XmlWriter xml, string extension, string contentType)
    {
        xml.WriteStartElement("Default");
        xml.WriteAttributeString("Extension", extension);
        xml.WriteAttributeString("ContentType", contentType);
        xml.WriteEndElement();
    }

    private static void WriteOverride(XmlWriter xml, string partName, string contentType)
    {
        xml.WriteStartElement("Override");
        xml.WriteAttributeString("PartName", partName);
        xml.WriteAttributeString("ContentType", contentType);
        xml.WriteEndElement();
    }

    private static void WritePackageRelationships(ZipArchive archive)
    {
        using var xml = CreateXmlEntry(archive, "_rels/.rels");
        xml.WriteStartDocument();
        xml.WriteStartElement("Relationships", PackageRelationshipNamespace);
        // rId1 here only needs to be unique within this package-level part. It points the package
        // at the workbook.
        WriteRelationship(xml, "rId1", $"{OfficeRelationshipNamespace}/officeDocument", "xl/workbook.xml");
        xml.WriteEndElement();
    }

    private static void WriteWorkbook(ZipArchive archive)
    {
        using var xml = CreateXmlEntry(archive, "xl/workbook.xml");
        xml.WriteStartDocument();
        xml.WriteStartElement("workbook", SpreadsheetNamespace);
        // Declares the r prefix up front so the r:id attribute on the sheet element reuses it
        // instead of emitting its own namespace declaration.
        xml.WriteAttributeString("xmlns", "r", null, OfficeRelationshipNamespace);
        xml.WriteStartElement("sheets", SpreadsheetNamespace);
        xml.WriteStartElement("sheet", SpreadsheetNamespace);
        xml.WriteAttributeString("name", "属性表");
        xml.WriteAttributeString("sheetId", "1");
        // This r:id must match the rId1 in xl/_rels/workbook.xml.rels, which resolves to
        // sheet1.xml.
        xml.WriteAttributeString("r", "id", OfficeRelationshipNamespace, "rId1");
        xml.WriteEndElement();
        xml.WriteEndElement();
        xml.WriteEndElement();
    }

    private static void WriteWorkbookRelationships(ZipArchive archive)
    {
        using var xml = CreateXmlEntry(archive, "xl/_rels/workbook.xml.rels");
        xml.WriteStartDocument();
        xml.WriteStartElement("Relationships", PackageRelationshipNamespace);
        WriteRelationship(xml, "rId1", $"{OfficeRelationshipNamespace}/worksheet", "worksheets/sheet1.xml");
        // Targets are relative to the xl folder, so styles.xml resolves to xl/styles.xml.
        WriteRelationship(xml, "rId2", $"{OfficeRelationshipNamespace}/styles", "styles.xml");
        xml.WriteEndElement();
    }

    private static void WriteRelationship(XmlWriter xml, string id, string type, string target)
    {
        xml.WriteStartElement("Relationship");
        xml.WriteAttributeString("Id", id);
        xml.WriteAttributeString("Type", type);
        xml.WriteAttributeString("Target", target);
        xml.WriteEndElement();
    }

    /// <summary>
    /// Every count attribute is hard-coded and must equal the number of child elements written
    /// after it. The cellXfs order is significant: index 0 is the plain format used for number
    /// cells, and index 1 is the format with applyNumberFormat used for text cells.
    /// </summary>
    private static void WriteStyles(ZipArchive archive)
    {
        using var xml = CreateXmlEntry(archive, "xl/styles.xml");
        xml.WriteStartDocument();
        xml.WriteStartElement("styleSheet", SpreadsheetNamespace);
        WriteSingletonCollection(xml, "fonts", "font");
        xml.WriteStartElement("fills", SpreadsheetNamespace);
        // Two fills are written, none and gray125, at indices 0 and 1. Every xf only refers to
        // fill 0.
        xml.WriteAttributeString("count", "2");
        WritePatternFill(xml, "none");
        WritePatternFill(xml, "gray125");
        xml.WriteEndElement();
        WriteSingletonCollection(xml, "borders", "border");
        xml.WriteStartElement("cellStyleXfs", SpreadsheetNamespace);
        xml.WriteAttributeString("count", "1");
        WriteXf(xml, 0, false);
        xml.WriteEndElement();
        xml.WriteStartElement("cellXfs", SpreadsheetNamespace);
        xml.WriteAttributeString("count", "2");
        WriteXf(xml, 0, false);
        WriteXf(xml, 49, true);
        xml.WriteEndElement();
        xml.WriteStartElement("cellStyles", SpreadsheetNamespace);
        xml.WriteAttributeString("count", "1");
        xml.WriteStartElement("cellStyle", SpreadsheetNamespace);
        xml.WriteAttributeString("name", "Normal");
        xml.WriteAttributeString("xfId", "0");
        xml.WriteAttributeString("builtinId", "0");
        xml.WriteEndElement();
        xml.WriteEndElement();
        xml.WriteEndElement();
    }

    /// <summary>
    /// Writes a collection that holds one empty child, for example fonts with a single font. That
    /// child is the index 0 that every xf refers to.
    /// </summary>
    private static void WriteSingletonCollection(XmlWriter xml, string collection, string item)
    {
        xml.WriteStartElement(collection, SpreadsheetNamespace);
        xml.WriteAttributeString("count", "1");
        xml.WriteStartElement(item, SpreadsheetNamespace);
        xml.WriteEndElement();
        xml.WriteEndElement();
    }

    private static void WritePatternFill(XmlWriter xml, string patternType)
    {
        xml.WriteStartElement("fill", SpreadsheetNamespace);
        xml.WriteStartElement("patternFill", SpreadsheetNamespace);
        xml.WriteAttributeString("patternType", patternType);
        xml.WriteEndElement();
        xml.WriteEndElement();
    }

    /// <summary>
    /// Font, fill, border and parent style are always 0. The numFmtId given here only takes effect
    /// in a cell format when applyNumberFormat is also written.
    /// </summary>
    private static void WriteXf(XmlWriter xml, int numberFormatId, bool applyNumberFormat)
    {
        xml.WriteStartElement("xf", SpreadsheetNamespace);
        xml.WriteAttributeString("numFmtId", numberFormatId.ToString(CultureInfo.InvariantCulture));
        xml.WriteAttributeString("fontId", "0");
        xml.WriteAttributeString("fillId", "0");
        xml.WriteAttributeString("borderId", "0");
        xml.WriteAttributeString("xfId", "0");
        if (applyNumberFormat)
        {
            xml.WriteAttributeString("applyNumberFormat", "1");
        }
        xml.WriteEndElement();
    }

    private static long WriteWorksheet(ZipArchive archive, System.Data.DataTable table, IReadOnlyList<string> headers, ProgressController? progress, CancellationToken cancellationToken)
    {
        using var xml = CreateXmlEntry(archive, "xl/worksheets/sheet1.xml");
        xml.WriteStartDocument();
        xml.WriteStartElement("worksheet", SpreadsheetNamespace);
        xml.WriteStartElement("sheetData", SpreadsheetNamespace);

        // The header row is always row 1 and every header cell is text. Its width follows the
        // header count, not the table's column count.
        WriteRow(xml, 1, headers.Select(value => ((object?)value, true)).ToArray());

        long rowsWritten = 0;
        int totalRows = table.Rows.Count;
        foreach (System.Data.DataRow row in table.Rows)
        {
            // Cancellation is checked before each row, from either the token or the controller.
            // Breaking out still closes sheetData and the worksheet, so the rows written so far
            // form a valid sheet.
            if (cancellationToken.IsCancellationRequested || progress?.IsCancellationRequested == true)
            {
                break;
            }

            var values = new (object? Value, bool Text)[table.Columns.Count];
            for (int column = 0; column < table.Columns.Count; column++)
            {
                object? value = row[column];
                // The text flag is decided per cell, because IsTextColumn also looks at the
                // runtime value as well as the column type.
                values[column] = (value, IsTextColumn(table.Columns[column], value));
            }

            // Data rows start at row 2, right after the header. The checked cast throws
            // OverflowException instead of wrapping if the count ever exceeds int range.
            WriteRow(xml, checked((int)rowsWritten + 2), values);
            rowsWritten++;
            // Progress is reported only at multiples of 1,000. For example, 2,500 rows produce
            // reports at 1,000 and 2,000, and nothing for the last 500.
            if (progress is not null && rowsWritten % 1_000 == 0)
            {
                progress.Report((int)Math.Min(int.MaxValue, rowsWritten), totalRows, $"正在写入第 {rowsWritten:N0} / {totalRows:N0} 行...");
            }
        }

        xml.WriteEndElement();
        xml.WriteEndElement();
        return rowsWritten;
    }

    private static bool IsTextColumn(System.Data.DataColumn column, object? value)
    {
        // String columns are always text. String, Guid, DateTime, DateTimeOffset and byte[] values
        // are text even in an object-typed column. Everything else, including bool, goes down the
        // numeric path.
        return column.DataType == typeof(string)
            || value is string or Guid or DateTime or DateTimeOffset or byte[];
    }

    private static void WriteRow(XmlWriter xml, int rowIndex, IReadOnlyList<(object? Value, bool Text)> values)
    {
        xml.WriteStartElement("row", SpreadsheetNamespace);
        // Each row and each cell carry an explicit reference, so no gaps are implied even when
        // values are empty.
        xml.WriteAttributeString("r", rowIndex.ToString(CultureInfo.InvariantCulture));
        for (int column = 0; column < values.Count; column++)
        {
            WriteCell(xml, CellReference(column, rowIndex), values[column].Value, values[column].Text);
        }
        xml.WriteEndElement();
    }

    private static void WriteCell(XmlWriter xml, string reference, object? value, bool text)
    {
        xml.WriteStartElement("c", SpreadsheetNamespace);
        xml.WriteAttributeString("r", reference);
        // Null and DBNull produce an empty cell element with only its reference, with no type or
        // style.
        if (value is null or DBNull)
        {
            xml.WriteEndElement();
            return;
        }

        if (text)
        {
            xml.WriteAttributeString("s", "1");
            // Inline strings avoid a shared-strings part, which is why the content types and
            // relationships list none. xml:space="preserve" keeps leading and trailing spaces in
            // the value.
            xml.WriteAttributeString("t", "inlineStr");
            xml.WriteStartElement("is", SpreadsheetNamespace);
            xml.WriteStartElement("t", SpreadsheetNamespace);
            xml.WriteAttributeString("xml", "space", null, "preserve");
            xml.WriteString(ToText(value));
            xml.WriteEndElement();
            xml.WriteEndElement();
        }
        else
        {
            // Number cells use cell format 0 and store their value in v as an invariant-culture
            // string.
            xml.WriteAttributeString("s", "0");
            xml.WriteAttributeString("t", "n");
            xml.WriteElementString("v", SpreadsheetNamespace, ToNumber(value));
        }

        xml.WriteEndElement();
    }

    private static string ToText(object value)
    {
        return value switch
        {
            byte[] bytes => Convert.ToBase64String(bytes),
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture) ?? string.Empty,
            _ => value.ToString() ?? string.Empty
        };
    }

    private static string ToNumber(object value)
    {
        return value switch
        {
            bool boolean => boolean ? "1" : "0",
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture) ?? "0",
            _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "0"
        };
    }

    private static string CellReference(int columnIndex, int rowIndex)
    {
        // Converts to bijective base 26, where column 0 is A. For column index 27: value 28
        // becomes 27 after the decrement, giving letter B (27 % 26 = 1) and then 27 / 26 = 1. The
        // next pass gives 0 and letter A, so the reference is "AB" followed by the row number.
        int value = columnIndex + 1;
        // Eight letters are enough for any non-negative int column index. Letters fill from the
        // end of the span, and the result is sliced from the cursor.
        Span<char> letters = stackalloc char[8];
        int cursor = letters.Length;
        while (value > 0)
        {
            value--;
            letters[--cursor] = (char)('A' + value % 26);
            value /= 26;
        }

        return new string(letters[cursor..]) + rowIndex.ToString(CultureInfo.InvariantCulture);
    }
}
