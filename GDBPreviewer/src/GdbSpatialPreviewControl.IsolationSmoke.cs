/*
 * Runs self-checks against this control's picking, selection and label-cache paths and returns
 * result records for a caller to inspect. Each check follows the same order: build small synthetic
 * GeometryData, snapshot the instance fields it will change, subscribe local handlers to the
 * control's events, install the test data and projection, then run the picks, hit tests, label
 * passes or focus calls. The pass flag combines direct TryPickOid results, event counts recorded
 * by the handlers, and the contents of _selectedOids. A finally block unsubscribes the handlers
 * and writes every snapshotted field back, so a failed check still leaves the view as it was.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace GdbSchemaParser;

public partial class GdbSpatialPreviewControl : UserControl
{
    /// <summary>
    /// Checks that a click is resolved against _hitData rather than against the rendered _data. The
    /// rendered square covers the centre point, but the hit data has a hole there. A click in the
    /// hole must pick and select nothing, and a click in the solid band must pick and select only
    /// feature 7.
    /// </summary>
    internal LodScreenSimplifyPickIsolationSmokeResult RunLodScreenSimplifyPickIsolationSmoke()
    {
        var pickedOids = new List<long?>();
        var selectionChanges = new List<long[]>();

        // Gives the overlay a 400 by 240 canvas, matching _projCanvasHeight below, and empties it
        // before the check draws anything.
        EnsureFeatureOverlay(400, 240);
        ClearFeatureOverlay();

        // Hit geometry for one feature: a 0..100 outer square and a 40..60 inner ring. The two
        // Expand calls give it a 0..100 extent on both axes before the index is built.
        var coarseHitData = new GeometryData { FeatureCount = 1 };
        coarseHitData.PolygonParts.Add(BuildSmokeRing((0, 0), (100, 0), (100, 100), (0, 100), (0, 0)));
        // This ring is wound opposite to the outer one. The pass condition expects a pick at its
        // centre to return null, so picking must treat it as a hole.
        coarseHitData.PolygonParts.Add(BuildSmokeRing((40, 40), (40, 60), (60, 60), (60, 40), (40, 40)));
        coarseHitData.Expand(0, 0);
        coarseHitData.Expand(100, 100);
        // A single TagFeature call follows both rings, and the pass condition expects a pick
        // anywhere in the solid band to return 7.
        coarseHitData.TagFeature(7);
        coarseHitData.BuildIndex();

        // Stands in for the drawn shape: the same outer square without the hole, tagged 999. Any
        // selection of 999 therefore means picking read the rendered data instead of the hit data.
        var renderedSelectionData = new GeometryData { FeatureCount = 1 };
        renderedSelectionData.PolygonParts.Add(BuildSmokeRing((0, 0), (100, 0), (100, 100), (0, 100), (0, 0)));
        renderedSelectionData.Expand(0, 0);
        renderedSelectionData.Expand(100, 100);
        renderedSelectionData.TagFeature(999);
        renderedSelectionData.BuildIndex();

        // Snapshot of every field the check overwrites. The finally block restores each one,
        // including the projection, the selection sets and the single selected oid.
        var savedCurrent = _current;
        var savedData = _data;
        var savedHitData = _hitData;
        var savedSelectionData = _selectionData;
        var savedProjReady = _projReady;
        var savedProjScale = _projScale;
        var savedProjOffsetX = _projOffsetX;
        var savedProjOffsetY = _projOffsetY;
        var savedProjCanvasHeight = _projCanvasHeight;
        // ToArray copies the set now, because the try block clears it and the hit tests add to it
        // before the restore runs.
        var savedSelectedOids = _selectedOids.ToArray();
        var savedFocusedSelectionOids = _focusedSelectionOids.ToArray();
        var savedSelectedOid = _selectedOid;

        // Local handlers record each event in order. ToArray keeps each selection as it was when
        // the event fired, even if the set changes later.
        void OnFeaturePicked(object? sender, FeaturePickedEventArgs e)
            => pickedOids.Add(e.Oid);

        void OnSpatialSelectionChanged(object? sender, SpatialSelectionChangedEventArgs e)
            => selectionChanges.Add(e.SelectedOids.ToArray());

        // Subscribed before the try so the finally block can always remove them; otherwise the
        // handlers would keep firing on later real clicks.
        FeaturePicked += OnFeaturePicked;
        SpatialSelectionChanged += OnSpatialSelectionChanged;

        try
        {
            // Rendered data goes to _data, while hit testing and selection both read the coarse
            // data. That split is exactly what this check exercises.
            _current = LayerActivationEventArgs.Empty;
            _data = renderedSelectionData;
            _hitData = coarseHitData;
            _selectionData = coarseHitData;
            _selectedOid = null;
            _selectedOids.Clear();
            _focusedSelectionOids.Clear();

            // Projection used to build click points: screenX = x·2 + 0 and screenY = 240 − y·2.
            // The world square 0..100 spans screen x 0..200 and screen y 240..40.
            _projReady = true;
            _projScale = 2.0;
            _projOffsetX = 0;
            _projOffsetY = 240;
            _projCanvasHeight = 240;

            // The search box is ±4 world units around the pick point. Around (50,50) it spans
            // 46..54, entirely inside the 40..60 hole and 6 units from its edges.
            const double tolerance = 4.0;
            var renderedPick = TryPickOid(
                renderedSelectionData,
                new Bounds(50 - tolerance, 50 - tolerance, 50 + tolerance, 50 + tolerance),
                50,
                50,
                tolerance);
            // Same point against the hit data. The pass condition requires null here, because the
            // point falls in the hole.
            var coarseOuterPick = TryPickOid(
                coarseHitData,
                new Bounds(50 - tolerance, 50 - tolerance, 50 + tolerance, 50 + tolerance),
                50,
                50,
                tolerance);
            // Around (20,20) the box spans 16..24. That is inside the outer square and well clear
            // of both the hole at 40 and the edge at 0, so feature 7 is expected.
            var coarseHolePick = TryPickOid(
                coarseHitData,
                new Bounds(20 - tolerance, 20 - tolerance, 20 + tolerance, 20 + tolerance),
                20,
                20,
                tolerance);
            // Event counts before the first simulated click, so each click's effect is measured as
            // a difference.
            int pickedBeforeRendered = pickedOids.Count;
            int selectionChangesBeforeRendered = selectionChanges.Count;

            // World (50,50) becomes screen (50·2 + 0, 240 − 50·2) = (100, 140). This is the centre
            // of the hole in the hit data but still inside the rendered square.
            PerformHitTest(new Point(50 * _projScale + _projOffsetX, _projOffsetY - 50 * _projScale));
            int pickedAfterRendered = pickedOids.Count;
            int selectionChangesAfterRendered = selectionChanges.Count;
            int selectedCountAfterRendered = _selectedOids.Count;
            bool selectedCoarseOuterAfterRendered = _selectedOids.Contains(999);

            // World (20,20) becomes screen (40, 200), in the solid band of feature 7.
            PerformHitTest(new Point(20 * _projScale + _projOffsetX, _projOffsetY - 20 * _projScale));
            int pickedAfterCoarseHole = pickedOids.Count;
            int selectionChangesAfterCoarseHole = selectionChanges.Count;
            bool selectedRenderedAfterCoarseHole = _selectedOids.Contains(7);
            bool selectedCoarseOuter = _selectedOids.Contains(999);

            // Reads the most recent event payloads, falling back to null or an empty array when
            // nothing fired.
            long? lastPickedOid = pickedOids.Count > 0 ? pickedOids[^1] : null;
            long[] lastSelectionOids = selectionChanges.Count > 0 ? selectionChanges[^1] : Array.Empty<long>();

            // Passes only if the direct picks give 999, null and 7, and the click in the hole
            // raised no pick or selection event and left nothing selected. The second click must
            // raise exactly one of each, naming only 7, and 999 must never be selected.
            bool pass =
                renderedPick.Oid == 999 &&
                coarseOuterPick.Oid is null &&
                coarseHolePick.Oid == 7 &&
                pickedAfterRendered == pickedBeforeRendered &&
                selectionChangesAfterRendered == selectionChangesBeforeRendered &&
                selectedCountAfterRendered == 0 &&
                !selectedCoarseOuterAfterRendered &&
                pickedAfterCoarseHole == pickedAfterRendered + 1 &&
                selectionChangesAfterCoarseHole == selectionChangesAfterRendered + 1 &&
                lastPickedOid == 7 &&
                lastSelectionOids.Length == 1 &&
                lastSelectionOids[0] == 7 &&
                selectedRenderedAfterCoarseHole &&
                !selectedCoarseOuter;

            // Reports each click's event counts as differences from the counts taken before it, so
            // events that were already counted don't distort the figures.
            return new LodScreenSimplifyPickIsolationSmokeResult(
                pass,
                renderedPick.Oid,
                coarseOuterPick.Oid,
                coarseHolePick.Oid,
                pickedAfterRendered - pickedBeforeRendered,
                selectionChangesAfterRendered - selectionChangesBeforeRendered,
                selectedCountAfterRendered,
                pickedAfterCoarseHole - pickedAfterRendered,
                selectionChangesAfterCoarseHole - selectionChangesAfterRendered,
                lastPickedOid,
                lastSelectionOids.Length,
                selectedRenderedAfterCoarseHole,
                selectedCoarseOuter);
        }
        finally
        {
            // Handlers come off first, so the restore below raises nothing into this check's
            // lists.
            FeaturePicked -= OnFeaturePicked;
            SpatialSelectionChanged -= OnSpatialSelectionChanged;
            _current = savedCurrent;
            _data = savedData;
            _hitData = savedHitData;
            _selectionData = savedSelectionData;
            _projReady = savedProjReady;
            _projScale = savedProjScale;
            _projOffsetX = savedProjOffsetX;
            _projOffsetY = savedProjOffsetY;
            _projCanvasHeight = savedProjCanvasHeight;
            _selectedOid = savedSelectedOid;
            // Restores by Clear and Add rather than assigning new sets, which keeps the same
            // collection instances the control already holds.
            _selectedOids.Clear();
            foreach (long oid in savedSelectedOids)
                _selectedOids.Add(oid);
            _focusedSelectionOids.Clear();
            foreach (long oid in savedFocusedSelectionOids)
                _focusedSelectionOids.Add(oid);
        }
    }

    /// <summary>
    /// Turns coordinate tuples into a PointF list in the order given. Every caller repeats the
    /// first point at the end to close the ring.
    /// </summary>
    private static List<PointF> BuildSmokeRing(params (double X, double Y)[] points)
        => points.Select(point => new PointF(point.X, point.Y)).ToList();

    /// <summary>
    /// Checks that a feature made of two separate squares is not picked in the gap between them,
    /// even though the rendered shape is one rectangle spanning that gap. Clicking in the gap must
    /// do nothing; clicking a square must select only 7.
    /// </summary>
    internal LodMultipartPickIsolationSmokeResult RunLodMultipartPickIsolationSmoke()
    {
        var pickedOids = new List<long?>();
        var selectionChanges = new List<long[]>();

        EnsureFeatureOverlay(400, 240);
        ClearFeatureOverlay();

        // Two 20 by 20 squares at x 0..20 and 40..60, both on y 0..20. This leaves a 20-unit gap
        // from x 20 to 40.
        var multipartHitData = new GeometryData { FeatureCount = 1 };
        multipartHitData.PolygonParts.Add(BuildSmokeRing((0, 0), (20, 0), (20, 20), (0, 20), (0, 0)));
        multipartHitData.PolygonParts.Add(BuildSmokeRing((40, 0), (60, 0), (60, 20), (40, 20), (40, 0)));
        multipartHitData.Expand(0, 0);
        multipartHitData.Expand(60, 20);
        // One TagFeature call after both parts. The pass condition expects picks in either square
        // to return 7.
        multipartHitData.TagFeature(7);
        multipartHitData.BuildIndex();

        var renderedSelectionData = new GeometryData { FeatureCount = 1 };
        renderedSelectionData.PolygonParts.Add(BuildSmokeRing((0, 0), (60, 0), (60, 20), (0, 20), (0, 0)));
        renderedSelectionData.Expand(0, 0);
        renderedSelectionData.Expand(60, 20);
        renderedSelectionData.TagFeature(999);
        renderedSelectionData.BuildIndex();

        var savedCurrent = _current;
        var savedData = _data;
        var savedHitData = _hitData;
        var savedSelectionData = _selectionData;
        var savedProjReady = _projReady;
        var savedProjScale = _projScale;
        var savedProjOffsetX = _projOffsetX;
        var savedProjOffsetY = _projOffsetY;
        var savedProjCanvasHeight = _projCanvasHeight;
        var savedSelectedOids = _selectedOids.ToArray();
        var savedFocusedSelectionOids = _focusedSelectionOids.ToArray();
        var savedSelectedOid = _selectedOid;

        void OnFeaturePicked(object? sender, FeaturePickedEventArgs e)
            => pickedOids.Add(e.Oid);

        void OnSpatialSelectionChanged(object? sender, SpatialSelectionChangedEventArgs e)
            => selectionChanges.Add(e.SelectedOids.ToArray());

        FeaturePicked += OnFeaturePicked;
        SpatialSelectionChanged += OnSpatialSelectionChanged;

        try
        {
            _current = LayerActivationEventArgs.Empty;
            _data = renderedSelectionData;
            _hitData = multipartHitData;
            _selectionData = multipartHitData;
            _selectedOid = null;
            _selectedOids.Clear();
            _focusedSelectionOids.Clear();

            _projReady = true;
            // With scale 4 and offset 240, world (x, y) maps to screen (4x, 240 − 4y). The 60 by
            // 20 feature spans screen x 0..240 and screen y 240..160.
            _projScale = 4.0;
            _projOffsetX = 0;
            _projOffsetY = 240;
            _projCanvasHeight = 240;

            const double tolerance = 4.0;
            // Around (30,10) the box spans x 26..34, inside the rendered rectangle, so 999 is
            // expected.
            var renderedLeftPick = TryPickOid(
                renderedSelectionData,
                new Bounds(30 - tolerance, 10 - tolerance, 30 + tolerance, 10 + tolerance),
                30,
                10,
                tolerance);
            // The same box against the hit data lies in the gap, 6 units from the squares at x 20
            // and x 40, so null is expected.
            var multipartLeftPick = TryPickOid(
                multipartHitData,
                new Bounds(30 - tolerance, 10 - tolerance, 30 + tolerance, 10 + tolerance),
                30,
                10,
                tolerance);
            // Centre of the square at x 0..20, where 7 is expected.
            var multipartRightPick = TryPickOid(
                multipartHitData,
                new Bounds(10 - tolerance, 10 - tolerance, 10 + tolerance, 10 + tolerance),
                10,
                10,
                tolerance);
            // Centre of the square at x 40..60; getting 7 here shows both parts carry the same
            // tag.
            var multipartFarRightPick = TryPickOid(
                multipartHitData,
                new Bounds(50 - tolerance, 10 - tolerance, 50 + tolerance, 10 + tolerance),
                50,
                10,
                tolerance);
            int pickedBeforeRendered = pickedOids.Count;
            int selectionChangesBeforeRendered = selectionChanges.Count;

            // World (30,10) becomes screen (120, 200), in the gap. No pick, selection event or
            // selection may follow.
            PerformHitTest(new Point(30 * _projScale + _projOffsetX, _projOffsetY - 10 * _projScale));
            int pickedAfterRendered = pickedOids.Count;
            int selectionChangesAfterRendered = selectionChanges.Count;
            int selectedCountAfterRendered = _selectedOids.Count;
            bool selectedRenderedAfterRendered = _selectedOids.Contains(999);

            // World (10,10) becomes screen (40, 200), inside a square of feature 7.
            PerformHitTest(new Point(10 * _projScale + _projOffsetX, _projOffsetY - 10 * _projScale));
            int pickedAfterMultipart = pickedOids.Count;
            int selectionChangesAfterMultipart = selectionChanges.Count;
            bool selectedMultipartRight = _selectedOids.Contains(7);
            bool selectedRenderedAfterMultipart = _selectedOids.Contains(999);

            long? lastPickedOid = pickedOids.Count > 0 ? pickedOids[^1] : null;
            long[] lastSelectionOids = selectionChanges.Count > 0 ? selectionChanges[^1] : Array.Empty<long>();

            // Passes only if the direct picks give 999, null, 7 and 7, and the click in the gap
            // changes nothing. The click on the square must raise exactly one pick and one
            // selection event, both naming only 7, with 999 never selected.
            bool pass =
                renderedLeftPick.Oid == 999 &&
                multipartLeftPick.Oid is null &&
                multipartRightPick.Oid == 7 &&
                multipartFarRightPick.Oid == 7 &&
                pickedAfterRendered == pickedBeforeRendered &&
                selectionChangesAfterRendered == selectionChangesBeforeRendered &&
                selectedCountAfterRendered == 0 &&
                !selectedRenderedAfterRendered &&
                pickedAfterMultipart == pickedAfterRendered + 1 &&
                selectionChangesAfterMultipart == selectionChangesAfterRendered + 1 &&
                lastPickedOid == 7 &&
                lastSelectionOids.Length == 1 &&
                lastSelectionOids[0] == 7 &&
                selectedMultipartRight &&
                !selectedRenderedAfterMultipart;

            return new LodMultipartPickIsolationSmokeResult(
                pass,
                renderedLeftPick.Oid,
                multipartLeftPick.Oid,
                multipartRightPick.Oid,
                multipartFarRightPick.Oid,
                pickedAfterRendered - pickedBeforeRendered,
                selectionChangesAfterRendered - selectionChangesBeforeRendered,
                selectedCountAfterRendered,
                pickedAfterMultipart - pickedAfterRendered,
                selectionChangesAfterMultipart - selectionChangesAfterRendered,
                lastPickedOid,
                lastSelectionOids.Length,
                selectedMultipartRight,
                selectedRenderedAfterMultipart);
        }
        finally
        {
            // Same teardown as the other pick checks: handlers off, then every snapshotted field
            // written back.
            FeaturePicked -= OnFeaturePicked;
            SpatialSelectionChanged -= OnSpatialSelectionChanged;
            _current = savedCurrent;
            _data = savedData;
            _hitData = savedHitData;
            _selectionData = savedSelectionData;
            _projReady = savedProjReady;
            _projScale = savedProjScale;
            _projOffsetX = savedProjOffsetX;
            _projOffsetY = savedProjOffsetY;
            _projCanvasHeight = savedProjCanvasHeight;
            _selectedOid = savedSelectedOid;
            _selectedOids.Clear();
            foreach (long oid in savedSelectedOids)
                _selectedOids.Add(oid);
            _focusedSelectionOids.Clear();
            foreach (long oid in savedFocusedSelectionOids)
                _focusedSelectionOids.Add(oid);
        }
    }

    internal LodOverlapPickIsolationSmokeResult RunLodOverlapPickIsolationSmoke()
    {
        var pickedOids = new List<long?>();
        var selectionChanges = new List<long[]>();

        EnsureFeatureOverlay(400, 240);
        ClearFeatureOverlay();

        // Two features in one dataset. Each ring is tagged right after it is added: the 0..100
        // square as 7 and the 40..60 square as 8. Expand and BuildIndex run only after both tags.
        var overlapHitData = new GeometryData { FeatureCount = 2 };
        overlapHitData.PolygonParts.Add(BuildSmokeRing((0, 0), (100, 0), (100, 100), (0, 100), (0, 0)));
        overlapHitData.TagFeature(7);
        // Unlike the hole check, this ring has the same winding as the outer square. The pass
        // condition expects it to be picked as its own feature rather than treated as a hole.
        overlapHitData.PolygonParts.Add(BuildSmokeRing((40, 40), (60, 40), (60, 60), (40, 60), (40, 40)));
        overlapHitData.TagFeature(8);
        overlapHitData.Expand(0, 0);
        overlapHitData.Expand(100, 100);
        overlapHitData.BuildIndex();

        var renderedSelectionData = new GeometryData { FeatureCount = 1 };
        renderedSelectionData.PolygonParts.Add(BuildSmokeRing((0, 0), (100, 0), (100, 100), (0, 100), (0, 0)));
        renderedSelectionData.Expand(0, 0);
        renderedSelectionData.Expand(100, 100);
        renderedSelectionData.TagFeature(999);
        renderedSelectionData.BuildIndex();

        var savedCurrent = _current;
        var savedData = _data;
        var savedHitData = _hitData;
        var savedSelectionData = _selectionData;
        var savedProjReady = _projReady;
        var savedProjScale = _projScale;
        var savedProjOffsetX = _projOffsetX;
        var savedProjOffsetY = _projOffsetY;
        var savedProjCanvasHeight = _projCanvasHeight;
        var savedSelectedOids = _selectedOids.ToArray();
        var savedFocusedSelectionOids = _focusedSelectionOids.ToArray();
        var savedSelectedOid = _selectedOid;

        void OnFeaturePicked(object? sender, FeaturePickedEventArgs e)
            => pickedOids.Add(e.Oid);

        void OnSpatialSelectionChanged(object? sender, SpatialSelectionChangedEventArgs e)
            => selectionChanges.Add(e.SelectedOids.ToArray());

        FeaturePicked += OnFeaturePicked;
        SpatialSelectionChanged += OnSpatialSelectionChanged;

        try
        {
            _current = LayerActivationEventArgs.Empty;
            _data = renderedSelectionData;
            _hitData = overlapHitData;
            _selectionData = overlapHitData;
            _selectedOid = null;
            _selectedOids.Clear();
            _focusedSelectionOids.Clear();

            _projReady = true;
            _projScale = 2.0;
            _projOffsetX = 0;
            _projOffsetY = 240;
            _projCanvasHeight = 240;

            const double tolerance = 4.0;
            var renderedPick = TryPickOid(
                renderedSelectionData,
                new Bounds(50 - tolerance, 50 - tolerance, 50 + tolerance, 50 + tolerance),
                50,
                50,
                tolerance);
            // The box around (50,50) spans 46..54, which lies in both squares. The pass condition
            // requires 8, the inner one.
            var coarseOverlapPick = TryPickOid(
                overlapHitData,
                new Bounds(50 - tolerance, 50 - tolerance, 50 + tolerance, 50 + tolerance),
                50,
                50,
                tolerance);
            // The box around (20,20) spans 16..24, which lies only in the outer square, so 7 is
            // expected.
            var coarseOuterPick = TryPickOid(
                overlapHitData,
                new Bounds(20 - tolerance, 20 - tolerance, 20 + tolerance, 20 + tolerance),
                20,
                20,
                tolerance);
            int pickedBeforeRendered = pickedOids.Count;
            int selectionChangesBeforeRendered = selectionChanges.Count;

            // World (50,50) becomes screen (100, 140), where both hit features and the rendered
            // square overlap.
            PerformHitTest(new Point(50 * _projScale + _projOffsetX, _projOffsetY - 50 * _projScale));
            int pickedAfterRendered = pickedOids.Count;
            int selectionChangesAfterRendered = selectionChanges.Count;
            bool selectedCoarseInnerAfterRendered = _selectedOids.Contains(8);
            bool selectedRenderedAfterRendered = _selectedOids.Contains(999);

            long? lastPickedOid = pickedOids.Count > 0 ? pickedOids[^1] : null;
            long[] lastSelectionOids = selectionChanges.Count > 0 ? selectionChanges[^1] : Array.Empty<long>();

            // Requires exactly one pick and one selection event from the click, both naming only
            // 8, with 8 in _selectedOids and 999 absent.
            bool pass =
                renderedPick.Oid == 999 &&
                coarseOverlapPick.Oid == 8 &&
                coarseOuterPick.Oid == 7 &&
                pickedAfterRendered == pickedBeforeRendered + 1 &&
                selectionChangesAfterRendered == selectionChangesBeforeRendered + 1 &&
                lastPickedOid == 8 &&
                lastSelectionOids.Length == 1 &&
                lastSelectionOids[0] == 8 &&
                selectedCoarseInnerAfterRendered &&
                !selectedRenderedAfterRendered;

            return new LodOverlapPickIsolationSmokeResult(
                pass,
                renderedPick.Oid,
                coarseOverlapPick.Oid,
                coarseOuterPick.Oid,
                pickedAfterRendered - pickedBeforeRendered,
                selectionChangesAfterRendered - selectionChangesBeforeRendered,
                lastPickedOid,
                lastSelectionOids.Length,
                selectedCoarseInnerAfterRendered,
                selectedRenderedAfterRendered);
        }
        finally
        {
            // Unsubscribes, then restores all fields, just as the other pick checks do.
            FeaturePicked -= OnFeaturePicked;
            SpatialSelectionChanged -= OnSpatialSelectionChanged;
            _current = savedCurrent;
            _data = savedData;
            _hitData = savedHitData;
            _selectionData = savedSelectionData;
            _projReady = savedProjReady;
            _projScale = savedProjScale;
            _projOffsetX = savedProjOffsetX;
            _projOffsetY = savedProjOffsetY;
            _projCanvasHeight = savedProjCanvasHeight;
            _selectedOid = savedSelectedOid;
            _selectedOids.Clear();
            foreach (long oid in savedSelectedOids)
                _selectedOids.Add(oid);
            _focusedSelectionOids.Clear();
            foreach (long oid in savedFocusedSelectionOids)
                _focusedSelectionOids.Add(oid);
        }
    }

    /// <summary>
    /// Checks two things. Drawing the same labels twice hits the display cache the second time, and
    /// a label that exists only for display cannot be focused or selected, while a real point
    /// feature can.
    /// </summary>
    internal AnnotationDisplayCacheZoomIsolationSmokeResult RunAnnotationDisplayCacheZoomIsolationSmoke()
    {
        var selectionChanges = new List<long[]>();

        EnsureFeatureOverlay(400, 240);
        ClearFeatureOverlay();
        // Zeroes the cache counters so the snapshots below measure only this check's calls.
        ResetAnnotationDisplayCacheDebugState();

        // One point feature, oid 7 on layer 0 at (10,10). It becomes the data, hit and selection
        // source.
        var pointData = new GeometryData { FeatureCount = 1 };
        pointData.Points.Add(new PointF(10, 10));
        pointData.PointOids.Add(7);
        pointData.PointLayerIds.Add(0);
        pointData.Expand(0, 0);
        pointData.Expand(100, 100);
        pointData.BuildIndex();

        // Label-only data that is drawn but never installed into _data, _hitData or
        // _selectionData. Its fourth argument, 999, is the oid the later focus attempt uses.
        var annotationDisplayData = new GeometryData { FeatureCount = 1 };
        annotationDisplayData.AnnotationLabels.Add(new AnnotationLabel(
            80,
            80,
            "DISPLAY-ONLY",
            999,
            0,
            12,
            "Arial",
            false,
            false,
            false,
            null,
            null,
            0,
            0,
            0,
            0));
        // Gives the label data a 0..100 extent, matching the viewport passed to the label calls.
        annotationDisplayData.Expand(0, 0);
        annotationDisplayData.Expand(100, 100);

        // Only data and selection fields are saved, because this check never touches the
        // projection fields.
        var savedCurrent = _current;
        var savedData = _data;
        var savedHitData = _hitData;
        var savedSelectionData = _selectionData;
        var savedSelectedOids = _selectedOids.ToArray();
        var savedFocusedSelectionOids = _focusedSelectionOids.ToArray();
        var savedSelectedOid = _selectedOid;

        void OnSpatialSelectionChanged(object? sender, SpatialSelectionChangedEventArgs e)
            => selectionChanges.Add(e.SelectedOids.ToArray());

        SpatialSelectionChanged += OnSpatialSelectionChanged;

        try
        {
            _current = LayerActivationEventArgs.Empty;
            _data = pointData;
            _hitData = pointData;
            _selectionData = pointData;
            _selectedOid = null;
            _selectedOids.Clear();
            _focusedSelectionOids.Clear();

            // Counter snapshot taken before any label has been drawn.
            var beforeStore = GetAnnotationDisplayCacheDebugSnapshot();
            var labelViewport = new Bounds(0, 0, 100, 100);
            const double scale = 2.0;
            const double offsetX = 0;
            const double canvasHeight = 240;

            // The first draw is expected to add one miss and one store to the counters.
            AddAnnotationLabelsToOverlay(annotationDisplayData, labelViewport, scale, offsetX, canvasHeight, false, false);
            var afterMiss = GetAnnotationDisplayCacheDebugSnapshot();

            // The overlay is emptied before the second draw with the same arguments. The pass
            // condition requires a hit and still only one entry, so the cache outlives
            // ClearFeatureOverlay.
            ClearFeatureOverlay();
            AddAnnotationLabelsToOverlay(annotationDisplayData, labelViewport, scale, offsetX, canvasHeight, false, false);
            var afterHit = GetAnnotationDisplayCacheDebugSnapshot();

            int selectionChangesBeforeFocus = selectionChanges.Count;
            // Focusing 999 must return false and leave both the event count and the selection at
            // zero. The label's oid appears in no data the control selects from.
            bool displayOnlyFocused = TryFocusDisplayedFeature(LayerActivationEventArgs.Empty, 999);
            int selectionChangesAfterDisplayOnlyFocus = selectionChanges.Count - selectionChangesBeforeFocus;
            int selectedCountAfterDisplayOnlyFocus = _selectedOids.Count;

            int selectionChangesBeforePointFocus = selectionChanges.Count;
            // Focusing the real point must return true and raise exactly one selection event.
            bool pointFocused = TryFocusDisplayedFeature(LayerActivationEventArgs.Empty, 7);
            int selectionChangesAfterPointFocus = selectionChanges.Count - selectionChangesBeforePointFocus;
            bool selectedPoint = _selectedOids.Contains(7);
            bool selectedDisplayOnly = _selectedOids.Contains(999);

            long[] lastSelectionOids = selectionChanges.Count > 0 ? selectionChanges[^1] : Array.Empty<long>();

            // Combines the cache counter steps (miss and store, then a hit with one entry) with
            // the focus outcomes. The last selection must be exactly [7], and 999 must not be
            // selected.
            bool pass =
                afterMiss.Misses == beforeStore.Misses + 1 &&
                afterMiss.Stores == beforeStore.Stores + 1 &&
                afterHit.Hits == afterMiss.Hits + 1 &&
                afterHit.EntryCount == 1 &&
                !displayOnlyFocused &&
                selectionChangesAfterDisplayOnlyFocus == 0 &&
                selectedCountAfterDisplayOnlyFocus == 0 &&
                pointFocused &&
                selectionChangesAfterPointFocus == 1 &&
                lastSelectionOids.Length == 1 &&
                lastSelectionOids[0] == 7 &&
                selectedPoint &&
                !selectedDisplayOnly;

            return new AnnotationDisplayCacheZoomIsolationSmokeResult(
                pass,
                beforeStore,
                afterMiss,
                afterHit,
                displayOnlyFocused,
                selectionChangesAfterDisplayOnlyFocus,
                selectedCountAfterDisplayOnlyFocus,
                pointFocused,
                selectionChangesAfterPointFocus,
                lastSelectionOids.Length,
                selectedPoint,
                selectedDisplayOnly);
        }
        finally
        {
            // Removes the handler and writes back the saved data and selection fields.
            SpatialSelectionChanged -= OnSpatialSelectionChanged;
            _current = savedCurrent;
            _data = savedData;
            _hitData = savedHitData;
            _selectionData = savedSelectionData;
            _selectedOid = savedSelectedOid;
            _selectedOids.Clear();
            foreach (long oid in savedSelectedOids)
                _selectedOids.Add(oid);
            _focusedSelectionOids.Clear();
            foreach (long oid in savedFocusedSelectionOids)
                _focusedSelectionOids.Add(oid);
        }
    }

    /// <summary>
    /// Lays out a grid of labels, draws them twice at a map scale set by scaleDenominator, and
    /// reports cache counters, timings and overlay sizes. It also confirms that label drawing
    /// leaves the control's data and selection untouched.
    /// </summary>
    internal AnnotationDisplayCacheScaleSmokeResult RunAnnotationDisplayCacheScaleSmoke(
        int labelCount,
        int columns,
        long scaleDenominator)
    {
        // Clamps the inputs. A labelCount of 0 becomes 1, columns is held to 1..labelCount (50
        // columns with 10 labels becomes 10), and scaleDenominator is held to at least 1.
        labelCount = Math.Max(1, labelCount);
        columns = Math.Max(1, Math.Min(columns, labelCount));
        scaleDenominator = Math.Max(1, scaleDenominator);

        const double canvasWidth = 1280;
        const double canvasHeight = 720;
        // Grid spacing of one world unit between neighbouring labels.
        const double labelSpacingCss = 1.0;

        EnsureFeatureOverlay(canvasWidth, canvasHeight);
        ClearFeatureOverlay();
        ResetAnnotationDisplayCacheDebugState();

        var annotationData = new GeometryData { FeatureCount = labelCount };
        // Fills the grid row by row. With columns 3, label i = 7 gets column 7 % 3 = 1 and row 7 /
        // 3 = 2, so it sits at (1,2). Its text is "L8" and its id is 8.
        for (int i = 0; i < labelCount; i++)
        {
            int column = i % columns;
            int row = i / columns;
            double x = column * labelSpacingCss;
            double y = row * labelSpacingCss;
            annotationData.AnnotationLabels.Add(new AnnotationLabel(
                x,
                y,
                "L" + (i + 1).ToString(CultureInfo.InvariantCulture),
                i + 1,
                0,
                12,
                "Arial",
                false,
                false,
                false,
                null,
                null,
                0,
                0,
                0,
                0));
            // Grows the extent label by label; the viewport below is centred on it.
            annotationData.Expand(x, y);
        }

        // Only these fields are saved, because this check draws labels and changes nothing else
        // except the selection sets it clears.
        var savedData = _data;
        var savedHitData = _hitData;
        var savedSelectionData = _selectionData;
        var savedSelectedOids = _selectedOids.ToArray();
        var savedFocusedSelectionOids = _focusedSelectionOids.ToArray();

        // Empties both selection sets before drawing. The pass condition then requires them to be
        // still empty afterwards.
        _selectedOids.Clear();
        _focusedSelectionOids.Clear();
        try
        {
            // scaleMetersPerRank is world units per pixel (scaleDenominator ×
            // CssMetersPerPixelAt96Dpi), and scale is its reciprocal. A 1280 by 720 canvas then
            // covers 1280 × and 720 × that many units. A larger denominator widens the viewport,
            // which takes in more of the grid.
            double scaleMetersPerRank = scaleDenominator * CssMetersPerPixelAt96Dpi;
            double scale = 1.0 / scaleMetersPerRank;
            double viewportWidthMeters = canvasWidth * scaleMetersPerRank;
            double viewportHeightMeters = canvasHeight * scaleMetersPerRank;
            // Centre of the label extent. The viewport is laid symmetrically around it.
            double centerX = (annotationData.MinX + annotationData.MaxX) * 0.5;
            double centerY = (annotationData.MinY + annotationData.MaxY) * 0.5;
            var labelViewport = new Bounds(
                centerX - viewportWidthMeters * 0.5,
                centerY - viewportHeightMeters * 0.5,
                centerX + viewportWidthMeters * 0.5,
                centerY + viewportHeightMeters * 0.5);
            // Makes the viewport's MinX land at screen x 0, because MinX·scale + offsetX = 0.
            double offsetX = -labelViewport.MinX * scale;
            // Shifting the height by MinY·scale makes canvasHeight − y·scale equal 720 at MinY and
            // 0 at MaxY, since (MaxY − MinY)·scale is 720.
            double canvasHeightForScale = canvasHeight + labelViewport.MinY * scale;
            // Reported only; the pass condition doesn't use this count or the layout limits below.
            int expectedViewportLabels = CountViewportAnnotationLabels(annotationData, labelViewport);
            var layout = AnnotationLayoutOptions.CreateReadable(
                annotationData,
                labelViewport,
                canvasWidth,
                canvasHeight,
                scale,
                false);

            // Times the first draw, which is expected to miss and store. The milliseconds are
            // reported and not judged.
            var beforeFirst = GetAnnotationDisplayCacheDebugSnapshot();
            var firstSw = Stopwatch.StartNew();
            AddAnnotationLabelsToOverlay(annotationData, labelViewport, scale, offsetX, canvasHeightForScale, false, false);
            firstSw.Stop();
            var afterFirst = GetAnnotationDisplayCacheDebugSnapshot();
            // A null overlay counts as 0 children, which fails the overlayChildren > 0 condition.
            int overlayChildren = _featureOverlay?.Children.Count ?? 0;
            long firstMs = firstSw.ElapsedMilliseconds;

            // Second draw after clearing the overlay. It should be served from the cache and add
            // the same number of children as the first.
            ClearFeatureOverlay();
            var secondSw = Stopwatch.StartNew();
            AddAnnotationLabelsToOverlay(annotationData, labelViewport, scale, offsetX, canvasHeightForScale, false, false);
            secondSw.Stop();
            var afterSecond = GetAnnotationDisplayCacheDebugSnapshot();
            int secondOverlayChildren = _featureOverlay?.Children.Count ?? 0;
            long secondMs = secondSw.ElapsedMilliseconds;

            // Label drawing must neither replace _hitData or _data nor change their annotation
            // counts. Both checks use the counts in the snapshots.
            bool originalHitPreserved = ReferenceEquals(_hitData, savedHitData) &&
                afterSecond.HitDataAnnotationCount == beforeFirst.HitDataAnnotationCount;
            bool originalDataPreserved = ReferenceEquals(_data, savedData) &&
                afterSecond.DataAnnotationCount == beforeFirst.DataAnnotationCount;
            // Requires one miss and one store, then one hit with a single entry, and the same
            // non-zero child count on both draws. The original data and hit data must be kept and
            // both selection sets left empty.
            bool pass =
                afterFirst.Misses == beforeFirst.Misses + 1 &&
                afterFirst.Stores == beforeFirst.Stores + 1 &&
                afterSecond.Hits == afterFirst.Hits + 1 &&
                afterSecond.EntryCount == 1 &&
                overlayChildren > 0 &&
                secondOverlayChildren == overlayChildren &&
                originalHitPreserved &&
                originalDataPreserved &&
                _selectedOids.Count == 0 &&
                _focusedSelectionOids.Count == 0;

            return new AnnotationDisplayCacheScaleSmokeResult(
                pass,
                labelCount,
                columns,
                scaleDenominator,
                labelViewport.MinX,
                labelViewport.MinY,
                labelViewport.MaxX,
                labelViewport.MaxY,
                expectedViewportLabels,
                layout.MaxCandidateCount,
                layout.MaxVisibleLabels,
                firstMs,
                secondMs,
                beforeFirst,
                afterFirst,
                afterSecond,
                overlayChildren,
                secondOverlayChildren,
                originalHitPreserved,
                originalDataPreserved,
                _selectedOids.Count);
        }
        finally
        {
            // Writes back the saved data fields and selection sets by Clear and Add, keeping the
            // same collection instances.
            _data = savedData;
            _hitData = savedHitData;
            _selectionData = savedSelectionData;
            _selectedOids.Clear();
            foreach (long oid in savedSelectedOids)
                _selectedOids.Add(oid);
            _focusedSelectionOids.Clear();
            foreach (long oid in savedFocusedSelectionOids)
                _focusedSelectionOids.Add(oid);
        }

    private LayerActivationEventArgs? _current;
    /// <summary>
    /// When non-empty, this list takes precedence over _current for both the scene identity and
    /// viewport detail reads. Background work compares its captured reference against this field to
    /// detect a layer change.
    /// </summary>
    private IReadOnlyList<LayerActivationEventArgs>? _activeLayers;
    /// <summary>
    /// Key of the raster currently on screen. Render compares a fresh key against it to skip both
    /// redrawing and cache lookup.
    /// </summary>
    private string? _presentedRasterKey;
    private long _presentedDrawn;
    /// <summary>
    /// ShouldRequestViewportDetail requires this to be at least 2.0 before any detailed read is
    /// attempted.
    /// </summary>
    private double _zoom = 1.0;
    private Image? _previewImage;
    private string? _presentedPerfSummary;
    /// <summary>
    /// The dictionary holds the entries, while the linked list keeps LRU order with the most
    /// recently used key first. Both are only touched together.
    /// </summary>
    private readonly Dictionary<string, RasterCacheEntry> _rasterCache = new();
    private readonly LinkedList<string> _rasterCacheOrder = new();
    private readonly FastBitmapRenderer _fastRenderer;
    internal Border PreviewViewport;

    /// <summary>
    /// Static, so every instance of the control draws ids from one provider.
    /// </summary>
    private static readonly SessionCacheIdentityProvider s_cacheIdentityProvider = new();

    private string _presentedPerfSummary = string.Empty;
    private readonly object _nativeSessionLock = new();
    /// <summary>
    /// Keys compare ignoring case, so two keys that differ only in letter case map to the same
    /// native session.
    /// </summary>
    private readonly Dictionary<string, GdbPreviewNativeSession> _nativeSessions = new(StringComparer.OrdinalIgnoreCase);

    private readonly partial struct MapPoint : IEquatable<MapPoint>
    {
        /// <summary>
        /// Multiplies the first field's hash by a fixed constant before adding the second, so the
        /// two coordinates are not treated symmetrically. A point and the same point with its
        /// values swapped usually hash differently. Overflow in the product wraps under the default
        /// unchecked context.
        /// </summary>
        public override int GetHashCode()
        {
            return EqualityComparer<double>.Default.GetHashCode(_x) * -1521134295
                + EqualityComparer<double>.Default.GetHashCode(_y);
        }

        /// <summary>
        /// Boxed comparisons go to the typed overload, so null or any other type returns false.
        /// </summary>
        public override bool Equals(object? obj)
        {
            return obj is MapPoint other && Equals(other);
        }

        public bool Equals(MapPoint other)
        {
            // EqualityComparer<double>.Default uses double.Equals, which treats NaN as equal to
            // NaN, unlike the == operator. This keeps equal points hashing alike even when a
            // coordinate is NaN.
            return EqualityComparer<double>.Default.Equals(_x, other._x)
                && EqualityComparer<double>.Default.Equals(_y, other._y);
        }

        /// <summary>
        /// Lets callers write var (x, y) = point, with values read from the X and Y properties in
        /// that order.
        /// </summary>
        public void Deconstruct(out double X, out double Y)
        {
            X = this.X;
            Y = this.Y;
        }
    }
    private readonly partial struct SourcePickResult : IEquatable<SourcePickResult>
    {
        /// <summary>
        /// Sets Uncertain together with Activation and Oid, so a pick can hold an activation
        /// without any object id.
        /// </summary>
        public SourcePickResult(
            LayerActivationEventArgs Activation,
            long? Oid,
            bool Uncertain)
        {
            this.Activation = Activation;
            this.Oid = Oid;
            this.Uncertain = Uncertain;
        }

        public LayerActivationEventArgs Activation { get; init; }

        /// <summary>
        /// Null when the pick yielded no object id.
        /// </summary>
        public long? Oid { get; init; }
    }

        private readonly record struct PixelBounds(
            int MinX,
            int MinY,
            int MaxX,
            int MaxY);

    internal readonly record struct AnchoredZoomContractSmokeResult(
        bool Passed,
        int CursorCount,
        double MaxAnchorPixelError,
        double InteriorClampShift,
        bool DetachedViewClampedToBoundary);

    private sealed record AnnotationDisplayFrame(IReadOnlyList<AnnotationPlacement> Placements);

        private sealed partial record RasterCacheEntry(ImageSource Image, long Drawn, string PerfSummary, long EstimatedBytes);

        internal readonly partial struct AutomaticPrebuildSmokeResult : IEquatable<AutomaticPrebuildSmokeResult>
        {
            /// <summary>
            /// Compares all seventeen stored values in turn and stops at the first one that
            /// differs. Strings use the default string comparer, so the match is ordinal and
            /// case-sensitive, and two null strings count as equal.
            /// </summary>
            public bool Equals(AutomaticPrebuildSmokeResult other)
            {
                return EqualityComparer<bool>.Default.Equals(_passed, other._passed)
                    && EqualityComparer<string>.Default.Equals(_samplePath, other._samplePath)
                    && EqualityComparer<string>.Default.Equals(_layerName, other._layerName)
                    && EqualityComparer<long>.Default.Equals(_scaleDenominator, other._scaleDenominator)
                    && EqualityComparer<string>.Default.Equals(_cacheRoot, other._cacheRoot)
                    && EqualityComparer<string>.Default.Equals(_cachePath, other._cachePath)
                    && EqualityComparer<bool>.Default.Equals(_cacheExistedBefore, other._cacheExistedBefore)
                    && EqualityComparer<bool>.Default.Equals(_cacheExistsAfter, other._cacheExistsAfter)
                    && EqualityComparer<long>.Default.Equals(_cacheBytes, other._cacheBytes)
                    && EqualityComparer<int>.Default.Equals(_labelCount, other._labelCount)
                    && EqualityComparer<bool>.Default.Equals(_automaticKeyBuilt, other._automaticKeyBuilt)
                    && EqualityComparer<long>.Default.Equals(_waitMilliseconds, other._waitMilliseconds)
                    && EqualityComparer<long>.Default.Equals(_waitTargetMilliseconds, other._waitTargetMilliseconds)
                    && EqualityComparer<bool>.Default.Equals(_inFlightCleared, other._inFlightCleared)
                    && EqualityComparer<int>.Default.Equals(_dataAnnotationCount, other._dataAnnotationCount)
                    && EqualityComparer<int>.Default.Equals(_hitDataAnnotationCount, other._hitDataAnnotationCount)
                    && EqualityComparer<int>.Default.Equals(_selectedOidCount, other._selectedOidCount);
            }

            /// <summary>
            /// Lets a caller unpack the result positionally, as in var (passed, path, layer, ...) =
            /// result. The order of the out parameters sets the position of each value, so
            /// inserting a parameter shifts every later position at each call site that unpacks
            /// this way.
            /// </summary>
            public void Deconstruct(
                out bool Passed,
                out string SamplePath,
                out string LayerName,
                out long ScaleDenominator,
                out string CacheRoot,
                out string CachePath,
                out bool CacheExistedBefore,
                out bool CacheExistsAfter,
                out long CacheBytes,
                out int LabelCount,
                out bool AutomaticKeyBuilt,
                out long WaitMilliseconds,
                out long WaitTargetMilliseconds,
                out bool InFlightCleared,
                out int DataAnnotationCount,
                out int HitDataAnnotationCount,
                out int SelectedOidCount)
            {
                Passed = this.Passed;
                SamplePath = this.SamplePath;
                LayerName = this.LayerName;
                ScaleDenominator = this.ScaleDenominator;
                CacheRoot = this.CacheRoot;
                CachePath = this.CachePath;
                CacheExistedBefore = this.CacheExistedBefore;
                CacheExistsAfter = this.CacheExistsAfter;
                CacheBytes = this.CacheBytes;
                LabelCount = this.LabelCount;
                AutomaticKeyBuilt = this.AutomaticKeyBuilt;
                WaitMilliseconds = this.WaitMilliseconds;
                WaitTargetMilliseconds = this.WaitTargetMilliseconds;
                InFlightCleared = this.InFlightCleared;
                DataAnnotationCount = this.DataAnnotationCount;
                HitDataAnnotationCount = this.HitDataAnnotationCount;
                SelectedOidCount = this.SelectedOidCount;
            }
        }

    #region AnnotationDisplayCacheZoomIsolationSmokeResult

    internal readonly partial struct AnnotationDisplayCacheZoomIsolationSmokeResult : IEquatable<AnnotationDisplayCacheZoomIsolationSmokeResult>
    {
        /// <summary>
        /// Compares member by member with short-circuit &amp;&amp;, so the first difference ends
        /// the check. The three snapshot members go through the default comparer, which uses the
        /// snapshot type's IEquatable implementation if present and otherwise its Equals(object).
        /// </summary>
        public bool Equals(AnnotationDisplayCacheZoomIsolationSmokeResult other)
        {
            // Fetched once and reused for all three snapshot comparisons.
            var snapshotComparer = EqualityComparer<AnnotationDisplayCacheDebugSnapshot>.Default;
            return _passed == other._passed
                && snapshotComparer.Equals(_before, other._before)
                && snapshotComparer.Equals(_afterFirst, other._afterFirst)
                && snapshotComparer.Equals(_afterSecond, other._afterSecond)
                && _displayZoomResult == other._displayZoomResult
                && _displayZoomSelectionChangedDelta == other._displayZoomSelectionChangedDelta
                && _displayZoomSelectedOidCount == other._displayZoomSelectedOidCount
                && _factZoomResult == other._factZoomResult
                && _factZoomSelectionChangedDelta == other._factZoomSelectionChangedDelta
                && _lastSelectionOidCount == other._lastSelectionOidCount
                && _selectedContainsFactOid == other._selectedContainsFactOid
                && _selectedContainsDisplayOid == other._selectedContainsDisplayOid;
        }

        /// <summary>
        /// Enables positional syntax such as var (passed, before, ...) = result. Callers bind by
        /// position, so reordering these twelve parameters would silently shift every such
        /// deconstruction.
        /// </summary>
        public void Deconstruct(
            out bool Passed,
            out AnnotationDisplayCacheDebugSnapshot Before,
            out AnnotationDisplayCacheDebugSnapshot AfterFirst,
            out AnnotationDisplayCacheDebugSnapshot AfterSecond,
            out bool DisplayZoomResult,
            out int DisplayZoomSelectionChangedDelta,
            out int DisplayZoomSelectedOidCount,
            out bool FactZoomResult,
            out int FactZoomSelectionChangedDelta,
            out int LastSelectionOidCount,
            out bool SelectedContainsFactOid,
            out bool SelectedContainsDisplayOid)
        {
            // Each out value is copied from the property with the same name.
            Passed = this.Passed;
            Before = this.Before;
            AfterFirst = this.AfterFirst;
            AfterSecond = this.AfterSecond;
            DisplayZoomResult = this.DisplayZoomResult;
            DisplayZoomSelectionChangedDelta = this.DisplayZoomSelectionChangedDelta;
            DisplayZoomSelectedOidCount = this.DisplayZoomSelectedOidCount;
            FactZoomResult = this.FactZoomResult;
            FactZoomSelectionChangedDelta = this.FactZoomSelectionChangedDelta;
            LastSelectionOidCount = this.LastSelectionOidCount;
            SelectedContainsFactOid = this.SelectedContainsFactOid;
            SelectedContainsDisplayOid = this.SelectedContainsDisplayOid;
        }
    }

    #endregion


    /// <summary>
    /// Swaps in a one-feature selection and checks two things. Dimming of unselected features must
    /// be allowed in each case tested, and an overlay-only refresh must redraw the overlay without
    /// starting a new render or changing the presented raster key and summary. Every field it
    /// touches is captured first and restored in the finally block, including the overlay's
    /// children.
    /// </summary>
    internal SelectionDimmingInvariantSmokeResult RunSelectionDimmingInvariantSmoke()
    {
        var originalBaseHits = _selectedOids.ToArray();
        var originalData = _data;
        var originalHitData = _hitData;
        var originalSelectionData = _selectionData;
        var originalSelectionActivation = _selectionActivation;
        var originalPresentedRasterKey = _presentedRasterKey;
        var originalPresentedPerfSummary = _presentedPerfSummary;
        var originalProjReady = _projReady;
        var originalProjScale = _projScale;
        var originalProjOffsetX = _projOffsetX;
        var originalProjOffsetY = _projOffsetY;
        var originalSelectionOnlyPreviewMode = _selectionOnlyPreviewMode;
        EnsureSelectionOverlay(400, 240);
        var originalOverlayChildren = _selectionOverlay?.Children.Cast<UIElement>().ToArray() ?? Array.Empty<UIElement>();
        try
        {
            _selectedOids.Clear();
            _selectedOids.Add(7L);
            _presentedRasterKey = "selection-base-frame";
            _presentedPerfSummary = "selection-base-summary";
            // The placeholder Border makes sure the overlay has a child before the refresh,
            // starting from a known state.
            _selectionOverlay?.Children.Clear();
            _selectionOverlay?.Children.Add(new Border());
            _data = null;
            _hitData = null;
            _selectionData = null;
            _selectionActivation = null;

            // The second call runs with the same flag still set, so both results come from
            // selection-only mode.
            _selectionOnlyPreviewMode = true;
            var interactiveDimmingAllowed = ShouldDimUnselectedFeatures();
            var pdfLikeDimmingAllowed = ShouldDimUnselectedFeatures();
            _selectionOnlyPreviewMode = false;

            var annotationFrame = new GeometryData
            {
                FeatureCount = 1,
                FrameKind = GeometryFrameKind.Selection
            };
            // A closed 100 by 100 square tagged with OID 7 matches the selected OID, so the
            // refresh has something to draw.
            annotationFrame.PolygonParts.Add(BuildSmokeRing(
                (0d, 0d),
                (100d, 0d),
                (100d, 100d),
                (0d, 100d),
                (0d, 0d)));
            annotationFrame.Expand(0d, 0d);
            annotationFrame.Expand(100d, 100d);
            annotationFrame.TagFeature(7L);
            annotationFrame.BuildIndex();
            _selectionData = annotationFrame;

            var annotationCandidateDimmingAllowed = ShouldDimUnselectedFeatures();
            InvalidateSelectionPresentation();
            _projReady = true;
            _projScale = 1d;
            _projOffsetX = 0d;
            // With scale 1 and offsetY 100, ProjectToScreen maps map Y 0..100 to screen Y 100..0,
            // so the square fills the top-left 100 pixels.
            _projOffsetY = 100d;
            var requestIdBeforeOverlayOnly = _renderRequestId;
            RefreshSelectionOverlayOnly();

            // An unchanged request id shows that the overlay refresh did not queue a raster
            // render.
            var renderRequestIdStable = _renderRequestId == requestIdBeforeOverlayOnly;
            var rasterLineageUnchanged =
                string.Equals(_presentedRasterKey, "selection-base-frame", StringComparison.Ordinal) &&
                string.Equals(_presentedPerfSummary, "selection-base-summary", StringComparison.Ordinal);
            var overlayChildCountAfter = _selectionOverlay?.Children.Count ?? 0;
            // Compares the treatment of a fixed input colour against a fixed expected colour,
            // keeping the alpha of 73.
            var annotationTreatmentSuppressed = ApplyUnselectedColorTreatmentForSmoke(new RasterPaint(255, 0, 0, 73)) ==
                new RasterPaint(134, 121, 121, 73);

            var passed = interactiveDimmingAllowed &&
                annotationCandidateDimmingAllowed &&
                pdfLikeDimmingAllowed &&
                annotationTreatmentSuppressed &&
                renderRequestIdStable &&
                rasterLineageUnchanged &&
                overlayChildCountAfter > 0;
            return new SelectionDimmingInvariantSmokeResult(
                passed,
                interactiveDimmingAllowed,
                annotationCandidateDimmingAllowed,
                pdfLikeDimmingAllowed,
                annotationTreatmentSuppressed,
                renderRequestIdStable,
                rasterLineageUnchanged,
                overlayChildCountAfter > 0);
        }
        finally
        {
            _selectedOids.Clear();
            foreach (var oid in originalBaseHits)
                _selectedOids.Add(oid);
            _data = originalData;
            _hitData = originalHitData;
            _selectionData = originalSelectionData;
            _selectionActivation = originalSelectionActivation;
            _selectionOnlyPreviewMode = originalSelectionOnlyPreviewMode;
            _presentedRasterKey = originalPresentedRasterKey;
            _presentedPerfSummary = originalPresentedPerfSummary;
            _projReady = originalProjReady;
            _projScale = originalProjScale;
            _projOffsetX = originalProjOffsetX;
            _projOffsetY = originalProjOffsetY;
            if (_selectionOverlay is not null)
            {
                _selectionOverlay.Children.Clear();
                // The original child elements are added back in their captured order, which keeps
                // their z-order.
                foreach (var child in originalOverlayChildren)
                    _selectionOverlay.Children.Add(child);
            }
        }
    }

        internal bool RunLayoutInspectorContractForSmoke()
        {
            return LayoutEditor.RunInspectorContractForSmoke();
        }

    /// <summary>
    /// Builds a frame with a point (OID 7) and an annotation label (OID 8) at the same spot. It
    /// checks that the feature overlay draws only the label's TextBlock and no shape for the point.
    /// The overlay's children, visibility and transform are captured and restored afterwards.
    /// </summary>
    internal FeatureOverlayIsolationSmokeResult RunFeatureOverlayIsolationSmoke()
    {
        var extent = new Bounds(0, 0, 100, 100);
        var frame = new GeometryData
        {
            FeatureCount = 2
        };
        frame.Points.Add(new PointF(50, 50));
        frame.PointOids.Add(7L);
        frame.PointLayerIds.Add(0);
        frame.AnnotationLabels.Add(new AnnotationLabel(
            X: 50,
            Y: 50,
            Text: "ANNOTATION",
            Oid: 8L,
            AngleDeg: 0,
            HeightMm: 12,
            FontName: "Arial",
            Halo: false,
            Bold: false,
            Italic: false,
            Color: null,
            HaloColor: null,
            HaloThickness: 0,
            OffsetX: 0,
            HorizontalAlignment: 0,
            VerticalAlignment: 0));
        frame.Expand(0, 0);
        frame.Expand(100, 100);
        frame.BuildIndex();

        EnsureFeatureOverlay(400, 240);
        var originalOverlayChildren = _featureOverlay?.Children.Cast<UIElement>().ToArray() ?? Array.Empty<UIElement>();
        var originalOverlayVisibility = _featureOverlay?.Visibility ?? Visibility.Collapsed;
        var originalOverlayTransform = _featureOverlay?.RenderTransform;
        try
        {
            UpdateFeatureOverlay(frame, 400, 240, 2, 0, 220, extent);
            var children = _featureOverlay?.Children.Cast<UIElement>().ToArray() ?? Array.Empty<UIElement>();
            var onlyTextBlock = children.Length == 1 &&
                children[0] is TextBlock text &&
                string.Equals(text.Text, "ANNOTATION", StringComparison.Ordinal);
            // This holds only if every child is a TextBlock, and together with the single-child
            // check it rules out any geometry Path or marker.
            var noGeometryPaths = children.All(child => child is TextBlock);
            var passed = noGeometryPaths && onlyTextBlock;
            return new FeatureOverlayIsolationSmokeResult(passed, noGeometryPaths, onlyTextBlock);
        }
        finally
        {
            if (_featureOverlay is not null)
            {
                _featureOverlay.Children.Clear();
                foreach (var child in originalOverlayChildren)
                    _featureOverlay.Children.Add(child);
                _featureOverlay.Visibility = originalOverlayVisibility;
                // Identity is used when no transform was captured, so the overlay never keeps a
                // null transform.
                _featureOverlay.RenderTransform = originalOverlayTransform ?? System.Windows.Media.Transform.Identity;
            }
        }
    }

        /// <summary>
        /// Self-check that an advanced symbol changes the rendered result in a repeatable way. The
        /// layer is drawn three times with the same fit: once with a default symbol for the
        /// geometry kind, and twice with separate normalized clones of advancedSymbol. It passes
        /// when the baseline and the first advanced pass both draw something, the advanced
        /// fingerprint differs from the baseline, the two advanced passes give the same
        /// fingerprint, and the polygon metadata rule is met.
        /// </summary>
        internal AdvancedSymbologyHostSmokeResult RunAdvancedSymbologyHostSmoke(
            LayerActivationEventArgs activation,
            SymbolDefinition advancedSymbol,
            string outputPath = null)
        {
            GeometryData frame = InitializeLayerOverview(activation);
            // With no drawable geometry or bounds, a result with every flag false is returned and
            // the frame is never rasterized.
            if (!HasDrawableGeometry(frame) || !frame.HasBounds)
            {
                return new AdvancedSymbologyHostSmokeResult(false, false, 0, 0, false, string.Empty, string.Empty);
            }

            // The spatial index is built before rendering, and its IndexBuilt flag is reported in
            // the result.
            frame.BuildIndex();
            double dataWidth = Math.Max(frame.MaxX - frame.MinX, 1e-9);
            double dataHeight = Math.Max(frame.MaxY - frame.MinY, 1e-9);
            double scale = Math.Min((640 - 24.0) / dataWidth, (420 - 24.0) / dataHeight);
            double offsetX = (640 - dataWidth * scale) * 0.5 - frame.MinX * scale;
            double offsetY = (420 + dataHeight * scale) * 0.5 + frame.MinY * scale;
            var viewport = new Bounds(frame.MinX, frame.MinY, frame.MaxX, frame.MaxY);
            double mapTolerance = 0.5 / Math.Max(scale, 1e-9);
            SymbolDefinition baseline = SymbolDefinition.CreateDefault(advancedSymbol.Geometry);

            (long Count, string Fingerprint, int MetadataCount, BitmapSource Frame) Capture(SymbolDefinition symbol)
            {
                // Renders the frame with one symbol and returns the visible pixel count, the style
                // fingerprint and the bitmap. When rasterizing or Present fails, it returns the
                // raster count and a null bitmap instead.
                ResolvedSymbolStyle resolved = symbol.Resolve();
                ResolvedSymbolStyle diagnostic = resolved;
                string diagnosticFingerprint = diagnostic.Fingerprint;
                // For advanced renderers the render callbacks are cleared before the fingerprint
                // is taken, so it reflects only the declared style data. The callbacks are cleared
                // on diagnostic after the render style has been resolved from the symbol.
                if (symbol.HasAdvancedRenderer)
                {
                    diagnostic.RenderCallback = null;
                    diagnostic.PointGlyphRenderCallback = null;
                    diagnosticFingerprint = diagnostic.Fingerprint;
                }
                BitmapSource image;
                lock (_rasterLock)
                {
                    ConfigureRendererPalette(true);
                    _fastRenderer.SetBackgroundAlpha(0);
                    long rasterized = RasterizeFrame(
                        frame,
                        viewport,
                        mapTolerance,
                        scale,
                        offsetX,
                        offsetY,
                        640,
                        420,
                        CancellationToken.None,
                        new RenderPerfInfo(),
                        new[] { resolved });
                    image = _fastRenderer.Present() as BitmapSource;
                    if (rasterized <= 0 || image == null)
                    {
                        return (rasterized, diagnosticFingerprint, 0, null);
                    }
                    int stride = image.PixelWidth * 4;
                    var pixels = new byte[stride * image.PixelHeight];
                    image.CopyPixels(pixels, stride, 0);
                    int visiblePixels = 0;
                    // Counts pixels with nonzero alpha. Because the background alpha was set to 0,
                    // these are the pixels the symbol drew.
                    for (int alphaOffset = 3; alphaOffset < pixels.Length; alphaOffset += 4)
                    {
                        if (pixels[alphaOffset] > 0)
                        {
                            visiblePixels++;
                        }
                    }
                    return (visiblePixels, diagnosticFingerprint, 0, image);
                }
            }

            var baselineFrame = Capture(baseline);
            // Each advanced pass uses its own normalized clone, so normalization never changes the
            // caller's symbol, and the replay starts from the same input as the first pass.
            var advancedFrame = Capture(advancedSymbol.Clone().Normalize());
            var advancedReplay = Capture(advancedSymbol.Clone().Normalize());
            if (!string.IsNullOrWhiteSpace(outputPath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(outputPath));
                var encoder = new PngBitmapEncoder();
                // The saved PNG is the first advanced pass, not the baseline or the replay.
                encoder.Frames.Add(BitmapFrame.Create(advancedFrame.Frame));
                using FileStream stream = File.Create(outputPath);
                encoder.Save(stream);
            }
            return new AdvancedSymbologyHostSmokeResult(
                baselineFrame.Count > 0
                && advancedFrame.Count > 0
                && !string.Equals(baselineFrame.Fingerprint, advancedFrame.Fingerprint, StringComparison.Ordinal)
                && string.Equals(advancedFrame.Fingerprint, advancedReplay.Fingerprint, StringComparison.Ordinal)
                && (advancedSymbol.Geometry != SymbolGeometryKind.Polygon || advancedFrame.MetadataCount >= 5),
                frame.IndexBuilt,
                advancedFrame.Count,
                advancedFrame.MetadataCount,
                string.Equals(advancedFrame.Fingerprint, advancedReplay.Fingerprint, StringComparison.Ordinal),
                baselineFrame.Fingerprint,
                advancedFrame.Fingerprint);
        }
    }
}
