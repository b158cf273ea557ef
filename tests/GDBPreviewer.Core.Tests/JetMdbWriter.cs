/*
 * Test helper: writes a small but real Jet 4 (.mdb) personal geodatabase, since no served tool
 * writes Jet files. Page 0 is the header (its RC4-masked block included), page 1 holds the usage
 * maps, MSysObjects' table definition sits at page 2 and the other definitions follow; data and
 * LVAL pages come after. Long values are written inline (small), on one LVAL page, or along a
 * chain of LVAL pages. No indexes are written. Rows use the Jet 4 layout that mdbtools also reads.
 */
using System.Buffers.Binary;
using System.Text;

namespace GDBPreviewer.Core.Tests;

/// <summary>
/// Collects tables through chained Table calls; Save then lays out every page in memory and writes
/// the file in one pass at the end.
/// </summary>
internal sealed class JetMdbWriter
{
    /// <summary>
    /// Jet column type codes stored in each column entry. Short, Long, Double and Date are
    /// fixed-width; Text, Ole and Memo go in a row's variable area.
    /// </summary>
    internal const byte Short = 3, Long = 4, Double = 7, Date = 8, Text = 10, Ole = 11, Memo = 12;
    /// <summary>
    /// Every page, the header included, has this size. Pages are written in list order, so a page's
    /// list index is its page number.
    /// </summary>
    private const int PageSize = 4096;
    /// <summary>
    /// Memo and OLE values up to this many bytes are kept inside the row instead of on LVAL pages.
    /// </summary>
    private const int InlineLimit = 64;

    /// <summary>
    /// Tables are kept in the order added. Their definitions follow MSysObjects, so table i's
    /// definition lands on page 3 + i.
    /// </summary>
    private readonly List<(string Name, (string Name, byte Type)[] Columns, object?[][] Rows)> _tables = new();

    internal const string Wgs84Wkt =
        "GEOGCS[\"GCS_WGS_1984\",DATUM[\"D_WGS_1984\",SPHEROID[\"WGS_1984\",6378137.0,298.257223563]]," +
        "PRIMEM[\"Greenwich\",0.0],UNIT[\"Degree\",0.0174532925199433]]";

    /// <summary>
    /// 132 repeats of a 16-character string give 2112 characters, which is 4224 bytes in UTF-16.
    /// That exceeds the 4080-byte single LVAL row, so Points row 1's NOTE is written as a chain.
    /// </summary>
    internal static readonly string LongNote = string.Concat(Enumerable.Repeat("memo-0123456789 ", 132));

    /// <summary>
    /// Points (OBJECTID, SHAPE, NAME, COUNT, VALUE, OBSERVED, NOTE), Lines (OBJECTID, SHAPE, NAME,
    /// SURVEYED) and Polygons (OBJECTID, SHAPE, NAME, AREA_CODE), registered in GDB_GeomColumns
    /// with SRID 1 (WGS 84) in GDB_SpatialRefs.
    /// </summary>
    internal static void WritePersonalGdb(string path)
    {
        var points = new[] { (0.5, 0.5), (3.0, 1.0), (1.0, 4.0) };
        var line1 = new[] { new[] { (0.0, 0.0), (2.0, 1.0), (4.0, 0.0) } };
        var line2 = new[] { new[] { (1.0, 2.0), (1.0, 3.0) }, new[] { (2.0, 2.0), (3.0, 3.0) } };
        var square = new[] { new[] { (10.0, 10.0), (10.0, 12.0), (12.0, 12.0), (12.0, 10.0), (10.0, 10.0) } };
        // Row values follow column order. A null leaves that column's bit clear in the row's null
        // mask.
        var writer = new JetMdbWriter()
            .Table("GDB_SpatialRefs", new[] { ("SRID", Long), ("SRTEXT", Memo) }, new object?[] { 1, Wgs84Wkt })
            .Table("GDB_GeomColumns",
                new[]
                {
                    ("TableName", Text), ("FieldName", Text), ("ShapeType", Long), ("ExtentLeft", Double),
                    ("ExtentBottom", Double), ("ExtentRight", Double), ("ExtentTop", Double), ("SRID", Long),
                },
                new object?[] { "Points", "SHAPE", 1, 0.5, 0.5, 3.0, 4.0, 1 },
                new object?[] { "Lines", "SHAPE", 3, 0.0, 0.0, 4.0, 3.0, 1 },
                new object?[] { "Polygons", "SHAPE", 4, 10.0, 10.0, 12.0, 12.0, 1 })
            .Table("Points",
                new[]
                {
                    ("OBJECTID", Long), ("SHAPE", Ole), ("NAME", Text), ("COUNT", Long), ("VALUE", Double),
                    ("OBSERVED", Date), ("NOTE", Memo),
                },
                new object?[] { 1, PointBlob(points[0]), "Zürich 北京", 7, 2.5, new DateTime(2024, 3, 1, 10, 20, 30), LongNote },
                new object?[] { 2, PointBlob(points[1]), "plain", null, -1.25, new DateTime(2023, 12, 31, 23, 59, 59), "short" },
                new object?[] { 3, PointBlob(points[2]), null, 42, null, null, null })
            .Table("Lines", new[] { ("OBJECTID", Long), ("SHAPE", Ole), ("NAME", Text), ("SURVEYED", Date) },
                new object?[] { 1, PartsBlob(3, line1), "河流", new DateTime(2023, 12, 31, 0, 0, 0, 250) },
                new object?[] { 2, PartsBlob(3, line2), "two parts", null })
            .Table("Polygons", new[] { ("OBJECTID", Long), ("SHAPE", Ole), ("NAME", Text), ("AREA_CODE", Short) },
                new object?[] { 1, PartsBlob(5, square), "Café", 12 });
        writer.Save(path);
    }

    internal JetMdbWriter Table(string name, (string Name, byte Type)[] columns, params object?[][] rows)
    {
        // Only stores the arrays; nothing is packed until Save.
        _tables.Add((name, columns, rows));
        return this;
    }

    // ------------------------- Esri shape blobs -------------------------

    internal static byte[] PointBlob((double X, double Y) p)
    {
        // 20 bytes: shape type 1 as Int32, then X and Y as doubles, all little-endian.
        var blob = new byte[20];
        BinaryPrimitives.WriteInt32LittleEndian(blob, 1);
        BinaryPrimitives.WriteDoubleLittleEndian(blob.AsSpan(4), p.X);
        BinaryPrimitives.WriteDoubleLittleEndian(blob.AsSpan(12), p.Y);
        return blob;
    }

    /// <summary>Polyline (3) or polygon (5): type, box, part and point counts, part starts, points.</summary>
    internal static byte[] PartsBlob(int shapeType, (double X, double Y)[][] parts)
    {
        // Points of all parts are flattened in order, and each part start is an index into this
        // flat list.
        var all = parts.SelectMany(p => p).ToArray();
        // 44-byte head (type 4, box 32, part count 4, point count 4), then 4 bytes per part start
        // and 16 per point. Example: line2's two 2-point parts give 44 + 8 + 64 = 116 bytes.
        var blob = new byte[44 + parts.Length * 4 + all.Length * 16];
        var s = blob.AsSpan();
        BinaryPrimitives.WriteInt32LittleEndian(s, shapeType);
        // The box is min X, min Y, max X, max Y over every point; Enumerable.Min throws if there
        // are no points at all.
        BinaryPrimitives.WriteDoubleLittleEndian(s[4..], all.Min(p => p.X));
        BinaryPrimitives.WriteDoubleLittleEndian(s[12..], all.Min(p => p.Y));
        BinaryPrimitives.WriteDoubleLittleEndian(s[20..], all.Max(p => p.X));
        BinaryPrimitives.WriteDoubleLittleEndian(s[28..], all.Max(p => p.Y));
        BinaryPrimitives.WriteInt32LittleEndian(s[36..], parts.Length);
        BinaryPrimitives.WriteInt32LittleEndian(s[40..], all.Length);
        // start adds up the lengths of earlier parts, so for line2 the starts are 0 and 2.
        for (int i = 0, start = 0; i < parts.Length; start += parts[i].Length, i++)
            BinaryPrimitives.WriteInt32LittleEndian(s[(44 + i * 4)..], start);
        var at = 44 + parts.Length * 4;
        foreach (var (x, y) in all)
        {
            BinaryPrimitives.WriteDoubleLittleEndian(s[at..], x);
            BinaryPrimitives.WriteDoubleLittleEndian(s[(at + 8)..], y);
            at += 16;
        }
        return blob;
    }

    // ------------------------- Jet 4 file -------------------------

    internal void Save(string path)
    {
        // Page 0 is the header, and page 1 is a data page that later receives the usage-map rows
        // of every table.
        var pages = new List<byte[]> { HeaderPage(), DataPage(0) };
        // MSysObjects is placed first so its definition sits on page 2; its rows are filled in
        // below, once every table name is known.
        var all = new List<(string Name, (string Name, byte Type)[] Columns, object?[][] Rows)>
        {
            ("MSysObjects", new[] { ("Id", Long), ("Name", Text), ("Type", Short), ("Flags", Long), ("LvProp", Ole) }, Array.Empty<object?[]>()),
        };
        all.AddRange(_tables);
        // One blank definition page is reserved per table before any data or LVAL page is
        // appended, so entry i's definition is page 2 + i; each blank is replaced at the end of
        // its loop pass.
        for (var i = 0; i < all.Count; i++)
            pages.Add(new byte[PageSize]);
        // There is one MSysObjects row per table, itself included, with Id set to that table's
        // definition page 2 + i; only MSysObjects gets the extra flags value.
        all[0] = all[0] with
        {
            Rows = all.Select((t, i) => new object?[] { 2 + i, t.Name, 1, i == 0 ? unchecked((int)0x80000002) : 0, null }).ToArray(),
        };

        for (var i = 0; i < all.Count; i++)
        {
            var (name, columns, rows) = all[i];
            var tdefPage = 2 + i;
            var dataPages = new List<int>();
            foreach (var row in rows)
            {
                // PackRow may append LVAL pages for long values, so data pages and LVAL pages
                // interleave in the list.
                var bytes = PackRow(columns, row, pages);
                // A new data page is started when there is none yet, or when the row plus its
                // 2-byte offset entry exceeds the current page's free space.
                if (dataPages.Count == 0 || FreeSpace(pages[dataPages[^1]]) < bytes.Length + 2)
                {
                    pages.Add(DataPage(tdefPage));
                    dataPages.Add(pages.Count - 1);
                }
                AddRow(pages[dataPages[^1]], bytes);
            }

            var first = dataPages.Count > 0 ? dataPages[0] : 0;
            // Usage map: byte 0 left zero, bytes 1..4 the first data page, then one bit per page
            // counted from it. Example: data pages 5 and 7 give first = 5 and one bitmap byte
            // 0b101.
            var map = new byte[5 + (dataPages.Count > 0 ? (dataPages[^1] - first) / 8 + 1 : 0)];
            BinaryPrimitives.WriteInt32LittleEndian(map.AsSpan(1), first);
            foreach (var page in dataPages)
                map[5 + (page - first) / 8] |= (byte)(1 << ((page - first) % 8));
            // The full map becomes the used-page map and its 5-byte head alone the free-page map,
            // both stored as rows on page 1; AddRow returns their row numbers.
            var usedMap = AddRow(pages[1], map);
            var freeMap = AddRow(pages[1], map[..5]);
            // Map pointers put page 1 above the low byte and the row number in it, the same page
            // << 8 | row form as the LVAL pointers.
            pages[tdefPage] = TableDefinition(columns, rows.Length, i == 0, (1 << 8) | usedMap, (1 << 8) | freeMap);
        }

        // Pages go out in list order, so each page's file offset is its index times PageSize.
        using var file = File.Create(path);
        foreach (var page in pages)
            file.Write(page);
    }

    private static byte[] HeaderPage()
    {
        var page = new byte[PageSize];
        page[1] = 0x01;
        Encoding.ASCII.GetBytes("Standard Jet DB").CopyTo(page, 4);
        page[0x14] = 1; // Jet 4
        BinaryPrimitives.WriteInt16LittleEndian(page.AsSpan(0x3C), 1252); // code page
        BinaryPrimitives.WriteInt16LittleEndian(page.AsSpan(0x6E), 0x0409); // sort order
        // Bytes 0x18..0x97 are stored masked with RC4 under the fixed key C7 DA 39 6B.
        var s = Enumerable.Range(0, 256).Select(v => (byte)v).ToArray();
        byte[] key = { 0xC7, 0xDA, 0x39, 0x6B };
        // Key scheduling over the 4-byte key, repeated every four bytes.
        for (int i = 0, j = 0; i < 256; i++)
        {
            j = (j + s[i] + key[i % 4]) & 0xFF;
            (s[i], s[j]) = (s[j], s[i]);
        }
        // Generates 128 keystream bytes and XORs them into 0x18..0x97 in place. The code page at
        // 0x3C and the sort order at 0x6E fall inside that range, so they are stored masked.
        for (int n = 0, i = 0, j = 0; n < 128; n++)
        {
            i = (i + 1) & 0xFF;
            j = (j + s[i]) & 0xFF;
            (s[i], s[j]) = (s[j], s[i]);
            page[0x18 + n] ^= s[(s[i] + s[j]) & 0xFF];
        }
        return page;
    }

    /// <summary>Data page (tdef &gt; 0) or LVAL page (tdef &lt; 0): type, free space, owner, row count.</summary>
    private static byte[] DataPage(int tdefPage)
    {
        var page = new byte[PageSize];
        // Byte 0 holds the page type. A negative tdef makes this an LVAL page tagged with its
        // ASCII marker instead of an owning page number.
        page[0] = 0x01;
        page[1] = 0x01;
        if (tdefPage < 0)
            Encoding.ASCII.GetBytes("LVAL").CopyTo(page, 4);
        else
            BinaryPrimitives.WriteInt32LittleEndian(page.AsSpan(4), tdefPage);
        // Free space starts as the page minus its 14-byte header, 4082 bytes.
        BinaryPrimitives.WriteInt16LittleEndian(page.AsSpan(2), (short)(PageSize - 14));
        return page;
    }

    /// <summary>
    /// Reads the free-space field that AddRow keeps current.
    /// </summary>
    private static int FreeSpace(byte[] page) => BinaryPrimitives.ReadInt16LittleEndian(page.AsSpan(2));

    /// <summary>Rows fill the page from its end; the offset table grows after the 14-byte header.</summary>
    private static int AddRow(byte[] page, byte[] row)
    {
        // The row count lives at offset 12, and row n's 2-byte offset entry is at 14 + 2n.
        var count = BinaryPrimitives.ReadUInt16LittleEndian(page.AsSpan(12));
        // Rows are packed downward, so a new row ends where the previous one starts; & 0x1FFF
        // drops flag bits above the offset. Example: on an empty page a 100-byte row starts at
        // 3996.
        var end = count == 0 ? PageSize : BinaryPrimitives.ReadUInt16LittleEndian(page.AsSpan(14 + (count - 1) * 2)) & 0x1FFF;
        var start = end - row.Length;
        // The row must not overlap the offset table once that table grows by one entry.
        if (start < 14 + (count + 1) * 2)
            throw new InvalidOperationException("row does not fit the page");
        row.CopyTo(page, start);
        BinaryPrimitives.WriteUInt16LittleEndian(page.AsSpan(14 + count * 2), (ushort)start);
        BinaryPrimitives.WriteUInt16LittleEndian(page.AsSpan(12), (ushort)(count + 1));
        // Free space is the gap between the end of the offset table and the lowest row.
        BinaryPrimitives.WriteInt16LittleEndian(page.AsSpan(2), (short)(start - 14 - (count + 1) * 2));
        // Returns the row's index on the page, which callers put in the low byte of page pointers.
        return count;
    }

    /// <summary>
    /// Bytes each fixed type takes in a row; variable types and unknown codes give 0.
    /// </summary>
    private static int FixedSize(byte type) => type switch { Short => 2, Long => 4, Double or Date => 8, _ => 0 };

    /// <summary>
    /// Any code other than Text, Ole and Memo counts as fixed.
    /// </summary>
    private static bool IsFixed(byte type) => type is not (Text or Ole or Memo);

    /// <summary>
    /// Column count, fixed data, variable data, end-of-data offset, variable offsets (last first),
    /// variable count, null mask (bit set = not null).
    /// </summary>
    private static byte[] PackRow((string Name, byte Type)[] columns, object?[] values, List<byte[]> pages)
    {
        var row = new MemoryStream();
        var w = new BinaryWriter(row);
        // Fixed columns are written in column order, matching the fixedOffset running sum in
        // TableDefinition.
        w.Write((short)columns.Length);
        for (var i = 0; i < columns.Length; i++)
        {
            if (!IsFixed(columns[i].Type))
                continue;
            var v = values[i];
            switch (columns[i].Type)
            {
                // A null fixed value is written as zero, and only the null mask tells it apart.
                case Short: w.Write(Convert.ToInt16(v ?? 0)); break;
                case Long: w.Write(Convert.ToInt32(v ?? 0)); break;
                case Double: w.Write(Convert.ToDouble(v ?? 0.0)); break;
                // Dates are stored as OLE Automation day numbers, as returned by ToOADate.
                case Date: w.Write(v is DateTime d ? d.ToOADate() : 0.0); break;
            }
        }

        var offsets = new List<short>();
        for (var i = 0; i < columns.Length; i++)
        {
            if (IsFixed(columns[i].Type))
                continue;
            // Each variable column's offset is recorded even when the value is null, so a null
            // column has zero length: its offset equals the next one.
            offsets.Add((short)row.Position);
            var v = values[i];
            if (v is null)
                continue;
            // Strings are stored as UTF-16 and byte arrays as they are. Text goes in directly,
            // while Memo and OLE get LongValue's header.
            var bytes = v as byte[] ?? Encoding.Unicode.GetBytes((string)v);
            w.Write(columns[i].Type == Text ? bytes : LongValue(bytes, pages));
        }
        // Writes the end-of-variable-data offset, then the offsets in reverse column order, then
        // their count. All offsets count from the row start, the leading column count included.
        w.Write((short)row.Position);
        for (var i = offsets.Count - 1; i >= 0; i--)
            w.Write(offsets[i]);
        w.Write((short)offsets.Count);
        // One bit per column, set when the value is not null; the seven Points columns fit in one
        // byte.
        var mask = new byte[(columns.Length + 7) / 8];
        for (var i = 0; i < columns.Length; i++)
        {
            if (values[i] is not null)
                mask[i / 8] |= (byte)(1 << (i % 8));
        }
        w.Write(mask);
        return row.ToArray();
    }

    /// <summary>12-byte memo/OLE header: inline (0x80), one LVAL row (0x40) or a chain of LVAL rows.</summary>
    private static byte[] LongValue(byte[] data, List<byte[]> pages)
    {
        var header = new byte[12];
        // Inline form: a flag bit with the length in the low bits of the 12-byte header, followed
        // by the data itself.
        if (data.Length <= InlineLimit)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(header, 0x80000000 | (uint)data.Length);
            return header.Concat(data).ToArray();
        }

        // single is the largest row an empty LVAL page takes (4096 - 14 header - 2 offset entry =
        // 4080). Chain rows spend 4 bytes on the next pointer, leaving 4076 bytes of data.
        const int single = PageSize - 16, chunk = PageSize - 20;
        if (data.Length <= single)
        {
            pages.Add(DataPage(-1));
            AddRow(pages[^1], data);
            BinaryPrimitives.WriteUInt32LittleEndian(header, 0x40000000 | (uint)data.Length);
            // The pointer is page << 8 with row 0, since the LVAL page was just made and holds
            // only this row.
            BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), (pages.Count - 1) << 8);
            return header;
        }

        // Ceiling division: the 4224-byte LongNote gives 2 parts, of 4076 and 148 data bytes.
        var count = (data.Length + chunk - 1) / chunk;
        var firstPage = pages.Count;
        for (var c = 0; c < count; c++)
        {
            var part = new byte[4 + Math.Min(chunk, data.Length - c * chunk)];
            // Every part but the last points at the next LVAL page, which this loop appends next,
            // so the chain runs over consecutive pages; the last part keeps a zero pointer.
            if (c + 1 < count)
                BinaryPrimitives.WriteInt32LittleEndian(part, (firstPage + c + 1) << 8);
            data.AsSpan(c * chunk, part.Length - 4).CopyTo(part.AsSpan(4));
            pages.Add(DataPage(-1));
            AddRow(pages[^1], part);
        }
        // With no flag bits, the bare length marks a chain starting at firstPage.
        BinaryPrimitives.WriteUInt32LittleEndian(header, (uint)data.Length);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), firstPage << 8);
        return header;
    }

    /// <summary>One-page TDEF: 63-byte header, 25-byte column entries, UTF-16 names, 2-byte trailer.</summary>
    private static byte[] TableDefinition((string Name, byte Type)[] columns, int rowCount, bool system,
        int usedMapPointer, int freeMapPointer)
    {
        var page = new byte[PageSize];
        var s = page.AsSpan();
        page[0] = 0x02;
        page[1] = 0x01;
        page[12] = 0x59;
        page[13] = 0x06;
        BinaryPrimitives.WriteInt32LittleEndian(s[16..], rowCount);
        BinaryPrimitives.WriteInt32LittleEndian(s[20..], rowCount);
        page[24] = 1;
        // A different byte marks MSysObjects' definition as a system table.
        page[40] = system ? (byte)0x53 : (byte)0x4E;
        var varCount = columns.Count(c => !IsFixed(c.Type));
        // Column count, variable column count, then column count again; the usage-map pointers at
        // 55 and 59 close the 63-byte header.
        BinaryPrimitives.WriteInt16LittleEndian(s[41..], (short)columns.Length);
        BinaryPrimitives.WriteInt16LittleEndian(s[43..], (short)varCount);
        BinaryPrimitives.WriteInt16LittleEndian(s[45..], (short)columns.Length);
        BinaryPrimitives.WriteInt32LittleEndian(s[55..], usedMapPointer);
        BinaryPrimitives.WriteInt32LittleEndian(s[59..], freeMapPointer);

        // at walks the 25-byte column entries from 63, and fixedOffset sums fixed sizes to match
        // PackRow. Example: Points' fixed columns OBJECTID, COUNT, VALUE and OBSERVED sit at 0, 4,
        // 8 and 16.
        int at = 63, fixedOffset = 0, varIndex = 0;
        for (var i = 0; i < columns.Length; i++, at += 25)
        {
            var type = columns[i].Type;
            page[at] = type;
            BinaryPrimitives.WriteInt16LittleEndian(s[(at + 5)..], (short)i);
            // Variable columns are numbered 0, 1, … in column order, the same order in which
            // PackRow writes their offsets.
            BinaryPrimitives.WriteInt16LittleEndian(s[(at + 7)..], (short)(IsFixed(type) ? 0 : varIndex++));
            BinaryPrimitives.WriteInt16LittleEndian(s[(at + 9)..], (short)i);
            // Text and Memo columns get the same collation value the header uses as sort order.
            if (type is Text or Memo)
                BinaryPrimitives.WriteInt16LittleEndian(s[(at + 11)..], 0x0409);
            // The flag byte tells fixed from variable columns; a leading OBJECTID gets one more
            // bit.
            page[at + 15] = (byte)(IsFixed(type) ? 0x03 : 0x02);
            if (i == 0 && columns[i].Name == "OBJECTID")
                page[at + 15] |= 0x04;
            BinaryPrimitives.WriteInt16LittleEndian(s[(at + 21)..], (short)(IsFixed(type) ? fixedOffset : 0));
            // Text declares a 510-byte maximum; Memo and OLE give 0.
            BinaryPrimitives.WriteInt16LittleEndian(s[(at + 23)..], (short)(type == Text ? 510 : FixedSize(type)));
            fixedOffset += FixedSize(type);
        }
        // Names follow all column entries, each as a 2-byte length and then UTF-16 bytes.
        foreach (var (name, _) in columns)
        {
            var bytes = Encoding.Unicode.GetBytes(name);
            BinaryPrimitives.WriteInt16LittleEndian(s[at..], (short)bytes.Length);
            bytes.CopyTo(page, at + 2);
            at += 2 + bytes.Length;
        }
        page[at] = page[at + 1] = 0xFF;
        // Offset 8 records how many bytes the definition uses, through the two-byte trailer.
        BinaryPrimitives.WriteInt32LittleEndian(s[8..], at + 2);
        return page;
    }
}
