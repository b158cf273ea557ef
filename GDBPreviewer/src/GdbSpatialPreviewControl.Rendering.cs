/*
 * Declares two private enums for the rendering code. One lists the stages a render passes through,
 * from idle and loading to completed, degraded or failed. The other lists the kinds of geometry
 * frame, such as full, overview, viewport, inspection or selection.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using GDBPreviewer.Abstractions;
using Microsoft.Win32;

namespace GdbSchemaParser;

public partial class GdbSpatialPreviewControl
{
    private enum RenderStage
    {
        Idle,
        Loading,
        Overview,
        Rasterizing,
        Refining,
        Interaction,
        Completed,
        Degraded,
        Failed,
        CompleteWithLimitations,
        Projecting,
        Ready,
        Complete = Completed
    }

    private enum GeometryFrameKind
    {
        Full,
        Overview,
        Viewport,
        LazyViewport,
        Inspection,
        Selection,
        NativeExtent,
        Layer = Full,
        Detail = LazyViewport
    }
}
