/*
 * Holds one preset field's compatibility result: expected type, status, match count, optional
 * native type.
 */
namespace GdbSchemaParser;

internal sealed record SymbologyLibraryFieldIssue(
    string FieldName,
    PrestyleFieldType ExpectedType,
    SymbologyLibraryCompatibilityStatus Status,
    int MatchCount,
    int? ActualNativeType);
