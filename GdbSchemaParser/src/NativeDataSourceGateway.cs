/*
 * Static entry points that pass each call straight to NativeDataSourceSession, either to build a
 * session or to recover a shapefile transaction.
 */
namespace GdbSchemaParser;

using GDBPreviewer.Abstractions;

public static class NativeDataSourceGateway {
    /// <summary>
    /// Every call builds a new session, and nothing is cached between calls.
    /// </summary>
    public static IDataSourceSession Open(string path, PreviewerDataSourceKind kind) {
        return new NativeDataSourceSession(path, kind);
    }

    public static IDataSourceSession Open(string path) {
        return Open(path, NativeDataSourceSession.GuessKind(path));
    }

    public static void RecoverPendingShapefileTransaction(string path) {
        NativeDataSourceSession.RecoverPendingShapefileTransaction(path, null);
    }
}
