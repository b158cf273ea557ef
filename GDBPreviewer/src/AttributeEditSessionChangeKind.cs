namespace GdbSchemaParser;

internal enum AttributeEditSessionChangeKind
{
    Staged,
    Restored,
    Discarded,
    Committed,
    StateChanged
}
