/*
 * Runs a pass/fail self-check of the styling module and reports the outcome as a Result of
 * booleans. Run builds nine sample documents, one per renderer type, and round-trips each through
 * PrestyleSerializer. It then feeds in older JSON shapes and checks how they migrate, compares
 * render, legend and document fingerprints after targeted edits, and checks classification
 * arithmetic against worked numbers. The helper methods evaluate compiled renderers and draw into
 * small FastBitmapRenderer buffers, then read single pixels to confirm that fills, hatches,
 * gradients and dashes landed where the geometry puts them.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Media.Imaging;

namespace GdbSchemaParser;

/// <summary>
/// Every check builds its own documents or bitmaps, so the only state shared between checks is the
/// documents list passed down from Run.
/// </summary>
internal static class PrestyleSmoke {
    /// <summary>
    /// Passed is the AND of every check plus a count of nine documents; the other Result fields
    /// expose a subset so a failure can be narrowed down.
    /// </summary>
    internal static Result Run() {
        var documents = CreateDocuments();
        var round = true;
        var stable = true;
        // A document passes only if the renderer keeps its concrete type and the decoded
        // fingerprint equals the original one after the round trip.
        foreach (var document in documents) {
            var encoded = PrestyleSerializer.Serialize(document);
            var decoded = PrestyleSerializer.Deserialize(encoded);
            round &= decoded.Renderer.GetType() == document.Renderer.GetType();
            stable &= decoded.Fingerprint() == document.Fingerprint();
        }

        // Older flat-symbol JSON inside a schemaVersion 2 prestyle wrapper; after reading, both
        // the document and every symbol found by the traversal are expected to report
        // SchemaVersion 1.
        var legacy = PrestyleSerializer.Deserialize("{\"format\":\"gdbpreviewer.prestyle\",\"schemaVersion\":2,\"name\":\"legacy\",\"geometry\":\"point\",\"renderer\":{\"rendererType\":\"singleSymbol\",\"symbol\":{\"schemaVersion\":1,\"geometry\":\"point\",\"color\":\"#2F80ED\",\"opacity\":1,\"size\":8,\"width\":1.5,\"fillVisible\":true,\"fillColor\":\"#4A90D9\",\"fillOpacity\":0.35,\"outlineVisible\":true,\"outlineColor\":\"#2F6EA5\",\"outlineOpacity\":1,\"outlineWidth\":1}}}"u8);
        // Re-serializing shows the format name that is written now; the Contains probes expect
        // indented output with a space after each colon, so a change to writer formatting would
        // fail them.
        var migratedJson = Encoding.UTF8.GetString(PrestyleSerializer.Serialize(legacy));
        var v5Migration = legacy.SchemaVersion == 1 &&
            PrestyleSymbolTraversal.Enumerate(legacy.Renderer).All(value => value.SchemaVersion == 1) &&
            migratedJson.Contains("\"format\": \"gdbpreviewer.symbology\"", StringComparison.Ordinal);

        // Flat polygon symbol with marker fields; migration is expected to produce explicit layers
        // in the order marker-1, stroke-1, fill-1 and to carry fillOpacity 0.45 onto the single
        // solid fill layer.
        var v3 = PrestyleSerializer.Deserialize("{\"format\":\"gdbpreviewer.prestyle\",\"schemaVersion\":3,\"name\":\"legacy-v3\",\"geometry\":\"polygon\",\"renderer\":{\"rendererType\":\"singleSymbol\",\"symbol\":{\"schemaVersion\":2,\"geometry\":\"polygon\",\"color\":\"#4A90D9\",\"opacity\":1,\"size\":8,\"width\":1.5,\"fillVisible\":true,\"fillColor\":\"#6FCF97\",\"fillOpacity\":0.45,\"outlineVisible\":true,\"outlineColor\":\"#27845A\",\"outlineOpacity\":1,\"outlineWidth\":1,\"markerVisible\":true,\"markerColor\":\"#2467C9\",\"markerOpacity\":1,\"markerSize\":8}}}"u8);
        var migratedSymbol = ((SingleSymbolRendererDefinition)v3.Renderer).Symbol;
        // Reference symbol built from defaults plus the same three edits, so that the legend
        // bitmaps can be compared byte for byte.
        var expectedPolygon = SymbolDefinition.CreateDefault(SymbolGeometryKind.Polygon);
        expectedPolygon.FillOpacity = 0.45;
        expectedPolygon.MarkerVisible = true;
        expectedPolygon.MarkerColor = "#2467C9";
        var explicitLayers = v3.SchemaVersion == 1 &&
            migratedSymbol.Layers.Select(layer => layer.LayerId).SequenceEqual(["marker-1", "stroke-1", "fill-1"]) &&
            Math.Abs(migratedSymbol.Layers.OfType<SolidFillLayerDefinition>().Single().Opacity - 0.45) < .000001;
        // Short-circuits on explicitLayers so the bitmaps are rendered only when the layer
        // structure already matched.
        var explicitBitmapMatches = explicitLayers &&
            BitmapHash(SymbologySystem.CreateLegendBitmap(migratedSymbol)) == BitmapHash(SymbologySystem.CreateLegendBitmap(expectedPolygon));

        // A bare symbol object with no prestyle wrapper at the root; it is expected to come back
        // as a single-symbol document whose symbol has exactly one ShapeMarkerLayerDefinition.
        var aggregateRoot = PrestyleSerializer.Deserialize("{\"schemaVersion\":1,\"geometry\":\"point\",\"color\":\"#2F80ED\",\"opacity\":1,\"size\":8,\"width\":1.5,\"fillVisible\":true,\"fillColor\":\"#4A90D9\",\"fillOpacity\":0.35,\"outlineVisible\":true,\"outlineColor\":\"#2F6EA5\",\"outlineOpacity\":1,\"outlineWidth\":1}"u8);
        var aggregateMigration = aggregateRoot.SchemaVersion == 1 &&
            ((SingleSymbolRendererDefinition)aggregateRoot.Renderer).Symbol.Layers is { Count: 1 } layers && layers[0] is ShapeMarkerLayerDefinition;

        // The current writer must emit the layered form (layers, shapeMarker) and must never emit
        // the flat fillVisible property.
        var v2Bytes = PrestyleSerializer.Serialize(documents[0]);
        var v2Json = Encoding.UTF8.GetString(v2Bytes);
        var v2Compatible = v2Json.Contains("\"format\": \"gdbpreviewer.symbology\"", StringComparison.Ordinal) &&
            v2Json.Contains("\"schemaVersion\": 1", StringComparison.Ordinal) &&
            v2Json.Contains("\"layers\"", StringComparison.Ordinal) &&
            v2Json.Contains("\"layerType\": \"shapeMarker\"", StringComparison.Ordinal) &&
            !v2Json.Contains("\"fillVisible\"", StringComparison.Ordinal);

        // A schemaVersion 4 document whose symbol already has layers and bindings; reading it
        // still yields format gdbpreviewer.symbology and SchemaVersion 1 on both the document and
        // the symbol.
        var v4 = PrestyleSerializer.Deserialize("{\"format\":\"gdbpreviewer.prestyle\",\"schemaVersion\":4,\"name\":\"legacy-v4\",\"geometry\":\"line\",\"renderer\":{\"rendererType\":\"singleSymbol\",\"symbol\":{\"schemaVersion\":3,\"geometry\":\"line\",\"bindings\":{\"primaryColorLayerId\":\"stroke-1\",\"outlineLayerId\":null,\"sizeLayerId\":\"stroke-1\"},\"layers\":[{\"layerType\":\"solidStroke\",\"color\":\"#2F80ED\",\"opacity\":1,\"width\":2,\"layerId\":\"stroke-1\",\"enabled\":true}]}}}"u8);
        var v4Migration = v4.Format == "gdbpreviewer.symbology" && v4.SchemaVersion == 1 &&
            ((SingleSymbolRendererDefinition)v4.Renderer).Symbol.SchemaVersion == 1;
        // Both copies come from a serialize/deserialize round trip, so the label edit below
        // changes only the second copy and leaves documents[1] untouched.
        var uniqueDocument = PrestyleSerializer.Deserialize((PrestyleSerializer.Serialize(documents[1])));
        var uniqueLegendOnly = PrestyleSerializer.Deserialize((PrestyleSerializer.Serialize(documents[1])));
        ((UniqueValueRendererDefinition)uniqueLegendOnly.Renderer).Items[0].Label = "仅图例变化";
        // The label edit on the first unique-value item must move the legend and document
        // fingerprints but leave the render fingerprint unchanged.
        var legendSpecific = uniqueDocument.RenderFingerprint() == uniqueLegendOnly.RenderFingerprint() &&
            uniqueDocument.LegendFingerprint() != uniqueLegendOnly.LegendFingerprint() &&
            uniqueDocument.DocumentFingerprint() != uniqueLegendOnly.DocumentFingerprint();

        // Renaming a layer is treated as a document-only change: render and legend fingerprints
        // must stay equal while the document fingerprint differs.
        var fingerprintDocument = PrestyleSerializer.Deserialize((PrestyleSerializer.Serialize(documents[0])));
        var fingerprintDisplayChanged = PrestyleSerializer.Deserialize((PrestyleSerializer.Serialize(documents[0])));
        var displaySymbol = ((SingleSymbolRendererDefinition)fingerprintDisplayChanged.Renderer).Symbol;
        var originalLayerId = displaySymbol.Layers[0].LayerId;
        displaySymbol.Layers[0].LayerId = "marker-renamed";
        // Bindings are moved only when they pointed at the old id; otherwise they would name a
        // layer that no longer exists and the symbol would no longer match the original.
        if (displaySymbol.Bindings.PrimaryColorLayerId == originalLayerId) {
            displaySymbol.Bindings.PrimaryColorLayerId = "marker-renamed";
        }
        if (displaySymbol.Bindings.SizeLayerId == originalLayerId) {
            displaySymbol.Bindings.SizeLayerId = "marker-renamed";
        }
        var fingerprintSpecific = fingerprintDocument.RenderFingerprint() == fingerprintDisplayChanged.RenderFingerprint() &&
            fingerprintDocument.LegendFingerprint() == fingerprintDisplayChanged.LegendFingerprint() &&
            fingerprintDocument.DocumentFingerprint() != fingerprintDisplayChanged.DocumentFingerprint();

        // A white stroke of width 5 is inserted under the default line stroke, and bindings are
        // repaired for the new layer before the clone is taken.
        var layeredLine = SymbolDefinition.CreateDefault(SymbolGeometryKind.Line);
        layeredLine.Layers.Insert(0, new SolidStrokeLayerDefinition { LayerId = "stroke-2", Color = "#FFFFFF", Width = 5 });
        layeredLine.RepairBindings();
        var reversedLine = layeredLine.Clone();
        // Reversing the clone changes only the drawing order, and that alone must change the
        // render fingerprint.
        reversedLine.Layers.Reverse();
        var layerOrderAffectsFingerprint = layeredLine.RenderFingerprint() != reversedLine.RenderFingerprint();

        // For every geometry kind, each resolved default layer, and also a fresh solid fill, must
        // have paint alpha 255.
        var importedAlphaNormalized = Enum.GetValues<SymbolGeometryKind>()
            .Select(SymbolDefinition.CreateDefault)
            .All(symbol => symbol.Resolve().Layers.All(layer => layer.Paint.A == 255)) &&
            new SolidFillLayerDefinition().Resolve().Paint.A == 255;

        // Worked values: [1,2,2,3,10,11,12] in two natural classes gives the upper bounds [3,12],
        // so 3 maps to class 0 and 10 maps to class 1. [1,1,1,2,2,3] in three quantiles gives
        // [1,2,3].
        var naturalBreaks = PrestyleClassification.NaturalBreaks([1, 2, 2, 3, 10, 11, 12], 2);
        var quantileBreaks = PrestyleClassification.QuantileBreaks([1, 1, 1, 2, 2, 3], 3);
        // The midpoint of black and white is 127.5 per channel and must come out as #808080. With
        // a square-root scale, 50 on 0–100 gives 4 + 16·√0.5 ≈ 15.3137.
        var classifications = naturalBreaks.SequenceEqual([3, 12]) &&
            quantileBreaks.SequenceEqual([1, 2, 3]) &&
            PrestyleClassification.FindClassIndex(3, naturalBreaks) == 0 &&
            PrestyleClassification.FindClassIndex(10, naturalBreaks) == 1 &&
            PrestyleClassification.InterpolateColor("#000000", "#FFFFFF", .5) == "#808080" &&
            Math.Abs(PrestyleClassification.ProportionalSize(50, 0, 100, 4, 20, PrestyleSizeScale.SquareRoot) - 15.3137085) < .0001 &&
            PrestyleClassification.NormalizeUniqueValueKey([null, "", 1]) != PrestyleClassification.NormalizeUniqueValueKey(["", null, 1]);

        // The extra "unknown" property inside the renderer object must make deserialization throw
        // JsonException; a successful read leaves this false.
        var strictUnknown = false;
        try {
            PrestyleSerializer.Deserialize("{\"format\":\"gdbpreviewer.prestyle\",\"schemaVersion\":2,\"name\":\"x\",\"geometry\":\"point\",\"renderer\":{\"rendererType\":\"singleSymbol\",\"symbol\":{\"schemaVersion\":1,\"geometry\":\"point\",\"color\":\"#2F80ED\",\"opacity\":1,\"size\":8,\"width\":1.5,\"fillVisible\":true,\"fillColor\":\"#4A90D9\",\"fillOpacity\":0.35,\"outlineVisible\":true,\"outlineColor\":\"#2F6EA5\",\"outlineOpacity\":1,\"outlineWidth\":1},\"unknown\":true}}"u8);
        } catch (JsonException) {
            strictUnknown = true;
        }

        var evaluatorGolden = EvaluateGolden(documents);
        var pixels = PerFeaturePixelGolden(documents[1]);
        var advancedGolden = AdvancedSymbologyGolden();
        // The second argument requires both the round trip and exactly nine documents.
        return new Result(round && stable && v5Migration && v2Compatible && v4Migration && aggregateMigration && explicitBitmapMatches && legendSpecific && fingerprintSpecific && layerOrderAffectsFingerprint && importedAlphaNormalized && classifications && strictUnknown && evaluatorGolden && pixels && advancedGolden && documents.Count == 9,
            round && documents.Count == 9, stable, classifications, strictUnknown, evaluatorGolden, pixels);
    }


    /// <summary>
    /// Builds a polygon symbol that uses a dashed stroke, a cross-hatch and a radial gradient, then
    /// checks its round trip, its fingerprint sensitivity, gradient recolouring and rejection of
    /// bad input.
    /// </summary>
    private static bool AdvancedSymbologyGolden() {
        var advanced = new SymbolDefinition { Geometry = SymbolGeometryKind.Polygon };
        advanced.Bindings = new SymbolBindings { PrimaryColorLayerId = "gradient-1", OutlineLayerId = "stroke-1" };
        // The dash array [6,2,1,2] has an even length, which keeps it valid; the odd-length case
        // is checked further down.
        advanced.Layers = [
            new SolidStrokeLayerDefinition { LayerId = "stroke-1", Color = "#112233", Width = 2, DashArray = [6, 2, 1, 2], DashOffset = 1.5, DashCap = StrokeDashCap.Round },
            new HatchFillLayerDefinition { LayerId = "hatch-1", Pattern = HatchPattern.DiagonalCross, ForegroundColor = "#224466", ForegroundOpacity = .8, BackgroundColor = "#FFFFFF", BackgroundOpacity = 0, Spacing = 8, StrokeWidth = 1 },
            new GradientFillLayerDefinition {
                LayerId = "gradient-1", GradientType = GradientFillType.Radial, CenterX = .35, CenterY = .6, Radius = .8,
                Stops = [
                    new GradientStopDefinition { Offset = 0, Color = "#FFFFFF", Opacity = .7 },
                    new GradientStopDefinition { Offset = .4, Color = "#88AACC", Opacity = .9 },
                    new GradientStopDefinition { Offset = 1, Color = "#224466", Opacity = 1 }
                ]
            }
        ];
        // Validate returns the document, so it can be chained on the initializer; the document
        // holds the normalized symbol, not the raw one.
        var normalized = advanced.Normalize();
        var document = new PrestyleDocument {
            Name = "advanced", Geometry = SymbolGeometryKind.Polygon,
            Renderer = new SingleSymbolRendererDefinition { Symbol = normalized }
        }.Validate();
        var roundTrip = PrestyleSerializer.Deserialize(PrestyleSerializer.Serialize(document));
        var symbol = ((SingleSymbolRendererDefinition)roundTrip.Renderer).Symbol;
        // The list pattern also checks that layer order and concrete layer types survive
        // serialization.
        var typedRoundTrip = roundTrip.Fingerprint() == document.Fingerprint() &&
            symbol.Layers is [SolidStrokeLayerDefinition, HatchFillLayerDefinition, GradientFillLayerDefinition];
        var originalFingerprint = roundTrip.RenderFingerprint();
        ((SolidStrokeLayerDefinition)symbol.Layers[0]).DashOffset = 2;
        var dashOffsetAffectsFingerprint = roundTrip.RenderFingerprint() != originalFingerprint;
        // The baseline is taken again after the dash edit, so the gradient comparison measures
        // only the CenterX change.
        var hatchFingerprint = roundTrip.RenderFingerprint();
        ((GradientFillLayerDefinition)symbol.Layers[2]).CenterX = .5;
        var gradientAffectsFingerprint = roundTrip.RenderFingerprint() != hatchFingerprint;

        // Working on a clone keeps the remap from changing the round-tripped symbol; offsets and
        // opacities are captured first so they can be compared afterwards.
        var remapped = (GradientFillLayerDefinition)symbol.Layers[2].Clone();
        var offsets = remapped.Stops.Select(stop => stop.Offset).ToArray();
        var opacities = remapped.Stops.Select(stop => stop.Opacity).ToArray();
        remapped.RemapPrimaryColor("#AA3355");
        // Only the colour of the last stop is expected to change to the new primary colour; every
        // stop offset and opacity must stay as it was.
        var gradientRemap = remapped.Stops[^1].Color == "#AA3355" &&
            remapped.Stops.Select(stop => stop.Offset).SequenceEqual(offsets) &&
            remapped.Stops.Select(stop => stop.Opacity).SequenceEqual(opacities);

        var invalidDash = false;
        try {
            // A three-entry dash array is expected to make Normalize throw InvalidDataException.
            new SolidStrokeLayerDefinition { LayerId = "bad", DashArray = [1, 2, 3] }.Normalize("bad");
        } catch (InvalidDataException) {
            invalidDash = true;
        }
        var unknownLayer = false;
        try {
            // The plain-text Replace depends on the indented output matching exactly; if it found
            // nothing, deserialization would succeed and this check would fail.
            var json = Encoding.UTF8.GetString(PrestyleSerializer.Serialize(document))
                .Replace("\"layerType\": \"hatchFill\"", "\"layerType\": \"futureFill\"", StringComparison.Ordinal);
            PrestyleSerializer.Deserialize(Encoding.UTF8.GetBytes(json));
        } catch (JsonException) {
            unknownLayer = true;
        }
        return typedRoundTrip && dashOffsetAffectsFingerprint && gradientAffectsFingerprint && gradientRemap &&
            invalidDash && unknownLayer && AdvancedRasterGolden();
    }

    /// <summary>
    /// Draws into a 32×20 buffer and compares pixel pairs. GetPixelForSmoke returns its tuple with
    /// Item3 as red, Item2 as green and Item1 as blue, as the colour choices below show.
    /// </summary>
    private static bool AdvancedRasterGolden() {
        var bitmap = new FastBitmapRenderer();
        bitmap.SetColors(
            (255, 255, 255), (0, 0, 0, 0), (255, 255, 255), (8, 8, 8));
        bitmap.EnsureBackBuffer(32, 20);
        // The arrays describe one four-vertex rectangle from (2,2) to (29,17), and each band call
        // covers rows 0 to 20.
        int[] xs = [2, 29, 29, 2], ys = [2, 2, 17, 17], offsets = [0], counts = [4], indexes = [0], spans = new int[8];

        bitmap.BeginParallelFrame();
        // Horizontal red hatch with spacing 4 and width 1: row 8 is expected on a hatch line and
        // row 9 in the gap, so red must be stronger at row 8.
        var hatch = ResolvedFillStyle.Hatch(
            new RasterPaint(0xDC, 0x1E, 0x1E, 0xFF), new RasterPaint(0, 0, 0, 0),
            HatchPattern.Horizontal, 4, 1);
        bitmap.FillProjectedPolygonGroupBand(xs, ys, offsets, counts, indexes, 0, 1, spans, 0, 20, hatch, 0, 0);
        var hatchTop = bitmap.GetPixelForSmoke(10, 8);
        var hatchSpace = bitmap.GetPixelForSmoke(10, 9);
        var hatchDrawn = hatchTop.Item3 > hatchSpace.Item3;

        bitmap.BeginParallelFrame();
        // Radial gradient from white at the centre to opaque blue at the edge, with radius .7 and
        // centred at (.5,.5) of the shape, which puts the centre near pixel (15,9).
        var gradient = new ResolvedFillStyle(
            ResolvedFillKind.RadialGradient, new RasterPaint(0x00, 0x00, 0xFF, 0xFF),
            new RasterPaint(0, 0, 0, 0), HatchPattern.Horizontal, 8, 1,
            [new(0, new(0xFF, 0xFF, 0xFF, 0xFF)), new(1, new(0x00, 0x00, 0xFF, 0xFF))],
            0, .5, .5, .7);
        bitmap.FillProjectedPolygonGroupBand(xs, ys, offsets, counts, indexes, 0, 1, spans, 0, 20, gradient, 0, 0);
        var gradientCenter = bitmap.GetPixelForSmoke(15, 9);
        var gradientEdge = bitmap.GetPixelForSmoke(3, 3);
        // Red must fall from the centre toward the corner, and blue must not drop, because both
        // stops carry full blue.
        var gradientDrawn = gradientCenter.Item3 > gradientEdge.Item3 && gradientCenter.Item1 >= gradientEdge.Item1;

        bitmap.BeginParallelFrame();
        // Green 1-pixel stroke with dash [2,2] and no offset, drawn along y=10 from x=2: pixels
        // 2–3 are on and 4–5 off, so x=3 must be greener than x=5.
        var dash = new ResolvedSymbolLayer("dash", ResolvedSymbolLayerKind.SolidStroke, new RasterPaint(0x28, 0xDC, 0x28, 0xFF),
            1, SymbolMarkerShape.Circle, SymbolMarkerPlacement.Point, null, [2, 2], 0, StrokeDashCap.Butt);
        bitmap.StrokeProjectedPolylineBand([2, 29], [10, 10], 0, 2, 0, 20, dash);
        var dashOn = bitmap.GetPixelForSmoke(3, 10);
        var dashOff = bitmap.GetPixelForSmoke(5, 10);
        var dashDrawn = dashOn.Item2 > dashOff.Item2;
        return hatchDrawn && gradientDrawn && dashDrawn;
    }

    /// <summary>
    /// Evaluates documents[1] for kind A and kind B and draws each result as a radius-3 point, 16
    /// pixels apart so they cannot overlap.
    /// </summary>
    private static bool PerFeaturePixelGolden(PrestyleDocument uniqueDocument) {
        var renderer = new CompiledPrestyleRenderer(uniqueDocument);
        var a = renderer.Evaluate(new Dictionary<string, string> { ["kind"] = "A" });
        var b = renderer.Evaluate(new Dictionary<string, string> { ["kind"] = "B" });
        if (a.Style is not { } first || b.Style is not { } second) {
            return false;
        }

        var bitmap = new FastBitmapRenderer();
        bitmap.EnsureBackBuffer(32, 16);
        bitmap.BeginParallelFrame();
        bitmap.DrawPointPixel(8, 8, 3, first.Main);
        bitmap.DrawPointPixel(24, 8, 3, second.Main);
        var firstPixel = bitmap.GetPixelForSmoke(8, 8);
        var secondPixel = bitmap.GetPixelForSmoke(24, 8);
        // A matches the item symbol #E41A1C, so red is 0xE4 and green 0x1A; B has no item and
        // falls back to OtherSymbol #BDBDBD.
        return firstPixel.Item3 == 0xE4 && firstPixel.Item2 == 0x1A &&
               secondPixel.Item3 == 0xBD && secondPixel.Item2 == 0xBD;
    }

    /// <summary>
    /// Assumes four bytes per pixel when sizing the stride, and hashes the raw pixel bytes so that
    /// two bitmaps compare equal only if they are identical.
    /// </summary>
    private static string BitmapHash(BitmapSource bitmap) {
        var stride = bitmap.PixelWidth * 4;
        var pixels = new byte[stride * bitmap.PixelHeight];
        bitmap.CopyPixels(pixels, stride, 0);
        return Convert.ToHexString(SHA256.HashData(pixels));
    }

    /// <summary>
    /// Takes documents by position from CreateDocuments; index 5, the graduated symbol, is not
    /// evaluated here.
    /// </summary>
    private static bool EvaluateGolden(IReadOnlyList<PrestyleDocument> documents) {
        var unique = new CompiledPrestyleRenderer(documents[1]);
        var u1 = unique.Evaluate(new Dictionary<string, string> { ["kind"] = "A" });
        var u2 = unique.Evaluate(new Dictionary<string, string> { ["kind"] = "" });
        var graduated = new CompiledPrestyleRenderer(documents[2]);
        var g1 = graduated.Evaluate(new Dictionary<string, string> { ["value"] = "10" });
        var g2 = graduated.Evaluate(new Dictionary<string, string> { ["value"] = "10.0001" });
        var bivariate = new CompiledPrestyleRenderer(documents[3]);
        var biv = bivariate.Evaluate(new Dictionary<string, string> { ["x"] = "15", ["y"] = "25" });
        var unclassed = new CompiledPrestyleRenderer(documents[4]);
        var uncl = unclassed.Evaluate(new Dictionary<string, string> { ["value"] = "50" });
        var proportional = new CompiledPrestyleRenderer(documents[6]);
        var prop = proportional.Evaluate(new Dictionary<string, string> { ["value"] = "50" });
        var chart = new CompiledPrestyleRenderer(documents[7]);
        var chartEvaluation = chart.Evaluate(new Dictionary<string, string> { ["a"] = "2", ["b"] = "3" });
        var dictionary = new CompiledPrestyleRenderer(documents[8]);
        var dict = dictionary.Evaluate(new Dictionary<string, string> { ["kind"] = "A" });
        // The expected outcomes are: an empty kind falls to the #BDBDBD fallback; 10 lands in the
        // 0–10 class because its upper bound is inclusive, and 10.0001 lands in 10–20; an
        // unclassed value of 50 has red strictly between A6 and FF; the chart carries the values
        // [2,3].
        if (!(u1.Visible && u1.Style?.Main.R == 0xE4 && u2.Visible && u2.Style?.Main.R == 0xBD && g1.Label == "0–10" && g2.Label == "10–20" && biv.Visible && uncl.Style is { } uncs && uncs.Main.R is > 0xA5 and < 0xFF && prop.Visible && prop.Style?.PointRadius > 0 && chartEvaluation.Chart is { } evaluatedChart && evaluatedChart.Values.SequenceEqual([2, 3]) && dict.Label == "A")) {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Order is significant: Run and EvaluateGolden index into this list by position, and Run
    /// requires exactly nine entries.
    /// </summary>
    private static List<PrestyleDocument> CreateDocuments() {
        PrestyleDocument Doc(string name, PrestyleRendererDefinition renderer) => new() { Name = name, Geometry = SymbolGeometryKind.Point, Renderer = renderer };
        return [
            Doc("single", new SingleSymbolRendererDefinition { Symbol = SampleSymbol() }),
            Doc("unique", new UniqueValueRendererDefinition { Fields = [SampleField("kind", PrestyleFieldType.Text)], Items = [new UniqueValueItem { Values = ["A"], Label = "A", Symbol = SampleSymbol("#E41A1C") }], OtherSymbol = SampleSymbol("#BDBDBD") }),
            Doc("graduated-color", new GraduatedColorRendererDefinition { Field = SampleField("value"), Method = ClassificationMethod.NaturalBreaks, Classes = SampleClasses() }),
            Doc("bivariate", new BivariateColorRendererDefinition { XField = SampleField("x"), YField = SampleField("y"), XBreaks = [10, 20], YBreaks = [10, 20], Symbols = [.. Enumerable.Range(0, 9).Select(i => SampleSymbol(i % 2 == 0 ? "#6BAED6" : "#FD8D3C"))] }),
            Doc("unclassed", new UnclassedColorRendererDefinition { Field = SampleField("value"), Minimum = 0, Maximum = 100, Colors = ["#FFF5EB", "#A63603"], BaseSymbol = SampleSymbol() }),
            Doc("graduated-symbol", new GraduatedSymbolRendererDefinition { Field = SampleField("value"), Method = ClassificationMethod.Quantile, Classes = SampleClasses(true) }),
            Doc("proportional", new ProportionalSymbolRendererDefinition { Field = SampleField("value"), MinimumValue = 0, MaximumValue = 100, MinimumSize = 4, MaximumSize = 20, BaseSymbol = SampleSymbol() }),
            Doc("chart", new ChartRendererDefinition { ChartType = ChartSymbolType.Pie, Fields = [SampleField("a"), SampleField("b")], Colors = ["#4E79A7", "#F28E2B"], Size = 24 }),
            Doc("dictionary", new DictionaryRendererDefinition { Fields = [SampleField("kind", PrestyleFieldType.Text)], Rules = [new DictionaryRuleDefinition { Id = "kind-a", Label = "A", MatchMode = DictionaryMatchMode.All, Conditions = [new DictionaryConditionDefinition { Field = "kind", Operator = DictionaryOperator.Equals, Values = ["A"] }], Symbol = SampleSymbol("#59A14F") }], DefaultSymbol = SampleSymbol("#BDBDBD") })
        ];
    }
    internal static SymbolDefinition SampleSymbol(string color = "#2F80ED", double size = 8) {
        var symbol = SymbolDefinition.CreateDefault(SymbolGeometryKind.Point);
        symbol.Color = color;
        symbol.Size = size;
        return symbol;
    }
    internal static PrestyleFieldReference SampleField(string name, PrestyleFieldType type = PrestyleFieldType.Number) => new() { Name = name, ExpectedType = type };
    /// <summary>
    /// The second class excludes its lower bound, so the value 10 belongs only to the first class;
    /// sized switches the class sizes from 8/8 to 6/16.
    /// </summary>
    internal static List<NumericClassItem> SampleClasses(bool sized = false) => [new() { LowerBound = 0, UpperBound = 10, IncludeLowerBound = true, IncludeUpperBound = true, Label = "0–10", Symbol = SampleSymbol("#C6DBEF", sized ? 6 : 8) }, new() { LowerBound = 10, UpperBound = 20, IncludeLowerBound = false, IncludeUpperBound = true, Label = "10–20", Symbol = SampleSymbol("#2171B5", sized ? 16 : 8) }];

    /// <summary>
    /// Passed is the overall verdict; the remaining fields repeat individual checks already folded
    /// into it.
    /// </summary>
    internal readonly record struct Result(bool Passed, bool NineRendererRoundTrip, bool FingerprintStable,
        bool ClassificationGolden, bool StrictJsonRejected, bool EvaluatorGolden, bool PerFeaturePixels);
}
