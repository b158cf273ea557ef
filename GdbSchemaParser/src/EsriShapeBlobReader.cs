/*
 * Decodes Esri shape blobs into little-endian 2D WKB, and reads a blob's stored bounds so records
 * can be skipped before decoding. ToWkb reads the int32 type code at offset 0 and picks a builder;
 * polyline and polygon builders share ReadPartHeader for the part table and the start of the point
 * block. Z and M variants decode like their plain forms, because only X and Y are read. The two
 * Map methods translate either shape codes or the geometry-type enum into OgrGeomType.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;

namespace GdbSchemaParser;

/// <summary>
/// Decodes the uncompressed Esri shape blob written by ArcGIS into WKB for the pure-managed GDB reader.
/// Record layout (little-endian shapebuffer):
///   int32 shape_type; shape_code==0 -> empty shape; otherwise bounds & per-type payload per ESRI spec.
/// </summary>
static class EsriShapeBlobReader
{
    /// <summary>
    /// Each shape family uses a base code, the base plus 10 for Z and the base plus 20 for M, such
    /// as 1, 11 and 21 for points.
    /// </summary>
    private const int ShpNull = 0;
    private const int ShpPoint = 1;
    private const int ShpPointZ = 11;
    private const int ShpPointM = 21;
    private const int ShpPolyLine = 3;
    private const int ShpPolyLineZ = 13;
    private const int ShpPolyLineM = 23;
    private const int ShpPolygon = 5;
    private const int ShpPolygonZ = 15;
    private const int ShpPolygonM = 25;
    private const int ShpMultiPoint = 8;
    private const int ShpMultiPointZ = 18;
    private const int ShpMultiPointM = 28;

    /// <summary>
    /// Codes outside the listed families, including ShpNull, map to Unknown.
    /// </summary>
    public static GdbReadNative.OgrGeomType MapEsriToOgr(int esriShapeType) => esriShapeType switch
    {
        ShpPoint or ShpPointZ or ShpPointM => GdbReadNative.OgrGeomType.Point,
        ShpMultiPoint or ShpMultiPointZ or ShpMultiPointM => GdbReadNative.OgrGeomType.MultiPoint,
        ShpPolyLine or ShpPolyLineZ or ShpPolyLineM => GdbReadNative.OgrGeomType.MultiLineString,
        ShpPolygon or ShpPolygonZ or ShpPolygonM => GdbReadNative.OgrGeomType.Polygon,
        _ => GdbReadNative.OgrGeomType.Unknown
    };

    // Geodatabase item.Type is the esriGeometryType enum (1 point, 2 multipoint, 3 polyline, 4 polygon),
    // NOT the OGC/WKB code that GdbReadNative.OgrGeomType uses.
    public static GdbReadNative.OgrGeomType MapEsriGeometryTypeEnum(int esriGeometryType) => esriGeometryType switch
    {
        1 => GdbReadNative.OgrGeomType.Point,
        2 => GdbReadNative.OgrGeomType.MultiPoint,
        3 => GdbReadNative.OgrGeomType.MultiLineString,
        4 => GdbReadNative.OgrGeomType.Polygon,
        _ => GdbReadNative.OgrGeomType.Unknown
    };

    /// <summary>Best-effort bounding-box peek (xmin,ymin,xmax,ymax); false when unreadable or type 0.</summary>
    public static bool TryGetBounds(byte[]? blob, out double minX, out double minY, out double maxX, out double maxY)
    {
        // The outputs are zeroed first, so every false return leaves all four at 0.
        minX = minY = maxX = maxY = 0.0;
        if (blob is null || blob.Length < 4) return false;
        var type = BitConverter.ToInt32(blob, 0);
        switch (type)
        {
            case ShpPoint or ShpPointZ or ShpPointM:
                // A point needs the 4-byte type plus two 8-byte doubles, 20 bytes, and its box
                // collapses to that single coordinate.
                if (blob.Length < 20) return false;
                minX = maxX = BitConverter.ToDouble(blob, 4);
                minY = maxY = BitConverter.ToDouble(blob, 12);
                return true;
            default:
                // Polyline, polygon, multipoint: 4-doubles bbox at [4..36].
                if (type == ShpNull || blob.Length < 36) return false;
                // Any nonzero code that is not a point, including unrecognized ones, is read as a
                // 32-byte box at offsets 4, 12, 20 and 28 in the order minX, minY, maxX, maxY.
                minX = BitConverter.ToDouble(blob, 4);
                minY = BitConverter.ToDouble(blob, 12);
                maxX = BitConverter.ToDouble(blob, 20);
                maxY = BitConverter.ToDouble(blob, 28);
                return true;
        }
    }

    /// <summary>Quick window overlap using stored bounds (the pre-decode bbox short-circuit).</summary>
    public static bool Overlaps(byte[]? blob, double wMinX, double wMinY, double wMaxX, double wMaxY)
    {
        if (!TryGetBounds(blob, out double minX, out double minY, out double maxX, out double maxY))
            return false;
        // The test is inclusive, so touching edges count: a record with X from 0 to 10 overlaps a
        // window with X from 10 to 20. A blob whose bounds cannot be read never overlaps.
        return maxX >= wMinX && minX <= wMaxX && maxY >= wMinY && minY <= wMaxY;
    }

    public static byte[]? ToWkb(byte[]? blob)
    {
        // A null or too-short blob gives null, just as an empty ShpNull record does.
        if (blob is null || blob.Length < 4) return null;
        var type = BitConverter.ToInt32(blob, 0);
        try
        {
            // The point branch reads offsets 4 and 12 without a length check, so a truncated point
            // throws and is caught below.
            return type switch
            {
                ShpNull => null,
                ShpPoint or ShpPointZ or ShpPointM => BuildPoint(BitConverter.ToDouble(blob, 4), BitConverter.ToDouble(blob, 12)),
                ShpMultiPoint or ShpMultiPointZ or ShpMultiPointM => BuildMultiPoint(blob),
                ShpPolyLine or ShpPolyLineZ or ShpPolyLineM => BuildMultiLineString(blob),
                ShpPolygon or ShpPolygonZ or ShpPolygonM => BuildMultiPolygon(blob),
                _ => null
            };
        }
        catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException)
        {
            // Only out-of-range reads, including the part-count guard in ReadPartHeader, become
            // null; any other exception propagates.
            return null;
        }
    }

    // ----------------------------------------------------------------------
    // WKB builders (little-endian, ISO/OGC WKB 2D)
    // ----------------------------------------------------------------------

    private static byte[] BuildPoint(double x, double y)
    {
        // 1 + 4 + 16 = 21 bytes
        var wkb = new byte[21];
        // The stream wraps the fixed 21-byte array and cannot grow. The byte order flag, the type
        // and two doubles fill it exactly.
        using var ms = new MemoryStream(wkb);
        using var bw = new BinaryWriter(ms);
        bw.Write((byte)1);
        bw.Write((uint)GdbReadNative.OgrGeomType.Point);
        bw.Write(x);
        bw.Write(y);
        return wkb;
    }

    private static byte[] BuildMultiPoint(byte[] blob)
    {
        // blob: 4 type, 32 bbox, 4 numPoints, then numPoints * 16 bytes pairs at offset 40
        var numPoints = BitConverter.ToInt32(blob, 36);
        // The points start after 4 type bytes, 32 box bytes and 4 count bytes, which is 40.
        const int pointsOffset = 40;

        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        bw.Write((byte)1);
        bw.Write((uint)GdbReadNative.OgrGeomType.MultiPoint);
        // Each member is a full 21-byte point WKB, so the output is 9 + 21n bytes; three points
        // give 72.
        bw.Write((uint)numPoints);
        for (int i = 0; i < numPoints; i++)
        {
            // Point i sits at 40 + 16i. For i = 2, X is at 72 and Y is at 80.
            var px = BitConverter.ToDouble(blob, pointsOffset + i * 16);
            var py = BitConverter.ToDouble(blob, pointsOffset + i * 16 + 8);
            bw.Write((byte)1);
            bw.Write((uint)GdbReadNative.OgrGeomType.Point);
            bw.Write(px);
            bw.Write(py);
        }
        // ToArray returns only the bytes written, not the stream's spare capacity.
        return ms.ToArray();
    }

    /// <summary>Parses part-start offsets and the point-block base shared by polyline/polygon blobs.</summary>
    private static (int[] Parts, int NumPoints, int PointsOffset) ReadPartHeader(byte[] blob)
    {
        // blob: 4 type, 32 bbox, 4 numParts, 4 numPoints, then numParts * 4 offsets, then points
        var numParts = BitConverter.ToInt32(blob, 36);
        // numPoints is not checked here; point reads past the blob throw in the builders and ToWkb
        // turns that into null.
        var numPoints = BitConverter.ToInt32(blob, 40);
        const int partsOffset = 44;
        // This rejects a negative count or a part table that would run past the blob. A 60-byte
        // blob allows at most (60 - 44) / 4 = 4 parts.
        if (numParts < 0 || numParts > (blob.Length - partsOffset) / 4)
            throw new ArgumentOutOfRangeException(nameof(blob));
        // With 2 parts, the point block starts at 44 + 8 = 52.
        var pointsOffset = partsOffset + numParts * 4;
        var parts = new int[numParts];
        for (int p = 0; p < numParts; p++)
            parts[p] = BitConverter.ToInt32(blob, partsOffset + p * 4);
        return (parts, numPoints, pointsOffset);
    }

    private static byte[] BuildMultiLineString(byte[] blob)
    {
        var (parts, numPoints, pointsOffset) = ReadPartHeader(blob);

        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);

        bw.Write((byte)1);
        bw.Write((uint)GdbReadNative.OgrGeomType.MultiLineString);
        bw.Write((uint)parts.Length);

        for (int p = 0; p < parts.Length; p++)
        {
            int startIdx = parts[p];
            // Each part ends where the next begins, and the last part runs to numPoints. With
            // parts [0, 3] and 5 points, part 0 takes points 0 to 2 and part 1 takes points 3 and
            // 4.
            int endIdx = p + 1 < parts.Length ? parts[p + 1] : numPoints;
            // If offsets decrease, count becomes 0 and the loop below writes nothing, so the
            // written count always matches the points that follow.
            int count = Math.Max(0, endIdx - startIdx);
            bw.Write((byte)1);
            bw.Write((uint)GdbReadNative.OgrGeomType.LineString);
            bw.Write((uint)count);
            for (int i = startIdx; i < endIdx; i++)
            {
                // Point i is at pointsOffset + 16i: X is first, then Y 8 bytes later.
                bw.Write(BitConverter.ToDouble(blob, pointsOffset + i * 16));
                bw.Write(BitConverter.ToDouble(blob, pointsOffset + i * 16 + 8));
            }
        }
        return ms.ToArray();
    }

    private static byte[] BuildMultiPolygon(byte[] blob)
    {
        // Each part becomes its own polygon, so the member count equals the part count.
        var (parts, numPoints, pointsOffset) = ReadPartHeader(blob);

        // Esri polygon rings are simply emitted as polygons (no holes/ring nesting in OGC sense)
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);

        bw.Write((byte)1);
        bw.Write((uint)GdbReadNative.OgrGeomType.MultiPolygon);
        bw.Write((uint)parts.Length);

        for (int p = 0; p < parts.Length; p++)
        {
            int startIdx = parts[p];
            int endIdx = p + 1 < parts.Length ? parts[p + 1] : numPoints;
            int count = Math.Max(0, endIdx - startIdx);
            bw.Write((byte)1);
            bw.Write((uint)GdbReadNative.OgrGeomType.Polygon);
            // Each member is written as byte order, type, ring count, point count and then points.
            // Points are copied as stored, so a ring is closed only if the blob repeats its first
            // point.
            bw.Write((uint)1); // 1 ring
            bw.Write((uint)count);
            for (int i = startIdx; i < endIdx; i++)
            {
                bw.Write(BitConverter.ToDouble(blob, pointsOffset + i * 16));
                bw.Write(BitConverter.ToDouble(blob, pointsOffset + i * 16 + 8));
            }
        }
        // An empty part table still yields a valid MultiPolygon header with a count of 0.
        return ms.ToArray();
    }
}
