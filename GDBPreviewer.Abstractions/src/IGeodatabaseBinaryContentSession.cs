namespace GDBPreviewer.Abstractions;

/// <summary>
/// Safe high-level operations for Geodatabase BLOB fields. This is intentionally separate from
/// schema editing and from general table data retrieval: it answers whether native binary pairs
/// were copied completely, without requiring callers to choose between inline BLOB transfer and
/// external part files.
/// </summary>
public interface IGeodatabaseBinaryContentSession
{
    /// <summary>
    /// Computes a stable content digest of every logical row for one binary field. The comparison
    /// is independent of physical storage and row order, and includes row identity and null state.
    /// </summary>
    string ComputeBinaryFieldDigest(
        string nativeTableName,
        string fieldName,
        CancellationToken cancellationToken = default);
}
