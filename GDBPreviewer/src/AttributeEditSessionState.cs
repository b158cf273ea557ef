namespace GdbSchemaParser;

internal enum AttributeEditSessionState
{
    Clean,
    Dirty,
    Invalid,
    Saving,
    Conflict,
    Unknown
}
