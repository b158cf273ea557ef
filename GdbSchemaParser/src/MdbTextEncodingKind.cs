/*
 * How a personal geodatabase text column is encoded. Unknown is zero: the default of a column and of
 * MdbTextCodec.Decode's preferred kind.
 */
namespace GdbSchemaParser;

internal enum MdbTextEncodingKind
{
    Unknown = 0,
    JetCompressedUnicode,
    Utf16Le,
    DatabaseCodePage,
    Gb18030,
    Utf8
}
