/*
 * Stand-in for the outside FileGDB.Core library (no registry serves it): the GDAL C API calls
 * behind FileGDB, Table and Cursor. GDAL's OpenFileGDB driver does the reading. The library is
 * imported as "gdal"; where that name does not load (Debian ships libgdal.so.32, and libgdal.so
 * only with libgdal-dev), the resolver tries the versioned file names.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace FileGDB.Core;

internal static class GdalNative
{
    private const string Lib = "gdal";
    internal const uint OfVector = 0x04;
    internal const int OftBinary = 8;

    private static readonly Lazy<bool> Registered = new(() =>
    {
        GDALAllRegister();
        return true;
    });

    static GdalNative() => NativeLibrary.SetDllImportResolver(typeof(GdalNative).Assembly, Resolve);

    /// <summary>
    /// Registers the GDAL drivers once per process; the static constructor has set the resolver
    /// before any import is bound.
    /// </summary>
    internal static void EnsureInitialized() => _ = Registered.Value;

    private static IntPtr Resolve(string name, Assembly assembly, DllImportSearchPath? searchPath)
    {
        if (name != Lib) return IntPtr.Zero;
        foreach (var candidate in new[] { Lib, "libgdal.so.32" })
        {
            if (NativeLibrary.TryLoad(candidate, assembly, searchPath, out var handle)) return handle;
        }
        return IntPtr.Zero;
    }

    internal static string LastError()
    {
        var message = Marshal.PtrToStringUTF8(CPLGetLastErrorMsg());
        return string.IsNullOrWhiteSpace(message) ? "GDAL 未返回错误信息" : message;
    }

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void GDALAllRegister();

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr GDALOpenEx(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        uint openFlags,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string?[] allowedDrivers,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string?[] openOptions,
        IntPtr siblingFiles);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void GDALClose(IntPtr dataset);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr GDALDatasetGetLayerByName(IntPtr dataset, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void CPLErrorReset();

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr CPLGetLastErrorMsg();

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr OGR_L_GetLayerDefn(IntPtr layer);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int OGR_L_SetAttributeFilter(IntPtr layer, [MarshalAs(UnmanagedType.LPUTF8Str)] string? where);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void OGR_L_ResetReading(IntPtr layer);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr OGR_L_GetNextFeature(IntPtr layer);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int OGR_FD_GetFieldCount(IntPtr featureDefn);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr OGR_FD_GetFieldDefn(IntPtr featureDefn, int index);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr OGR_Fld_GetNameRef(IntPtr fieldDefn);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int OGR_Fld_GetType(IntPtr fieldDefn);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void OGR_F_Destroy(IntPtr feature);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern long OGR_F_GetFID(IntPtr feature);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int OGR_F_IsFieldSetAndNotNull(IntPtr feature, int index);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr OGR_F_GetFieldAsString(IntPtr feature, int index);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr OGR_F_GetFieldAsBinary(IntPtr feature, int index, out int byteCount);
}
