/*
 * Stand-in for the outside FileGDB.Core library (no registry serves it), with only the members
 * GDBPreviewer.Modules.FileGdb calls. A FileGDB is a read-only GDAL dataset opened with the
 * OpenFileGDB driver and LIST_ALL_TABLES=YES, so the GDB_* system tables can be opened by name.
 */
namespace FileGDB.Core;

public sealed class FileGDB : IDisposable
{
    private IntPtr _dataset;

    private FileGDB(IntPtr dataset) => _dataset = dataset;

    /// <summary>
    /// Opens a .gdb folder read-only; throws when GDAL cannot open it as a file geodatabase.
    /// </summary>
    public static FileGDB Open(string gdbDirectoryPath)
    {
        GdalNative.EnsureInitialized();
        GdalNative.CPLErrorReset();
        var dataset = GdalNative.GDALOpenEx(gdbDirectoryPath, GdalNative.OfVector,
            ["OpenFileGDB", null], ["LIST_ALL_TABLES=YES", null], IntPtr.Zero);
        if (dataset == IntPtr.Zero)
            throw new IOException("无法打开文件地理数据库：" + gdbDirectoryPath + "（" + GdalNative.LastError() + "）");
        return new FileGDB(dataset);
    }

    /// <summary>
    /// Opens a table or feature class by name; throws when it does not exist.
    /// </summary>
    public Table OpenTable(string tableName)
    {
        ObjectDisposedException.ThrowIf(_dataset == IntPtr.Zero, this);
        var layer = GdalNative.GDALDatasetGetLayerByName(_dataset, tableName);
        if (layer == IntPtr.Zero)
            throw new InvalidOperationException("文件地理数据库中不存在表：" + tableName);
        return new Table(this, layer);
    }

    public void Dispose()
    {
        if (_dataset == IntPtr.Zero) return;
        GdalNative.GDALClose(_dataset);
        _dataset = IntPtr.Zero;
    }
}
