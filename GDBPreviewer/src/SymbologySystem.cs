/*
 * The one place the map, the layout and the main window ask for a layer's styling. A layer is
 * identified by its physical identity; its document comes from the per-layer assignment store under
 * SymbologyPaths.Root, or, when none is stored or it cannot be read, is a single symbol built from
 * the global defaults for the layer's geometry. The map also gets composite fingerprints and
 * resolved styles from here, and the legends get their patch bitmaps.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GDBPreviewer.Abstractions;

namespace GdbSchemaParser;

internal static class SymbologySystem
{
    private static readonly object Gate = new();
    private static SymbologyAssignmentStoreV2? s_store;
    private static string? s_storeRoot;

    /// <summary>
    /// One store per storage root, so its memory snapshots are reused until the root moves.
    /// </summary>
    private static SymbologyAssignmentStoreV2 Store
    {
        get
        {
            string root = SymbologyPaths.Root;
            lock (Gate)
            {
                if (s_store is null || !string.Equals(s_storeRoot, root, StringComparison.OrdinalIgnoreCase))
                {
                    s_store = new SymbologyAssignmentStoreV2(root);
                    s_storeRoot = root;
                }

                return s_store;
            }
        }
    }

    internal static string Identity(LayerActivationEventArgs layer) => LayerActivationIdentity.BuildPhysical(layer);

    /// <summary>
    /// Point and multipoint layers take point symbols, polylines line symbols and polygons polygon
    /// symbols. The preview kind is asked first, then the catalogued geometry type; anything else
    /// is treated as polygon.
    /// </summary>
    internal static SymbolGeometryKind GeometryOf(LayerActivationEventArgs layer)
        => SymbolGeometry(layer.PreviewGeometryKind) ?? SymbolGeometry(layer.GeometryType) ?? SymbolGeometryKind.Polygon;

    private static SymbolGeometryKind? SymbolGeometry(PreviewerGeometryKind kind) => kind switch
    {
        PreviewerGeometryKind.Point or PreviewerGeometryKind.Multipoint => SymbolGeometryKind.Point,
        PreviewerGeometryKind.Polyline => SymbolGeometryKind.Line,
        PreviewerGeometryKind.Polygon => SymbolGeometryKind.Polygon,
        _ => null
    };

    /// <summary>
    /// explicitDefinition is true only when a stored assignment was loaded (directly, after
    /// migration or from its backup); a missing, corrupt or incompatible one gives the default.
    /// </summary>
    internal static PrestyleDocument ResolveDocument(LayerActivationEventArgs layer, out bool explicitDefinition)
    {
        ArgumentNullException.ThrowIfNull(layer);
        SymbolGeometryKind geometry = GeometryOf(layer);
        SymbologyAssignmentLoadResult loaded = Store.Load(Identity(layer), geometry);
        if (loaded.Assignment is { } assignment)
        {
            explicitDefinition = true;
            return new PrestyleDocument
            {
                Name = assignment.LayerName,
                Geometry = assignment.Geometry,
                Renderer = assignment.Renderer
            };
        }

        explicitDefinition = false;
        return DefaultDocument(geometry, layer.LayerName);
    }

    internal static SymbolDefinition Resolve(LayerActivationEventArgs layer, out bool explicitDefinition)
        => RepresentativeSymbol(ResolveDocument(layer, out explicitDefinition).Renderer, GeometryOf(layer));

    /// <summary>
    /// The first symbol of the renderer with that geometry, copied; a renderer without one, such as
    /// a chart, gives the global default.
    /// </summary>
    internal static SymbolDefinition RepresentativeSymbol(PrestyleRendererDefinition renderer, SymbolGeometryKind geometry)
        => PrestyleSymbolTraversal.Enumerate(renderer).FirstOrDefault(symbol => symbol.Geometry == geometry)?.Clone()
           ?? SymbologyDefaults.Default(geometry);

    internal static PrestyleDocument DefaultDocument(SymbolGeometryKind geometry, string name) => new()
    {
        Name = name ?? string.Empty,
        Geometry = geometry,
        Renderer = new SingleSymbolRendererDefinition { Symbol = SymbologyDefaults.Default(geometry) }
    };

    /// <summary>
    /// Validates and stores the document as the layer's assignment, replacing any earlier one.
    /// </summary>
    internal static void SaveDocument(string identity, string layerName, PrestyleDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        document.Validate();
        Store.Save(new LayerSymbologyAssignmentV2
        {
            LayerIdentity = identity,
            LayerName = layerName ?? string.Empty,
            Geometry = document.Geometry,
            Renderer = document.Renderer
        });
    }

    /// <summary>
    /// Joins each layer's identity with the render fingerprint of its document, so any drawing
    /// change in any layer gives a new value. No layers give an empty string.
    /// </summary>
    internal static string CompositeFingerprint(IReadOnlyList<LayerActivationEventArgs>? layers)
        => layers is null
            ? string.Empty
            : string.Join(";", layers.Select(layer => Identity(layer) + "=" + ResolveDocument(layer, out _).RenderFingerprint()));

    /// <summary>
    /// One resolved representative style per layer, in layer order; index i belongs to layer i.
    /// </summary>
    internal static ResolvedSymbolStyle[] CaptureStyles(IReadOnlyList<LayerActivationEventArgs>? layers)
        => layers?.Select(layer => Resolve(layer, out _).Resolve()).ToArray() ?? [];

    /// <summary>
    /// Renderers other than the single symbol pick a style per feature from its attributes, which
    /// the native frame cannot do.
    /// </summary>
    internal static bool RequiresManagedFeatureRenderer(LayerActivationEventArgs layer)
        => ResolveDocument(layer, out _).Renderer is not SingleSymbolRendererDefinition;

    /// <summary>
    /// A layer id outside the captured styles falls back to the global default of the feature's
    /// geometry.
    /// </summary>
    internal static ResolvedSymbolStyle StyleAt(ResolvedSymbolStyle[] styles, int layerId, SymbolGeometryKind fallback)
        => (uint)layerId < (uint)styles.Length ? styles[layerId] : SymbologyDefaults.Default(fallback).Resolve();

    /// <summary>
    /// A 32×20 patch rendered at 192 DPI (64×40 pixels, premultiplied BGRA).
    /// </summary>
    internal static BitmapSource CreateLegendBitmap(SymbolDefinition symbol)
        => PrestylePreviewRenderer.RenderSymbol(symbol, 32, 20, 192);

    internal static ImageSource CreateLegendColorBitmap(string hex)
    {
        RasterPaint paint = RasterPaint.FromHex(hex, 1);
        var visual = new DrawingVisual();
        using (DrawingContext drawing = visual.RenderOpen())
        {
            drawing.DrawRoundedRectangle(SymbolDrawingFactory.SolidBrush(paint), new Pen(Theme.Border, 1),
                new System.Windows.Rect(2.5, 2.5, 27, 15), 2, 2);
        }

        var bitmap = new RenderTargetBitmap(64, 40, 192, 192, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    internal static string CreateLegendBitmapBase64(SymbolDefinition symbol)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(CreateLegendBitmap(symbol)));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return Convert.ToBase64String(stream.ToArray());
    }

    /// <summary>
    /// A layer legend shows the document's representative symbol.
    /// </summary>
    internal static string CreateLegendBitmapBase64(PrestyleDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        return CreateLegendBitmapBase64(RepresentativeSymbol(document.Renderer, document.Geometry));
    }
}
