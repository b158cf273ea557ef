/*
 * Stand-in for the outside FileGDB.Core library (no registry serves it): a forward cursor over the
 * rows of a Table. It holds the current OGR feature until the next Step or until the table is
 * disposed. Binary fields come back as byte[], all other fields as the OGR string form, and NULL
 * or unset fields as null.
 */
using System.Runtime.InteropServices;

namespace FileGDB.Core;

public interface IRowValues
{
    object? GetValue(int fieldIndex);
}

public sealed class Cursor : IRowValues
{
    private readonly Table _table;
    private IntPtr _feature;
    private bool _ended;

    internal Cursor(Table table) => _table = table;

    /// <summary>
    /// Moves to the next row; false at the end.
    /// </summary>
    public bool Step()
    {
        Release();
        if (_ended) return false;
        var layer = _table.Layer;
        ObjectDisposedException.ThrowIf(layer == IntPtr.Zero, _table);
        _feature = GdalNative.OGR_L_GetNextFeature(layer);
        _ended = _feature == IntPtr.Zero;
        return !_ended;
    }

    public long OID => GdalNative.OGR_F_GetFID(Current());

    public object? GetValue(int fieldIndex)
    {
        var feature = Current();
        if (fieldIndex < 0 || fieldIndex >= _table.Fields.Count)
            throw new ArgumentOutOfRangeException(nameof(fieldIndex));
        if (GdalNative.OGR_F_IsFieldSetAndNotNull(feature, fieldIndex) == 0) return null;
        if (_table.Fields[fieldIndex].OgrType == GdalNative.OftBinary)
        {
            var data = GdalNative.OGR_F_GetFieldAsBinary(feature, fieldIndex, out var length);
            var bytes = new byte[length];
            if (length > 0) Marshal.Copy(data, bytes, 0, length);
            return bytes;
        }
        return Marshal.PtrToStringUTF8(GdalNative.OGR_F_GetFieldAsString(feature, fieldIndex)) ?? string.Empty;
    }

    private IntPtr Current() => _feature != IntPtr.Zero ? _feature : throw new InvalidOperationException("游标当前没有行。");

    internal void Release()
    {
        if (_feature == IntPtr.Zero) return;
        GdalNative.OGR_F_Destroy(_feature);
        _feature = IntPtr.Zero;
    }
}
