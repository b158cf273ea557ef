/*
 * Runs the native editing library through the real kernel with the FileGDB, Shapefile and
 * PersonalGDB modules. It covers catalog metadata, reads by cursor, FID, box, sample and page,
 * preview frames, attribute change sets with conflict detection, exports between formats, recovery
 * of an interrupted shapefile swap, and the ABI probe. For every test, the constructor builds a
 * fresh .gdb holding point layer pts and geometryless table tbl, plus a shapefile of the same
 * three points keeping only NAME, CODE and VAL. Tests that write to these files therefore do not
 * affect each other. Sessions come from one static Kernel.
 */
using System.Globalization;
using GDBPreviewer.Abstractions;
using GDBPreviewer.Kernel;
using GDBPreviewer.Modules.FileGdb;
using GDBPreviewer.Modules.PersonalGdb;
using GDBPreviewer.Modules.Shapefile;
using GdbSchemaParser;
using Xunit;

namespace GDBPreviewer.Core.Tests;

/// <summary>
/// Disabling parallelization keeps this collection from running alongside others, because the
/// environment variable set in the swap test is visible to the whole process.
/// </summary>
[CollectionDefinition(nameof(GdbEditNativeTests), DisableParallelization = true)]
public sealed class GdbEditNativeCollection { }

/// <summary>
/// Issue 3: gdbedit.dll under the real kernel and sessions. Each test gets a fresh .gdb (point layer
/// "pts" plus table "tbl") and .shp made by ogr2ogr. The collection runs alone because the swap test
/// sets the process-wide commit-crash switch.
/// </summary>
[Collection(nameof(GdbEditNativeTests))]
public sealed class GdbEditNativeTests : IDisposable
{
    /// <summary>
    /// The non-ASCII NAME and the full timestamp check UTF-8 round trips and date-time formatting.
    /// </summary>
    private const string Point1 = """
        {"type":"Feature","properties":{"NAME":"甲","CODE":1,"VAL":1.5,"WHEN":"2020-01-02T03:04:05"},"geometry":{"type":"Point","coordinates":[500000.125,3000000.25]}}
        """;
    /// <summary>
    /// VAL and WHEN are null and read back as null. This is the row the change-set tests edit: FID
    /// 2 in the .gdb and FID 1 in the shapefile.
    /// </summary>
    private const string Point2 = """
        {"type":"Feature","properties":{"NAME":"b","CODE":2,"VAL":null,"WHEN":null},"geometry":{"type":"Point","coordinates":[500100.5,3000200.75]}}
        """;
    /// <summary>
    /// The three points bound the extent. X spans 500000.125 to 500300 and Y spans 3000000.25
    /// (Point1) to 3000200.75 (Point2), which is the LayerExtent asserted below.
    /// </summary>
    private const string Point3 = """
        {"type":"Feature","properties":{"NAME":"c","CODE":3,"VAL":3.25,"WHEN":"2021-05-06T07:08:09"},"geometry":{"type":"Point","coordinates":[500300,3000050]}}
        """;

    private readonly TestData _data = new();
    private readonly string _gdb;
    private readonly string _shp;

    public GdbEditNativeTests()
    {
        var points = TestData.FeatureCollection(32650, Point1, Point2, Point3);
        _gdb = _data.Ogr2Ogr(points, "OpenFileGDB", _data.PathOf("src.gdb"), "-nln", "pts");
        // -nlt NONE creates tbl without geometry, and -update appends it to the same .gdb with two
        // rows.
        _data.Ogr2Ogr(TestData.FeatureCollection(32650,
                """{"type":"Feature","properties":{"K":"a"},"geometry":null}""",
                """{"type":"Feature","properties":{"K":"b"},"geometry":null}"""),
            "OpenFileGDB", _gdb, "-update", "-nln", "tbl", "-nlt", "NONE");
        // -select drops WHEN, so the shapefile has three fields; ENCODING=UTF-8 lets 甲 survive in
        // the .dbf.
        _shp = _data.Ogr2Ogr(points, "ESRI Shapefile", _data.PathOf("pts.shp"), "-select", "NAME,CODE,VAL",
            "-lco", "ENCODING=UTF-8");
    }

    public void Dispose() => _data.Dispose();

    /// <summary>
    /// Shared by all tests; each Open returns its own session, which the test disposes.
    /// </summary>
    private static readonly IPreviewerKernel Kernel = new PreviewerKernelBuilder()
        .AddModule(new FileGdbPreviewerModule())
        .AddModule(new ShapefilePreviewerModule())
        .AddModule(new PersonalGdbPreviewerModule())
        .Build();

    /// <summary>
    /// Single throws if the name is missing or appears twice.
    /// </summary>
    private static int IndexOf(IDataSourceSession session, string name) =>
        session.GetLayers().Single(layer => layer.Name == name).Index;

    /// <summary>
    /// Builds name:NativeType strings. The numeric type codes are compared exactly as reported, so
    /// any change in type mapping shows up as a different signature.
    /// </summary>
    private static string[] FieldSignature(LayerDescriptor layer) =>
        layer.Fields.Select(field => field.Name + ":" + field.NativeType).ToArray();

    [Fact]
    public void Catalog_reports_layers_fields_kinds_counts_extent_crs_and_capabilities()
    {
        using var gdb = Kernel.Open(_gdb);
        var pts = gdb.GetLayers().Single(layer => layer.Name == "pts");
        var tbl = gdb.GetLayers().Single(layer => layer.Name == "tbl");
        Assert.Equal((PreviewerGeometryKind.Point, 3L), (pts.GeometryKind, pts.FeatureCount));
        // WHEN exists only in the .gdb; signatures follow the field order.
        Assert.Equal(new[] { "NAME:4", "CODE:0", "VAL:2", "WHEN:11" }, FieldSignature(pts));
        Assert.Equal((PreviewerGeometryKind.None, 2L), (tbl.GeometryKind, tbl.FeatureCount));
        Assert.Equal("WGS 84 / UTM zone 50N", pts.SpatialReferenceName);
        var extent = new LayerExtent(500000.125, 3000000.25, 500300, 3000200.75);
        Assert.Equal(extent, gdb.GetLayerExtent(pts.Index));
        // The point layer reports all seven capabilities as true, while the table cannot export
        // spatially.
        Assert.Equal(new LayerCapabilityDescriptor(true, true, true, true, true, true, true), gdb.GetLayerCapabilities(pts.Index));
        Assert.False(gdb.GetLayerCapabilities(tbl.Index).CanExportSpatial);

        using var shp = Kernel.Open(_shp);
        var layer = Assert.Single(shp.GetLayers());
        Assert.Equal((PreviewerGeometryKind.Point, 3L), (layer.GeometryKind, layer.FeatureCount));
        Assert.Equal(new[] { "NAME:4", "CODE:0", "VAL:2" }, FieldSignature(layer));
        // The shapefile holds the same coordinates, so its extent equals the .gdb extent.
        Assert.Equal(extent, shp.GetLayerExtent(0));

        // The .prj (ESRI dialect) and the FileGDB WKT name the same CRS differently.
        var gdbWkt = GdbReadNative.ReadLayers(_gdb).Single(l => l.Name == "pts").SpatialRefWkt;
        var shpWkt = GdbReadNative.ReadLayers(_shp).Single().SpatialRefWkt;
        Assert.StartsWith("PROJCS[\"WGS 84 / UTM zone 50N\"", gdbWkt);
        // Equivalence compares what the CRS means, not its text, so differing WKT names still
        // match while EPSG:4326 does not.
        Assert.True(GdbReadNative.AreSpatialReferencesEquivalent(gdbWkt, shpWkt));
        Assert.False(GdbReadNative.AreSpatialReferencesEquivalent(gdbWkt, "EPSG:4326"));
    }

    [Fact]
    public void Reads_return_rows_values_and_geometry_by_cursor_fid_box_sample_and_page()
    {
        using var s = Kernel.Open(_gdb);
        var pts = IndexOf(s, "pts");
        var rows = s.ReadFeatures(pts, 4, false, 0);
        // FileGDB FIDs start at 1; the shapefile below numbers from 0.
        Assert.Equal(new long[] { 1, 2, 3 }, rows.Select(row => row.Fid));
        // The date-time is rendered as yyyy/MM/dd HH:mm:ss and the numbers as plain invariant
        // text.
        Assert.Equal(new[] { "甲", "1", "1.5", "2020/01/02 03:04:05" }, rows[0].Values);
        Assert.Equal(new[] { "b", "2", null, null }, rows[1].Values);
        // In WKB, byte 0 holds the byte order and bytes 1 to 4 the geometry type, so the point's X
        // starts at offset 5.
        Assert.Equal(500000.125, BitConverter.ToDouble(rows[0].Wkb!, 5));

        var streamed = new List<long>();
        // The callback returns false once two rows have been collected, so streaming stops there
        // and returns 2.
        Assert.Equal(2, s.ReadFeaturesStreaming(pts, 1, false, row => { streamed.Add(row.Fid); return streamed.Count < 2; }));
        // Rows come back in the requested order; the unknown FID 99 is skipped rather than raising
        // an error.
        Assert.Equal(new long[] { 3, 1 }, s.ReadFeaturesByFids(pts, new long[] { 3, 99, 1 }).Select(row => row.Fid));
        Assert.Equal("c", s.ReadFeaturesByFids(pts, new long[] { 3 }).Single().Values[0]);

        var inBox = s.ReadFeaturesInBounds(pts, 500050, 3000000, 500400, 3000300, 1, false, 0);
        // The box starts at X 500050, which excludes Point1 at 500000.125 and keeps b and c.
        Assert.Equal(new[] { "b", "c" }, inBox.Select(row => row.Values[0]));
        // The narrower box 500250–500400 by 3000000–3000100 holds only Point3 at (500300,
        // 3000050). Asking for field 1 alone returns just CODE "3".
        Assert.Equal(new[] { "3" }, s.ReadFeaturesInBounds(pts, 500250, 3000000, 500400, 3000100, new[] { 1 }, 0).Single().Values);
        Assert.All(s.ReadSampledFeatures(pts, 3, 2), row => Assert.NotNull(row.Wkb));
        Assert.Equal(2, s.ReadSampledFeatures(pts, 3, 2).Count);

        // The page holds the last row: three features in total, an earlier page before it and none
        // after it.
        var page = s.ReadAttributePage(new AttributePageRequest(pts, 1, 2, 2));
        Assert.Equal((3L, true, false), (page.TotalFeatureCount, page.HasPreviousPage, page.HasNextPage));
        Assert.Equal(new[] { "c", "3" }, Assert.Single(page.Rows).Values);
        // A page over an explicit FID list counts that list, not the layer.
        var listed = s.ReadAttributePage(new AttributePageRequest(pts, 0, 1, 2, null, new long[] { 3 }));
        Assert.Equal((1L, false), (listed.TotalFeatureCount, listed.HasNextPage));

        using var shp = Kernel.Open(_shp);
        // Shapefile FIDs start at 0, so Point2 is FID 1 there.
        Assert.Equal(new long[] { 0, 1, 2 }, shp.ReadFeatures(0, 3, false, 0).Select(row => row.Fid));
        Assert.Equal(new[] { "甲", "1" }, shp.ReadFeaturesByFids(0, new long[] { 0 }).Single().Values.Take(2));
        Assert.Equal("c", Assert.Single(shp.ReadAttributePage(new AttributePageRequest(0, 1, 2, 1)).Rows).Values[0]);
        Assert.Equal(new long[] { 1, 2 }, shp.ReadSampledFeatures(0, 3, 3).Select(row => row.Fid));
    }

    [Fact]
    public void Preview_frames_sample_the_overview_and_filter_the_viewport()
    {
        using var s = Kernel.Open(_gdb);
        var pts = IndexOf(s, "pts");
        // The overview returns 2 of the 3 features and flags the frame as truncated.
        var overview = s.ReadPreviewFrame(new PreviewFrameRequest(pts, PreviewFrameKind.Overview, default, 100, 100, 1, 2, 0));
        Assert.Equal((2, true), (overview.ReturnedFeatureCount, overview.Truncated));
        var viewport = s.ReadPreviewFrame(new PreviewFrameRequest(pts, PreviewFrameKind.Viewport,
            new LayerExtent(500050, 3000000, 500400, 3000300), 350, 300, 1, 0, 0));
        // The same box as the read test returns FIDs 2 and 3 with no issues.
        Assert.Equal(new long[] { 2, 3 }, viewport.Features.Select(feature => feature.Fid));
        Assert.Empty(viewport.Issues);
        // An extent whose minimum exceeds its maximum yields a single preview.bounds.invalid issue
        // rather than an exception.
        var invalid = s.ReadPreviewFrame(new PreviewFrameRequest(pts, PreviewFrameKind.Viewport,
            new LayerExtent(1, 1, 0, 0), 10, 10, 1, 0, 0));
        Assert.Equal("preview.bounds.invalid", Assert.Single(invalid.Issues).Code);
    }

    /// <summary>
    /// Builds a one-row change set that moves NAME from original to value and CODE from 2 to 20.
    /// CODE's original is fixed at 2, so once the first set commits, a second one conflicts on both
    /// fields.
    /// </summary>
    private static AttributeChangeSetDescriptor Change(int layer, string name, long fid, string original, string value) =>
        new(Guid.NewGuid(), layer, name, "", new[]
        {
            new AttributeRowChangeDescriptor(fid, "", new[]
            {
                new AttributeFieldChangeDescriptor("NAME", new AttributeValueDescriptor(AttributeValueKind.String, original),
                    new AttributeValueDescriptor(AttributeValueKind.String, value)),
                new AttributeFieldChangeDescriptor("CODE", new AttributeValueDescriptor(AttributeValueKind.Int64, "2"),
                    new AttributeValueDescriptor(AttributeValueKind.Int64, "20")),
            }),
        });

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Attribute_change_set_writes_and_reads_back_and_a_stale_original_is_a_conflict(bool fileGdb)
    {
        var path = fileGdb ? _gdb : _shp;
        // Point2 is FID 2 in the .gdb and FID 1 in the shapefile.
        long fid = fileGdb ? 2 : 1;
        using (var s = Kernel.Open(path))
        {
            var layer = fileGdb ? IndexOf(s, "pts") : 0;
            var name = s.GetLayers().Single(l => l.Index == layer).Name;
            var result = s.ApplyAttributeChangeSet(Change(layer, name, fid, "b", "乙"));
            Assert.True(result.Status == AttributeCommitStatus.Committed, result.Message);

            // Still claims "b" and 2 as the originals, but the row now holds 乙 and 20, so each
            // field conflicts and reports its current value.
            var stale = s.ApplyAttributeChangeSet(Change(layer, name, fid, "b", "丙"));
            Assert.NotEqual(AttributeCommitStatus.Committed, stale.Status);
            Assert.Equal(new[] { "NAME=乙", "CODE=20" },
                stale.Conflicts.Select(c => c.FieldName + "=" + c.ActualValue.CanonicalValue));
        }

        // Reopening proves the commit reached the file and not only the session.
        using var reopened = Kernel.Open(path);
        var row = reopened.ReadFeaturesByFids(fileGdb ? IndexOf(reopened, "pts") : 0, new[] { fid }).Single();
        Assert.Equal(new[] { "乙", "20" }, row.Values.Take(2));
    }

    private ExportResultDescriptor Export(IDataSourceSession session, ExportRequestDescriptor request)
    {
        // Plan issues and result issues serve as the assertion messages, so a refused or failed
        // export shows why.
        var plan = session.CreateExportPlan(request);
        Assert.True(plan.CanExecute, string.Join("; ", plan.Issues.Select(issue => issue.Message)));
        var result = session.ExecuteExportPlan(plan);
        Assert.True(result.Succeeded, result.Message + string.Join("; ", result.Issues.Select(issue => issue.Message)));
        return result;
    }

    [Fact]
    public void Export_layer_and_selection_between_gdb_and_shp_and_whole_gdb_pass_the_integrity_check()
    {
        using (var gdb = Kernel.Open(_gdb))
        {
            var pts = IndexOf(gdb, "pts");
            Export(gdb, new ExportRequestDescriptor(PreviewerExportScope.Layer, _gdb, _data.PathOf("layer.shp"),
                PreviewerExportFormat.Shapefile, pts, "pts"));
            // The FIDs are given as 3 then 1, and sel.shp holds c before 甲, so the export keeps
            // the requested order.
            Export(gdb, new ExportRequestDescriptor(PreviewerExportScope.SelectedFeatures, _gdb, _data.PathOf("sel.shp"),
                PreviewerExportFormat.Shapefile, pts, "pts", FeatureIds: new long[] { 3, 1 }));
            var whole = Export(gdb, new ExportRequestDescriptor(PreviewerExportScope.DataSource, _gdb, _data.PathOf("whole.gdb"),
                PreviewerExportFormat.FileGdb));
            // The whole-source export writes both pts and tbl.
            Assert.Equal(2, whole.LayerCount);
        }

        using (var layer = Kernel.Open(_data.PathOf("layer.shp")))
        {
            // In the shapefile, WHEN gets the same native type code as NAME, and its value reads
            // back as the formatted date-time text.
            Assert.Equal(new[] { "NAME:4", "CODE:0", "VAL:2", "WHEN:4" }, FieldSignature(layer.GetLayers().Single()));
            var first = layer.ReadFeatures(0, 4, false, 0)[0].Values;
            Assert.Equal(("甲", "1", 1.5, "2020/01/02 03:04:05"),
                (first[0], first[1], double.Parse(first[2]!, CultureInfo.InvariantCulture), first[3]));
        }

        using (var selected = Kernel.Open(_data.PathOf("sel.shp")))
            Assert.Equal(new[] { "c", "甲" }, selected.ReadFeatures(0, 1, false, 0).Select(row => row.Values[0]));

        using (var shp = Kernel.Open(_shp))
            Export(shp, new ExportRequestDescriptor(PreviewerExportScope.Layer, _shp, _data.PathOf("fromshp.gdb"),
                PreviewerExportFormat.FileGdb, 0, "pts"));
        using var fromShp = Kernel.Open(_data.PathOf("fromshp.gdb"));
        // The shapefile-to-.gdb export keeps all three features and the three fields.
        Assert.Equal(3L, fromShp.GetLayers().Single().FeatureCount);
        Assert.Equal(new[] { "NAME:4", "CODE:0", "VAL:2" }, FieldSignature(fromShp.GetLayers().Single()));
    }

    private const string Dated = """
        {"type":"Feature","properties":{"name":"a","count":3,"visited":"2024-01-15"},"geometry":{"type":"Point","coordinates":[500000,3000000]}}
        """;

    /// <summary>
    /// Writes a shapefile named after name and exports it to a .gdb of the same name, passing name
    /// as both the source and target layer name.
    /// </summary>
    private string ExportShapefileToGdb(string name)
    {
        var source = _data.Ogr2Ogr(TestData.FeatureCollection(32650, Dated), "ESRI Shapefile", _data.PathOf(name + ".shp"));
        using (var shp = Kernel.Open(source))
            Export(shp, new ExportRequestDescriptor(PreviewerExportScope.Layer, source, _data.PathOf(name + ".gdb"),
                PreviewerExportFormat.FileGdb, 0, name, name));
        return _data.PathOf(name + ".gdb");
    }

    [Fact]
    public void Shapefile_dates_export_to_gdb_as_date_times()
    {
        using var output = Kernel.Open(ExportShapefileToGdb("src"));
        // visited gets the same type code as the .gdb WHEN field, and the date-only value gains a
        // midnight time.
        Assert.Equal(new[] { "name:4", "count:0", "visited:11" }, FieldSignature(output.GetLayers().Single()));
        Assert.Equal("2024/01/15 00:00:00", output.ReadFeatures(0, 3, false, 0)[0].Values[2]);
    }

    [Theory]
    [InlineData("site-points", "site_points")]
    [InlineData("gdb_sites", "_gdb_sites")]
    public void Layer_names_the_gdb_writer_rewrites_export_under_the_rewritten_name(string name, string written)
    {
        using var output = Kernel.Open(ExportShapefileToGdb(name));
        Assert.Equal(written, output.GetLayers().Single().Name);
    }

    [Fact]
    public void Export_to_shp_cuts_text_longer_than_the_dbf_field()
    {
        // Each repeat is 2 CJK characters of 3 UTF-8 bytes plus 8 ASCII bytes, 14 bytes in all, so
        // 24 repeats give 336 bytes, beyond the 254-byte .dbf text field.
        var note = string.Concat(Enumerable.Repeat("注记abcdefgh", 24));
        var gdb = _data.Ogr2Ogr(TestData.FeatureCollection(32650,
                """{"type":"Feature","properties":{"NOTE":""" + "\"" + note + "\"" + """},"geometry":{"type":"Point","coordinates":[500000,3000000]}}"""),
            "OpenFileGDB", _data.PathOf("long.gdb"), "-nln", "long");
        using (var session = Kernel.Open(gdb))
            Export(session, new ExportRequestDescriptor(PreviewerExportScope.Layer, gdb, _data.PathOf("long.shp"),
                PreviewerExportFormat.Shapefile, 0, "long"));
        using var output = Kernel.Open(_data.PathOf("long.shp"));
        var value = output.ReadFeatures(0, 1, false, 0)[0].Values[0]!;
        // The argument order checks that the read value is a prefix of note, so the cut removes
        // only the tail.
        Assert.StartsWith(value, note);
        // A cut that does not split a 3-byte character can fall up to 2 bytes short of 254, hence
        // 252 to 254.
        Assert.InRange(System.Text.Encoding.UTF8.GetByteCount(value), 252, 254);
    }

    [Fact]
    public void A_gdb_integer_edit_that_does_not_fit_rejects_the_change_set_and_leaves_the_file_unchanged()
    {
        using (var s = Kernel.Open(_gdb))
        {
            // 3000000000 exceeds 2147483647, the largest 32-bit signed integer. The whole set is
            // rolled back, so the valid NAME edit is not written either.
            var result = s.ApplyAttributeChangeSet(new AttributeChangeSetDescriptor(Guid.NewGuid(), IndexOf(s, "pts"), "pts", "", new[]
            {
                new AttributeRowChangeDescriptor(2, "", new[]
                {
                    new AttributeFieldChangeDescriptor("NAME", new AttributeValueDescriptor(AttributeValueKind.String, "b"),
                        new AttributeValueDescriptor(AttributeValueKind.String, "乙")),
                    new AttributeFieldChangeDescriptor("CODE", new AttributeValueDescriptor(AttributeValueKind.Int64, "2"),
                        new AttributeValueDescriptor(AttributeValueKind.Int64, "3000000000")),
                }),
            }));
            Assert.Equal(AttributeCommitStatus.RolledBack, result.Status);
        }

        using var reopened = Kernel.Open(_gdb);
        Assert.Equal(new[] { "b", "2" }, reopened.ReadFeaturesByFids(IndexOf(reopened, "pts"), new[] { 2L }).Single().Values.Take(2));
    }

    [Fact]
    public void Export_to_gdb_keeps_coordinates_finer_than_the_default_grid()
    {
        // OpenFileGDB snaps projected coordinates to a 1e-4 grid by default; the writer must pick a finer one.
        var fine = TestData.FeatureCollection(32650,
            """{"type":"Feature","properties":{"N":1},"geometry":{"type":"Point","coordinates":[500000.123456789,3000000.987654321]}}""",
            """{"type":"Feature","properties":{"N":2},"geometry":{"type":"Point","coordinates":[500100.5,3000100.5]}}""");
        var shpPath = _data.Ogr2Ogr(fine, "ESRI Shapefile", _data.PathOf("fine.shp"));
        // A scale of 1e9 with origins just below the coordinates gives a grid far finer than the
        // 1e-8 tolerance checked below.
        var gdbPath = _data.Ogr2Ogr(fine, "OpenFileGDB", _data.PathOf("fine.gdb"), "-nln", "fine",
            "-lco", "XYSCALE=1e9", "-lco", "XORIGIN=499000", "-lco", "YORIGIN=2999000");
        // One source has no grid (shapefile) and one has a fine grid (.gdb); each export must keep
        // X within 1e-8.
        foreach (var (source, target) in new[] { (shpPath, "fromshp.gdb"), (gdbPath, "fromgdb.gdb") })
        {
            using (var session = Kernel.Open(source))
                Export(session, new ExportRequestDescriptor(PreviewerExportScope.Layer, source, _data.PathOf(target),
                    PreviewerExportFormat.FileGdb, 0, session.GetLayers()[0].Name));
            using var output = Kernel.Open(_data.PathOf(target));
            Assert.Equal(500000.123456789, BitConverter.ToDouble(output.ReadFeatures(0, 0, true, 1)[0].Wkb!, 5), 1e-8);
        }
    }

    [Fact]
    public void Opening_a_shapefile_whose_export_swap_was_interrupted_rolls_the_old_files_back()
    {
        var target = _data.PathOf("swap.shp");
        // The target already exists, so the export has to swap new files in place of these.
        File.Copy(_shp, target);
        foreach (var ext in new[] { ".shx", ".dbf", ".prj", ".cpg" })
            File.Copy(Path.ChangeExtension(_shp, ext), Path.ChangeExtension(target, ext));

        using (var gdb = Kernel.Open(_gdb))
        {
            var plan = gdb.CreateExportPlan(new ExportRequestDescriptor(PreviewerExportScope.SelectedFeatures, _gdb, target,
                PreviewerExportFormat.Shapefile, IndexOf(gdb, "pts"), "pts", FeatureIds: new long[] { 1 }));
            // Cleared in finally so that no later test in the process sees the crash switch.
            Environment.SetEnvironmentVariable("GDBPREVIEWER_TEST_SHAPEFILE_COMMIT_CRASH", "1");
            // The interrupted commit may surface either as a failed result or as an IOException;
            // both are accepted.
            try { Assert.False(gdb.ExecuteExportPlan(plan).Succeeded); }
            catch (IOException) { }
            finally { Environment.SetEnvironmentVariable("GDBPREVIEWER_TEST_SHAPEFILE_COMMIT_CRASH", null); }
        }

        // The interrupted swap leaves a transaction journal beside the target, named after its
        // base name.
        Assert.True(File.Exists(_data.PathOf(".swap.gdbpreviewer-transaction.json")));
        // Opening the target rolls the swap back: the journal is removed and the original three
        // features and three fields return, not the single selected feature.
        using var reopened = Kernel.Open(target);
        Assert.False(File.Exists(_data.PathOf(".swap.gdbpreviewer-transaction.json")));
        Assert.Equal(3, reopened.GetLayers().Single().FeatureCount);
        Assert.Equal(new[] { "NAME:4", "CODE:0", "VAL:2" }, FieldSignature(reopened.GetLayers().Single()));
    }

    [Fact]
    public void Abi_probe_reports_the_loaded_library_at_version_2()
    {
        // The probe must report that the library loaded, that its version export exists, that the
        // version is 2, and that it is compatible.
        var probe = GdbEditNative.ProbeAbi();
        Assert.Equal((true, true, 2, true, "compatible"),
            (probe.LibraryLoaded, probe.VersionExportAvailable, probe.Version, probe.Compatible, probe.Status));
    }
}
