/*
 * Defines a colour scheme record: identity, name, family and colour list.
 */
using System.Collections.Generic;

namespace GdbSchemaParser;

internal sealed record SymbologyColorSchemeDefinition(string Id, string Name, SymbologyColorSchemeFamily Family, IReadOnlyList<string> Colors, int MatrixSize = 0);
