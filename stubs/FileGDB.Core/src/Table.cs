/*
 * Stand-in for the outside FileGDB.Core library (no registry serves it): a table is one OGR layer
 * of the open dataset. Fields lists the attribute fields in OGR order (the OBJECTID and geometry
 * columns are not fields; OBJECTID is Cursor.OID), and that order is the GetValue index.
 */
using System.Runtime.InteropServices;

namespace FileGDB.Core;

public sealed class Field
{
    internal Field(string name, int ogrType)
    {
        Name = name;
        OgrType = ogrType;
    }

    public string Name { get; }

    internal int OgrType { get; }
}

public sealed class Table : IDisposable
{
    // Keeps the dataset reachable while the layer handle is in use.
    private readonly FileGDB _owner;
    private IntPtr _layer;
    private readonly List<Cursor> _cursors = new();

    internal Table(FileGDB owner, IntPtr layer)
    {
        _owner = owner;
        _layer = layer;
        var definition = GdalNative.OGR_L_GetLayerDefn(layer);
        var count = GdalNative.OGR_FD_GetFieldCount(definition);
        var fields = new Field[count];
        for (var i = 0; i < count; i++)
        {
            var field = GdalNative.OGR_FD_GetFieldDefn(definition, i);
            fields[i] = new Field(Marshal.PtrToStringUTF8(GdalNative.OGR_Fld_GetNameRef(field)) ?? string.Empty, GdalNative.OGR_Fld_GetType(field));
        }
        Fields = fields;
    }

    public IReadOnlyList<Field> Fields { get; }

    /// <summary>
    /// Starts a new pass over the rows in table order; a non-empty where clause filters them.
    /// A new pass moves the layer's read position, so earlier cursors of this table stop being
    /// meaningful.
    /// </summary>
    public Cursor ReadRows(string whereClause = "")
    {
        ObjectDisposedException.ThrowIf(_layer == IntPtr.Zero, this);
        if (GdalNative.OGR_L_SetAttributeFilter(_layer, string.IsNullOrWhiteSpace(whereClause) ? null : whereClause) != 0)
            throw new InvalidOperationException("无效的查询条件：" + whereClause + "（" + GdalNative.LastError() + "）");
        GdalNative.OGR_L_ResetReading(_layer);
        var cursor = new Cursor(this);
        _cursors.Add(cursor);
        return cursor;
    }

    internal IntPtr Layer => _layer;

    public void Dispose()
    {
        if (_layer == IntPtr.Zero) return;
        foreach (var cursor in _cursors) cursor.Release();
        _cursors.Clear();
        GdalNative.OGR_L_SetAttributeFilter(_layer, null);
        _layer = IntPtr.Zero;
        GC.KeepAlive(_owner);
    }
}
