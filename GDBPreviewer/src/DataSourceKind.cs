/*
 * Lists the three source kinds: file geodatabase, shapefile and personal geodatabase.
 */
namespace GdbSchemaParser;

public enum DataSourceKind
{
    FileGdb,
    Shapefile,
    PersonalGdbMdb
}
