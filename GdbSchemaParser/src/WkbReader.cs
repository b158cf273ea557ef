/*
 * Reads WKB into plain vertex lists: points, line parts and polygon rings. Both byte orders, types
 * 1-7 in their 2D, ISO Z/M/ZM and EWKB-flag forms; extra ordinates are dropped and collections may
 * nest. Null, short, malformed or unknown input gives null.
 */
using System.Buffers.Binary;

namespace GdbSchemaParser;

internal static class WkbReader
{
    /// <summary>
    /// Vertices from every part are collected flat: each polygon of a multipolygon adds its rings
    /// to Rings and each line of a multilinestring adds to Lines, with no record of which part they
    /// came from.
    /// </summary>
    internal sealed class Geometry
    {
        public List<(double x, double y)> Points = new();
        public List<List<(double x, double y)>> Lines = new();
        public List<List<(double x, double y)>> Rings = new();
    }

    internal static Geometry? Parse(byte[]? wkb)
    {
        // Five bytes is the smallest header: one byte-order byte and a four-byte type.
        if (wkb == null || wkb.Length < 5) return null;
        var geometry = new Geometry();
        int offset = 0;
        try
        {
            // Bounds failures below throw ArgumentOutOfRangeException and are turned into null
            // here; a false from ReadGeometry also gives null, even if some vertices were already
            // added.
            return ReadGeometry(wkb, ref offset, geometry, 0) ? geometry : null;
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    private static bool ReadGeometry(byte[] wkb, ref int offset, Geometry geometry, int depth)
    {
        // The depth cap of 32 stops deeply nested collections from recursing without limit.
        if (depth > 32 || offset + 5 > wkb.Length) return false;
        bool little = wkb[offset] == 1;
        // The byte-order byte must be 0 (big-endian) or 1 (little-endian); any other value is
        // malformed.
        if (wkb[offset] > 1) return false;
        offset++;
        uint rawType = ReadUInt32(wkb, ref offset, little);
        bool hasZ = (rawType & 0x80000000u) != 0;
        bool hasM = (rawType & 0x40000000u) != 0;
        // The mask clears the top four flag bits, so an EWKB type like 0x80000002 becomes 2 with
        // hasZ set.
        uint type = rawType & 0x0FFFFFFFu;
        // ISO codes are folded into the same flags: 3002 gives LineString with Z and M (dims 4),
        // and 1003 gives Polygon with Z (dims 3).
        if (type >= 3000) { hasZ = hasM = true; type -= 3000; }
        else if (type >= 2000) { hasM = true; type -= 2000; }
        else if (type >= 1000) { hasZ = true; type -= 1000; }
        int dims = 2 + (hasZ ? 1 : 0) + (hasM ? 1 : 0);

        switch (type)
        {
            case 1:
                geometry.Points.Add(ReadPoint(wkb, ref offset, little, dims));
                return true;
            case 2:
                geometry.Lines.Add(ReadPoints(wkb, ref offset, little, dims));
                return true;
            case 3:
                uint rings = ReadCount(wkb, ref offset, little);
                for (uint i = 0; i < rings; i++) geometry.Rings.Add(ReadPoints(wkb, ref offset, little, dims));
                return true;
            case 4:
            case 5:
            case 6:
            case 7:
                // Types 4 to 7 hold a count of complete WKB geometries, each with its own
                // byte-order byte and type, so they are read by recursion.
                uint parts = ReadCount(wkb, ref offset, little);
                for (uint i = 0; i < parts; i++)
                {
                    if (!ReadGeometry(wkb, ref offset, geometry, depth + 1)) return false;
                }
                return true;
            default:
                return false;
        }
    }

    private static List<(double x, double y)> ReadPoints(byte[] wkb, ref int offset, bool little, int dims)
    {
        uint count = ReadCount(wkb, ref offset, little);
        // Checking before allocating keeps a huge count from reserving a huge list; the long
        // product cannot overflow.
        if ((long)count * dims * 8 > wkb.Length - offset) throw new ArgumentOutOfRangeException(nameof(wkb));
        var points = new List<(double x, double y)>((int)count);
        for (uint i = 0; i < count; i++) points.Add(ReadPoint(wkb, ref offset, little, dims));
        return points;
    }

    private static (double x, double y) ReadPoint(byte[] wkb, ref int offset, bool little, int dims)
    {
        // Only x and y are decoded; advancing by dims times 8 skips any Z and M ordinates.
        if (offset + dims * 8 > wkb.Length) throw new ArgumentOutOfRangeException(nameof(wkb));
        var span = wkb.AsSpan(offset);
        double x = little ? BinaryPrimitives.ReadDoubleLittleEndian(span) : BinaryPrimitives.ReadDoubleBigEndian(span);
        double y = little ? BinaryPrimitives.ReadDoubleLittleEndian(span[8..]) : BinaryPrimitives.ReadDoubleBigEndian(span[8..]);
        offset += dims * 8;
        return (x, y);
    }

    private static uint ReadCount(byte[] wkb, ref int offset, bool little)
    {
        uint count = ReadUInt32(wkb, ref offset, little);
        // A count larger than the bytes left cannot be satisfied, since every element takes at
        // least one byte.
        if (count > (uint)(wkb.Length - offset)) throw new ArgumentOutOfRangeException(nameof(wkb));
        return count;
    }

    private static uint ReadUInt32(byte[] wkb, ref int offset, bool little)
    {
        if (offset + 4 > wkb.Length) throw new ArgumentOutOfRangeException(nameof(wkb));
        var span = wkb.AsSpan(offset, 4);
        offset += 4;
        return little ? BinaryPrimitives.ReadUInt32LittleEndian(span) : BinaryPrimitives.ReadUInt32BigEndian(span);
    }
}
