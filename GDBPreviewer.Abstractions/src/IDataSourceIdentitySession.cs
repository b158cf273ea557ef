/*
 * Exposes the descriptor that identifies an opened data source.
 */
using GDBPreviewer.Abstractions;

namespace GDBPreviewer.Abstractions;

public interface IDataSourceIdentitySession
{
    DataSourceDescriptor Descriptor { get; }
}
