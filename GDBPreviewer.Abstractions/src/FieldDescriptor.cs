/*
 * Positional field description; Schema is not a constructor argument, so it stays null unless set
 * through an initializer.
 */
namespace GDBPreviewer.Abstractions;

public sealed record FieldDescriptor(
    int Index,
    string Name,
    string Alias,
    int NativeType)
{
    public FieldSchemaDescriptor? Schema { get; init; }
}
