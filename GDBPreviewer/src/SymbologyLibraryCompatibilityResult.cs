/*
 * Pairs a compatibility status with its field issues, and derives a pass flag and a display label
 * from the status alone. A second record holds one boolean per compatibility scenario beside an
 * overall Passed flag.
 */
using GDBPreviewer.Abstractions;
using Microsoft.Win32;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Path = System.IO.Path;
using WinFormsDataFormats = System.Windows.Forms.DataFormats;
using WinFormsDataObject = System.Windows.Forms.DataObject;

namespace GdbSchemaParser;

internal sealed record SymbologyLibraryCompatibilityResult(
    SymbologyLibraryCompatibilityStatus Status,
    IReadOnlyList<SymbologyLibraryFieldIssue> FieldIssues)
{
    /// <summary>
    /// Only the Compatible status yields true. FieldIssues is never consulted, so a Compatible
    /// result that still lists issues reports true.
    /// </summary>
    internal bool IsCompatible => Status == SymbologyLibraryCompatibilityStatus.Compatible;

    /// <summary>
    /// The catch-all arm gives every status not listed here the unsupported-renderer label,
    /// including undefined enum values cast from integers.
    /// </summary>
    internal string ShortLabel =>
        Status switch
        {
            SymbologyLibraryCompatibilityStatus.Compatible => "可直接使用",
            SymbologyLibraryCompatibilityStatus.GeometryMismatch => "几何类型不匹配",
            SymbologyLibraryCompatibilityStatus.MissingField => "字段缺失",
            SymbologyLibraryCompatibilityStatus.AmbiguousField => "字段名称不唯一",
            SymbologyLibraryCompatibilityStatus.FieldTypeMismatch => "字段类型不匹配",
            SymbologyLibraryCompatibilityStatus.RendererMismatch => "符号系统类型不匹配",
            SymbologyLibraryCompatibilityStatus.BasisMismatch => "依据设置不匹配",
            _ => "渲染器不受支持"
        };
}

internal sealed record SymbologyLibraryCompatibilitySmokeResult(
    bool Passed,
    bool Compatible,
    bool MissingField,
    bool FieldTypeMismatch,
    bool GeometryMismatch,
    bool SingleSymbol,
    bool AllRendererDependencies,
    bool RendererMismatch,
    bool BasisMismatch,
    bool VisualDifferenceAllowed,
    bool StrictBasisAllRenderers);
