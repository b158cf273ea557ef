#pragma warning disable 1591

using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace GdbSchemaParser {
    
    
    /// <summary>
    /// LayoutPageControl
    /// </summary>
    public sealed partial class LayoutPageControl : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector {
        
        private static bool RunShapeLayerSmoke(string root)
        {
            var smokeRoot = System.IO.Path.Combine(root, "shape-layers");
            var control = new LayoutPageControl();

            control.UseStorageRootForSmoke(smokeRoot, System.IO.Path.Combine(smokeRoot, "source.gdb"));

            control.AddShapeElement(
                "Rectangle",
                new Rect(20, 30, 120, 80),
                new[] { new Point(20, 30), new Point(140, 110) });
            control.AddShapeElement(
                "Line",
                new Rect(160, 50, 120, 60),
                new[] { new Point(160, 110), new Point(280, 50) });
            control.AddShapeElement(
                "Arrow",
                new Rect(60, 160, 160, 70),
                new[] { new Point(60, 160), new Point(220, 230) });
            control.AddShapeElement(
                "Polygon",
                new Rect(260, 160, 120, 100),
                new[] { new Point(320, 160), new Point(380, 260), new Point(260, 260) });

            var nodeHandlesReady = control._shapeNodeHandles.Count == 3;

            control.ShapeFillColorTextBox.Text = "#44AA66";
            control.ShapeFillOpacityTextBox.Text = "35";
            control.ShapeStrokeColorTextBox.Text = "#112233";
            control.ShapeStrokeWidthTextBox.Text = "1.2";
            SelectComboTag(control.ShapeStrokeStyleCombo, "Dash");
            control.CommitShapeProperties(true);
            var commonRegressionReady =
                control.ElementBackgroundEnabledCheckBox.IsChecked == true
                && control.ElementBackgroundColorTextBox.Text == "#44AA66"
                && control.ElementBorderEnabledCheckBox.IsChecked == true
                && control.ElementBorderColorTextBox.Text == "#112233";

            control.ElementBackgroundColorTextBox.Text = "#AABBCC";
            control.ElementBackgroundOpacityTextBox.Text = "42";
            control.ElementBorderColorTextBox.Text = "#334455";
            control.ElementBorderWidthTextBox.Text = "0.8";
            control.CommitPendingCommonPropertyEditors();
            var pendingEditorsCommitted =
                control.ShapeFillColorTextBox.Text == "#AABBCC"
                && control.ShapeFillOpacityTextBox.Text == "42"
                && control.ShapeStrokeColorTextBox.Text == "#334455"
                && control.ShapeStrokeWidthTextBox.Text == "0.8";

            control.CopySelectedShapes();
            control.PasteCopiedShapes();
            var copiedPolygonReady = control._documentV2.Elements.Count(item => item.Shape?.ShapeType == "Polygon") == 2;

            control.BeginShapeDrawing("Rectangle");
            var startEvent = new System.Windows.Input.MouseButtonEventArgs(
                System.Windows.Input.Mouse.PrimaryDevice, Environment.TickCount, System.Windows.Input.MouseButton.Left)
            {
                RoutedEvent = System.Windows.Input.Mouse.PreviewMouseDownEvent,
                Source = control.LayoutMapFrameElement
            };
            control.LayoutMapFrameElement.RaiseEvent(startEvent);
            var panelDrawingDelegated = startEvent.Handled && control._shapeDrawPoints.Count == 1;
            control.CancelShapeDrawing();

            var beforeLines = control._documentV2.Elements.Count(item => item.Shape?.ShapeType == "Line");
            control.BeginShapeDrawing("Line");
            control.HandleShapeDrawingMouseDown(new Point(100, 300), 1);
            control.HandleShapeDrawingMouseDown(new Point(100, 300), 1);
            var duplicateClickPreserved =
                control._documentV2.Elements.Count(item => item.Shape?.ShapeType == "Line") == beforeLines
                && control._shapeDrawPoints.Count == 1;
            control.HandleShapeDrawingMouseDown(new Point(240, 300), 1);
            control.HandleShapeDrawingMouseDown(new Point(300, 360), 1);
            control.HandleShapeDrawingMouseDown(new Point(302, 361), 2);
            var multiNodeLineCreated =
                control._documentV2.Elements.Count(item => item.Shape?.ShapeType == "Line") == beforeLines + 1
                && control._shapeNodeHandles.Count == 3
                && control.SelectionOutline.Visibility == Visibility.Collapsed
                && control.SelectionAdorner.Children.OfType<Thumb>().All(thumb => thumb.Visibility == Visibility.Collapsed);

            var expandableLine = control._documentV2.Elements.Last(item => item.Shape?.ShapeType == "Line");
            var expandableLineView = control.GetElement(expandableLine.Id);
            var handlesTrackPoints = Enumerable.Range(0, expandableLine.Shape.Points.Count).All(index =>
            {
                var point = expandableLine.Shape.Points[index];
                var pageRelative = TransformResizePoint(
                    point.X * expandableLineView.Width,
                    point.Y * expandableLineView.Height,
                    expandableLineView.Width,
                    expandableLineView.Height,
                    expandableLine.Transform);
                var expectedHandle = new Point(
                    Canvas.GetLeft(control._shapeNodeHandles[index]) + 5,
                    Canvas.GetTop(control._shapeNodeHandles[index]) + 5);
                var actualPage = new Point(
                    Canvas.GetLeft(expandableLineView) + pageRelative.X,
                    Canvas.GetTop(expandableLineView) + pageRelative.Y);
                return (expectedHandle - actualPage).Length < 0.01;
            });
            expandableLine.Transform.Anchor = "Center";
            expandableLine.Transform.RotationDegrees = 27;
            control.ApplyCommonElementState(expandableLine.Id);

            var originalLineWidth = expandableLineView.Width;
            var originalLineHeight = expandableLineView.Height;
            var originalStartPage = expandableLineView.TranslatePoint(
                new Point(expandableLine.Shape.Points[0].X * originalLineWidth, expandableLine.Shape.Points[0].Y * originalLineHeight),
                control.LayoutPageCanvas);
            var outsideEndPage = expandableLineView.TranslatePoint(
                new Point(originalLineWidth + 60, originalLineHeight + 25),
                control.LayoutPageCanvas);
            control.ReframeShapeForDraggedNode(
                expandableLineView,
                expandableLine,
                expandableLine.Shape,
                expandableLine.Shape.Points.Count - 1,
                outsideEndPage);
            control.ApplyCustomElementAppearance(control.FindCustomElement(expandableLine.Id), expandableLineView);

            var afterStartPage = expandableLineView.TranslatePoint(
                new Point(
                    expandableLine.Shape.Points[0].X * expandableLineView.Width,
                    expandableLine.Shape.Points[0].Y * expandableLineView.Height),
                control.LayoutPageCanvas);
            var lastPointIndex = expandableLine.Shape.Points.Count - 1;
            var afterEndPage = expandableLineView.TranslatePoint(
                new Point(
                    expandableLine.Shape.Points[lastPointIndex].X * expandableLineView.Width,
                    expandableLine.Shape.Points[lastPointIndex].Y * expandableLineView.Height),
                control.LayoutPageCanvas);
            var frameExpanded =
                expandableLineView.Width > originalLineWidth + 50
                && expandableLineView.Height > originalLineHeight + 15
                && (afterStartPage - originalStartPage).Length < 0.01
                && (afterEndPage - outsideEndPage).Length < 0.01
                && expandableLine.Shape.Points.All(point =>
                    point.X >= 0 && point.X <= 1 && point.Y >= 0 && point.Y <= 1);

            var beforeArrows = control._documentV2.Elements.Count(item => item.Shape?.ShapeType == "Arrow");
            control.BeginShapeDrawing("Arrow");
            control.HandleShapeDrawingMouseDown(new Point(120, 340), 1);
            var arrowDoubleClickStartIgnored =
                control._documentV2.Elements.Count(item => item.Shape?.ShapeType == "Arrow") == beforeArrows
                && control._shapeDrawPoints.Count == 1;
            control.HandleShapeDrawingMouseDown(new Point(260, 390), 1);
            var arrowDoubleClickEndIgnored =
                control._documentV2.Elements.Count(item => item.Shape?.ShapeType == "Arrow") == beforeArrows
                && control._shapeDrawPoints.Count == 2;
            control.HandleShapeDrawingMouseDown(new Point(262, 391), 2);
            var doubleClickArrowCreated =
                control._documentV2.Elements.Count(item => item.Shape?.ShapeType == "Arrow") == beforeArrows + 1
                && control._shapeNodeHandles.Count == 2;
            var lineShape = new LayoutShapePropertiesV2 { ShapeType = "Line", Points = [new LayoutShapePointV2 { X = 0, Y = .5 }, new LayoutShapePointV2 { X = 1, Y = .5 }] };
            var lineVisual = ShapeVisualHasVisibleInk(lineShape, 140, 8);
            var arrowShape = new LayoutShapePropertiesV2 { ShapeType = "Arrow", Points = [new LayoutShapePointV2 { X = 0, Y = .5 }, new LayoutShapePointV2 { X = 1, Y = .5 }] };
            var arrowVisual = ShapeVisualHasVisibleInk(arrowShape, 140, 8);
            control.FlushPendingSave();
            var saved = control._store.GetActiveV2();
            var allKindsPresent = saved is not null && new[] { "Rectangle", "Line", "Arrow", "Polygon" }
                .All(type => saved.Elements.Any(item => item.Kind == "Shape" && item.Shape?.ShapeType == type));
            var boundsMatch = control._customElementViews.Count(pair =>
                control.FindV2Element(pair.Key)?.Kind == "Shape"
                && pair.Value.Child is LayoutPageControl.LayoutShapeVisual) == 7;
            var v1Round = LayoutDocumentV2Migration.ToV1(saved);
            var reopened = LayoutDocumentV2Migration.FromV1(v1Round);
            var polygonOptionsPersisted = new[] { "Rectangle", "Line", "Arrow", "Polygon" }
                .All(type => reopened.Elements.Any(item => item.Kind == "Shape" && item.Shape?.ShapeType == type));
            var reopenedPolygon = polygonOptionsPersisted ? reopened.Elements.First(item => item.Shape?.ShapeType == "Polygon").Shape : null;
            var polygonOptionsPersisted2 = reopenedPolygon is { Points.Count: 3, FillEnabled: true, FillColor: "#AABBCC", StrokeEnabled: true, StrokeColor: "#334455", StrokeStyle: "Dash" };
            var snapAdjustment = FindBestSnapAdjustment([95], [100], out var snapTarget);
            var smallValueSnapped = snapAdjustment == 5 && snapTarget == 100 && FindBestSnapAdjustment([90], [100], out _) is null;
            var savedPolygon = saved.Elements.First(item => item.Shape?.ShapeType == "Polygon").Shape;
            var polygonOptionsSaved = savedPolygon.FillEnabled && savedPolygon.FillColor == "#AABBCC" && Math.Abs(savedPolygon.FillOpacity - .42) < .001
                && savedPolygon.StrokeEnabled && savedPolygon.StrokeColor == "#334455" && Math.Abs(savedPolygon.StrokeWidthMm - .8) < .001
                && savedPolygon.StrokeStyle == "Dash";
            return allKindsPresent
                && boundsMatch
                && polygonOptionsPersisted2
                && smallValueSnapped
                && nodeHandlesReady
                && copiedPolygonReady
                && panelDrawingDelegated
                && polygonOptionsSaved
                && commonRegressionReady
                && pendingEditorsCommitted
                && duplicateClickPreserved
                && doubleClickArrowCreated
                && arrowDoubleClickStartIgnored
                && arrowDoubleClickEndIgnored
                && multiNodeLineCreated
                && handlesTrackPoints
                && frameExpanded
                && lineVisual
                && arrowVisual
                && polygonOptionsPersisted;
        }

        private static bool ShapeVisualHasVisibleInk(LayoutShapePropertiesV2 shape, int width, int height)
        {
            var visual = CreateShapeVisual(shape);
            visual.Width = width;
            visual.Height = height;
            visual.Measure(new Size(width, height));
            visual.Arrange(new Rect(0, 0, width, height));
            visual.UpdateLayout();
            var renderTarget = new System.Windows.Media.Imaging.RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            renderTarget.Render(visual);
            var pixels = new byte[width * height * 4];
            renderTarget.CopyPixels(pixels, width * 4, 0);
            return pixels.Where((_, index) => index % 4 == 3).Any(alpha => alpha > 8);
        }


        private static bool RunLegendWhitelistSyncSmoke(string root)
        {
            var smokeRoot = System.IO.Path.Combine(root, "legend-whitelist");
            var primaryPath = System.IO.Path.Combine(smokeRoot, "primary.gdb");
            var secondaryPath = System.IO.Path.Combine(smokeRoot, "secondary.gdb");
            System.IO.Directory.CreateDirectory(secondaryPath);

            var control = new LayoutPageControl();
            control.UseStorageRootForSmoke(smokeRoot, primaryPath);
            var previewBitmap = new System.Windows.Media.Imaging.WriteableBitmap(
                16, 16, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null);
            var primarySymbol = SymbolDefinition.CreateDefault(SymbolGeometryKind.Point);
            var secondarySymbol = SymbolDefinition.CreateDefault(SymbolGeometryKind.Polygon);
            var primarySymbolBase64 = SymbologySystem.CreateLegendBitmapBase64(primarySymbol);
            var secondarySymbolBase64 = SymbologySystem.CreateLegendBitmapBase64(secondarySymbol);
            var references = new[]
            {
                new LayoutMapLayerSourceV1(
                    primaryPath,
                    "shared-stable-id",
                    "主库道路",
                    "FileGdb",
                    Convert.ToBase64String(PrestyleSerializer.Serialize(new PrestyleDocument
                    {
                        Name = "道路符号",
                        Geometry = SymbolGeometryKind.Point,
                        Renderer = new SingleSymbolRendererDefinition { Symbol = primarySymbol }
                    }))),
                new LayoutMapLayerSourceV1(
                    secondaryPath,
                    "shared-stable-id",
                    "辅库地块",
                    "FileGdb",
                    Convert.ToBase64String(PrestyleSerializer.Serialize(new PrestyleDocument
                    {
                        Name = "地块符号",
                        Geometry = SymbolGeometryKind.Polygon,
                        Renderer = new SingleSymbolRendererDefinition { Symbol = secondarySymbol }
                    })))
            };
            var items = new[]
            {
                new LayoutLegendItemV1
                {
                    Name = "主库道路",
                    StableLayerId = "shared-stable-id",
                    SymbolPngBase64 = primarySymbolBase64
                },
                new LayoutLegendItemV1
                {
                    Name = "辅库地块",
                    StableLayerId = "shared-stable-id",
                    SymbolPngBase64 = secondarySymbolBase64
                }
            };

            if (!control.SyncFromPreview(previewBitmap, items, "多数据库地图", 10000, references))
            {
                return false;
            }

            var legend = control.FindV2Element("legend")!.Legend!;
            var layersAfterFirstSync = control._document.MapReference.Layers.ToArray();
            var entriesMatchedByIdentity =
                legend.Items.Count == 0
                && layersAfterFirstSync.Length == 2
                && layersAfterFirstSync.Select(layer => layer.SourceReferenceId)
                    .Distinct(StringComparer.Ordinal)
                    .Count() == 2;

            var secondaryLayer = layersAfterFirstSync[1];
            legend.Items.Add(new LayoutLegendItemV2
            {
                SourceReferenceId = secondaryLayer.SourceReferenceId,
                StableLayerId = secondaryLayer.StableLayerId,
                CachedName = secondaryLayer.LayerName
            });

            control._document = LayoutDocumentV2Migration.ToV1(control._documentV2);
            if (!control.SyncFromPreview(previewBitmap, items, "多数据库地图", 10000, references))
            {
                return false;
            }

            legend = control.FindV2Element("legend")!.Legend!;
            var identityMatchedEntryPreserved =
                legend.Items.Count == 1
                && legend.Items[0].SourceReferenceId == secondaryLayer.SourceReferenceId
                && legend.Items[0].CachedName == "辅库地块"
                && legend.Items[0].CachedSymbolPngBase64 == secondarySymbolBase64;

            // Removing the only retained entry is an explicit whitelist edit and
            // must win over the external layer set during a later sync.
            legend.Items.Clear();
            control._document = LayoutDocumentV2Migration.ToV1(control._documentV2);
            if (!control.SyncFromPreview(previewBitmap, items, "多数据库地图", 10000, references))
            {
                return false;
            }

            var emptyLegendPreservedAfterSync =
                control.FindV2Element("legend")!.Legend!.Items.Count == 0
                && control._document.MapReference.Layers.Count == 2;
            return entriesMatchedByIdentity && identityMatchedEntryPreserved && emptyLegendPreservedAfterSync;
        }
    }
}

#pragma warning restore 1591
