/*
 * The session every module opens and every caller holds: all the segment contracts of one opened
 * data source, disposed as a whole.
 */
namespace GDBPreviewer.Abstractions;

public interface IDataSourceSession : IDataSourceIdentitySession, IDataSourceCatalogSession, IDataSourceReadSession,
    IDataSourcePreviewSession, IDataSourceAttributeSession, IDataSourceExportSession, IDisposable
{
}
