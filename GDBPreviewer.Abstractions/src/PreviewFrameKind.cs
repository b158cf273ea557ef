/*
 * Kinds of preview frame, with fixed integer values.
 */
namespace GDBPreviewer.Abstractions;

/// <summary>
/// Overview is zero, so a default-initialized value is Overview.
/// </summary>
public enum PreviewFrameKind
{
    Overview = 0,
    Viewport = 1,
    Pick = 2,
    ViewportDetail = Viewport
}
