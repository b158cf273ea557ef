/*
 * Tests how a FileGDB opened through the previewer kernel exposes a nested layer catalog,
 * per-layer properties, geodatabase semantics, binary field digests and a native gather into a new
 * .gdb. FileGdbCatalogSource builds one source .gdb per class, and the tests only read it. A test
 * that damages or edits files first copies the folder into its own work area with CopySource, so
 * the shared geodatabase stays intact for the other tests. Every session comes from Open, which
 * builds a kernel holding just the FileGDB module. BuildPlan reads the semantics snapshot, drops
 * the attachment items and passes the rest to GatherPlanBuilder. Both the completed and the
 * cancelled gather tests use that plan.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using GDBPreviewer.Abstractions;
using GDBPreviewer.Kernel;
using GDBPreviewer.Modules.FileGdb;
using GdbSchemaParser;
using Xunit;

namespace GDBPreviewer.Core.Tests;

/// <summary>
/// One source .gdb per test class: the program's own gather fixture (coded and range domains, the
/// owners and contacts tables, the owners__ATTACH attachment table with a blob, an attachment and
/// an ordinary relationship class), plus two feature classes that ogr2ogr puts into the feature
/// dataset "transport".
/// </summary>
public sealed class FileGdbCatalogSource : IDisposable
{
    /// <summary>
    /// Owns the temporary folder holding source.gdb; Dispose releases it when the class fixture is
    /// torn down.
    /// </summary>
    private readonly TestData _data = new();

    public FileGdbCatalogSource()
    {
        GdbPath = _data.PathOf("source.gdb");
        // The builder creates the geodatabase and returns the attachment bytes it stored. Payload
        // is kept so the digest test can recompute the expected hash and check that a rebuilt
        // fixture matches it. The feature classes are appended later with -update, so they can
        // only be added after this call has created the .gdb.
        Payload = GeodatabaseGatherFixtureBuilder.CreateAttachmentFixture(GdbPath);
        // Two line features, so roads reports a FeatureCount of 2 in the catalog and properties
        // tests.
        AddFeatureClass("roads",
            """{"type":"Feature","properties":{"NAME":"north"},"geometry":{"type":"LineString","coordinates":[[116.1,39.9],[116.2,39.95]]}}""",
            """{"type":"Feature","properties":{"NAME":"south"},"geometry":{"type":"LineString","coordinates":[[116.1,39.8],[116.3,39.85]]}}""");
        // A single polygon whose ring closes back on its first point, so parcels holds one
        // feature.
        AddFeatureClass("parcels",
            """{"type":"Feature","properties":{"CODE":"P1"},"geometry":{"type":"Polygon","coordinates":[[[116.0,39.0],[116.1,39.0],[116.1,39.1],[116.0,39.0]]]}}""");
    }

    public string GdbPath { get; }
    public byte[] Payload { get; }

    /// <summary>
    /// Each call appends an EPSG:4326 layer to the existing .gdb inside feature dataset
    /// "transport". Both calls share that dataset, which becomes the only container in the catalog.
    /// </summary>
    private void AddFeatureClass(string name, params string[] features)
        => _data.Ogr2Ogr(TestData.FeatureCollection(4326, features), "OpenFileGDB", GdbPath,
            "-update", "-nln", name, "-lco", "FEATURE_DATASET=transport");

    public void Dispose() => _data.Dispose();
}

/// <summary>
/// The class fixture is shared and only read. _work is created per test instance, because xUnit
/// builds a new instance for each test, so copies and gathered outputs never collide between tests.
/// </summary>
public sealed class FileGdbCatalogTests : IClassFixture<FileGdbCatalogSource>, IDisposable
{
    private readonly FileGdbCatalogSource _source;
    private readonly TestData _work = new();

    public FileGdbCatalogTests(FileGdbCatalogSource source) => _source = source;

    public void Dispose() => _work.Dispose();

    /// <summary>
    /// Builds a new kernel on every call, so sessions are independent; each caller must dispose the
    /// session it gets.
    /// </summary>
    private static IDataSourceSession Open(string path) => new PreviewerKernelBuilder()
        .AddModule(new FileGdbPreviewerModule())
        .Build()
        .Open(path);

    [Fact]
    public void Catalog_nests_the_feature_classes_under_their_feature_dataset_from_GDB_Items()
    {
        using var session = Open(_source.GdbPath);

        var catalog = session.GetLayerCatalog();

        // The feature dataset is the single container: its catalog path is its bare name and it
        // has no parent.
        var dataset = Assert.Single(catalog, x => x.IsContainer);
        Assert.Equal(("transport", "feature-dataset", (string?)null), (dataset.CatalogPath, dataset.CatalogItemKind, dataset.ParentStableId));
        var roads = Assert.Single(catalog, x => x.Name == "roads");
        Assert.Equal((dataset.StableId, "transport/roads", "line", 2L), (roads.ParentStableId, roads.CatalogPath, roads.CatalogItemKind, roads.FeatureCount));
        var parcels = Assert.Single(catalog, x => x.Name == "parcels");
        Assert.Equal((dataset.StableId, "polygon"), (parcels.ParentStableId, parcels.CatalogItemKind));
        var owners = Assert.Single(catalog, x => x.Name == "owners");
        Assert.Equal((null, "owners", "table"), (owners.ParentStableId, owners.CatalogPath, owners.CatalogItemKind));
        // The catalog holds one entry per layer plus the one feature-dataset container, so it is
        // exactly one longer than GetLayers.
        Assert.Equal(session.GetLayers().Count + 1, catalog.Count);
        // The absence of any filegdb.* issue shows that the nesting was read from the item table
        // instead of falling back to the flat form.
        Assert.DoesNotContain(catalog.SelectMany(x => x.Issues), x => x.Code.StartsWith("filegdb.", StringComparison.Ordinal));
        // StableIds must be unique across the catalog, because ParentStableId links refer to them.
        Assert.Equal(catalog.Count, catalog.Select(x => x.StableId).Distinct().Count());
    }

    [Fact]
    public void Unreadable_GDB_Items_gives_the_flat_catalog_with_a_warning_and_a_failed_semantics_snapshot()
    {
        // Works on a copy because this test moves a system table out of the folder.
        var gdb = CopySource("damaged.gdb");
        using var session = Open(gdb);
        // The layers are read while the folder is intact, so the flat fallback can be compared
        // against them after the table is gone.
        var layers = session.GetLayers();
        var items = Path.Combine(gdb, "a00000004.gdbtable");
        // Checking existence first makes a missing table fail clearly here instead of surfacing as
        // an exception from File.Move.
        Assert.True(File.Exists(items));
        // The session is already open, so the catalog and semantics reads that follow must cope
        // with the table disappearing mid-session.
        File.Move(items, items + ".away");

        var catalog = session.GetLayerCatalog();
        var semantics = ((IGeodatabaseSemanticSession)session).ReadGeodatabaseSemantics();

        // The fallback keeps the layer names and order. Each entry is flat, cannot be renamed, and
        // carries exactly one data-source-scoped warning.
        Assert.Equal(layers.Select(x => x.Name), catalog.Select(x => x.Name));
        Assert.All(catalog, x =>
        {
            Assert.False(x.IsContainer);
            Assert.Null(x.ParentStableId);
            Assert.False(x.CanRename);
            var issue = Assert.Single(x.Issues, i => i.Code == "filegdb.catalog.degraded");
            Assert.Equal((DataSourceIssueSeverity.Warning, DataSourceIssueScope.DataSource), (issue.Severity, issue.Scope));
        });
        // Semantics do not fall back the way the catalog does: they return no items and a single
        // error instead.
        Assert.Empty(semantics.Items);
        var failure = Assert.Single(semantics.Issues);
        Assert.Equal(("filegdb.semantics.read-failed", DataSourceIssueSeverity.Error, DataSourceIssueScope.DataSource),
            (failure.Code, failure.Severity, failure.Scope));
    }

    [Fact]
    public void Layer_properties_come_from_the_item_definition_and_renaming_is_refused()
    {
        using var session = Open(_source.GdbPath);
        var maintenance = (ILayerCatalogMaintenance)session;
        var roads = session.GetLayers().Single(x => x.Name == "roads");

        // Properties are looked up by index and name together. A name that does not match the
        // index throws InvalidOperationException, as asserted below.
        var properties = maintenance.GetLayerProperties(roads.Index, roads.Name);
        // The rename is refused. The result reports failure and gives the original name as both
        // source and output, and the layer list stays unchanged.
        var rename = maintenance.RenameLayer(new RenameLayerRequestDescriptor(roads.Index, roads.Name, "streets", "Streets"));

        Assert.Equal(("transport/roads", "line", 2L), (properties.CatalogPath, properties.CatalogItemKind, properties.FeatureCount));
        // Compared ignoring case, since the stored physical name need not match the layer name's
        // case.
        Assert.Equal("ROADS", properties.Properties["PhysicalName"], ignoreCase: true);
        Assert.Contains("DEFeatureClassInfo", properties.Properties["Definition"]);
        Assert.Equal("false", properties.Properties["HasZ"]);
        Assert.Contains(properties.Fields, x => x.Name == "NAME");
        Assert.Throws<InvalidOperationException>(() => maintenance.GetLayerProperties(roads.Index, "no_such_layer"));
        Assert.False(rename.Succeeded);
        Assert.Equal(("roads", "roads"), (rename.SourceLayerName, rename.OutputLayerName));
        Assert.Contains(session.GetLayers(), x => x.Name == "roads");
        Assert.DoesNotContain(session.GetLayers(), x => x.Name == "streets");
    }

    [Fact]
    public void Semantics_give_every_item_its_kind_parent_dependencies_and_verdict()
    {
        using var session = Open(_source.GdbPath);

        var snapshot = ((IGeodatabaseSemanticSession)session).ReadGeodatabaseSemantics();

        Assert.Empty(snapshot.Issues);
        // Keyed ignoring case, so the expected names below match whatever case the geodatabase
        // stores.
        var byName = snapshot.Items.ToDictionary(x => x.Name, StringComparer.OrdinalIgnoreCase);
        // Exactly ten items: two domains, two tables, the attachment table and its relationship
        // class, the ordinary relationship class, the dataset and its two feature classes.
        Assert.Equal(
            new[] { "contacts", "OwnerKind", "owners", "owners__ATTACH", "owners__ATTACHREL", "owners_contacts", "parcels", "roads", "transport", "ValueRange" }
                .Order(StringComparer.OrdinalIgnoreCase),
            byName.Keys.Order(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
        Assert.Equal(GeodatabaseObjectKind.FeatureDataset, byName["transport"].Kind);
        Assert.Equal(GeodatabaseObjectKind.FeatureClass, byName["roads"].Kind);
        Assert.Equal(GeodatabaseObjectKind.Table, byName["contacts"].Kind);
        Assert.Equal(GeodatabaseObjectKind.CodedValueDomain, byName["OwnerKind"].Kind);
        Assert.Equal(GeodatabaseObjectKind.RangeDomain, byName["ValueRange"].Kind);
        Assert.Equal(GeodatabaseObjectKind.RelationshipClass, byName["owners_contacts"].Kind);
        Assert.Equal(GeodatabaseObjectKind.AttachmentTable, byName["owners__ATTACH"].Kind);
        Assert.Equal(GeodatabaseObjectKind.AttachmentRelationship, byName["owners__ATTACHREL"].Kind);
        // CapabilityReason serves as the assertion message, so a failure shows why an item cannot
        // be gathered.
        Assert.All(snapshot.Items, x => Assert.True(x.CanGather, x.Name + ": " + x.CapabilityReason));

        string Id(string name) => byName[name].StableId;
        Assert.All(new[] { "roads", "parcels" }, name =>
        {
            Assert.Equal(Id("transport"), byName[name].ParentStableId);
            Assert.Contains(Id("transport"), byName[name].DependencyStableIds);
        });
        // Only the two feature classes have a parent; domains, tables and relationship classes sit
        // at the root.
        Assert.All(snapshot.Items.Where(x => x.Name is not ("roads" or "parcels")), x => Assert.Null(x.ParentStableId));
        // Dependency lists are compared in ordinal StableId order, so the snapshot must return
        // them sorted that way.
        Assert.Equal(new[] { Id("contacts"), Id("owners") }.Order(StringComparer.Ordinal), byName["owners_contacts"].DependencyStableIds);
        Assert.Equal(new[] { Id("owners"), Id("owners__ATTACH") }.Order(StringComparer.Ordinal), byName["owners__ATTACHREL"].DependencyStableIds);
        // The attachment table and its relationship class depend on each other, so they travel together.
        Assert.Contains(Id("owners__ATTACHREL"), byName["owners__ATTACH"].DependencyStableIds);
        Assert.Contains(Id("OwnerKind"), byName["owners"].DependencyStableIds);
        Assert.Contains(Id("ValueRange"), byName["owners"].DependencyStableIds);
    }

    [Fact]
    public void Binary_field_digest_is_equal_for_the_same_blobs_and_differs_when_one_changes()
    {
        // ogrinfo edits this copy below, which leaves the shared source untouched.
        var copy = CopySource("copy.gdb");
        var rebuilt = _work.PathOf("rebuilt.gdb");
        // Rebuilding the fixture at a second path must yield the same payload, so the two
        // geodatabases hold identical blobs and their digests are comparable.
        Assert.Equal(_source.Payload, GeodatabaseGatherFixtureBuilder.CreateAttachmentFixture(rebuilt));

        string Digest(string gdb)
        {
            using var session = Open(gdb);
            return ((IGeodatabaseBinaryContentSession)session).ComputeBinaryFieldDigest("owners__ATTACH", "data");
        }

        var original = Digest(_source.GdbPath);
        // One row: its length as 4 little-endian bytes, then the attachment bytes.
        Assert.Equal(Convert.ToHexString(SHA256.HashData([.. BitConverter.GetBytes(_source.Payload.Length), .. _source.Payload])), original);
        // A separately built .gdb with the same blob gives the same digest, so the digest depends
        // on content alone and not on the file it came from.
        Assert.Equal(original, Digest(rebuilt));
        // Replaces the blob with two bytes through the SQLite dialect. The hashed input then
        // becomes the four length bytes for 2 followed by 01 02, so the digest must change.
        RunOgrInfo(copy, "-q", "-dialect", "SQLite", "-sql", "UPDATE owners__ATTACH SET DATA = X'0102'");
        Assert.NotEqual(original, Digest(copy));
        using var session = Open(copy);
        // The data field can be digested, but an unknown field name and ATT_NAME both throw
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => ((IGeodatabaseBinaryContentSession)session).ComputeBinaryFieldDigest("owners__ATTACH", "NO_FIELD"));
        Assert.Throws<InvalidDataException>(() => ((IGeodatabaseBinaryContentSession)session).ComputeBinaryFieldDigest("owners__ATTACH", "ATT_NAME"));
    }

    [Fact]
    public void Gather_plan_executed_into_a_new_gdb_holds_the_chosen_items_with_rows_domains_and_relationships()
    {
        var destination = _work.PathOf("gathered.gdb");
        var plan = BuildPlan(destination);
        // The plan summary serves as the message, showing why a plan cannot execute.
        Assert.True(plan.CanExecute, plan.Summary);

        // No progress reporter and no cancellation; the writer targets the final destination
        // directly.
        var result = GeodatabaseGatherNativeWriter.ExecuteToPath(plan, destination, null, CancellationToken.None);

        Assert.True(result.Succeeded && result.Committed, result.Message);
        Assert.Equal(plan.Items.Count, result.GatheredItemCount);
        using var source = Open(_source.GdbPath);
        using var target = Open(destination);
        // Attachment layers are left out of the expected counts because BuildPlan drops them. The
        // target must hold exactly the remaining layers with the same feature counts.
        var sourceCounts = source.GetLayers().Where(x => !x.Name.Contains("ATTACH")).ToDictionary(x => x.Name, x => x.FeatureCount);
        Assert.Equal(sourceCounts, target.GetLayers().ToDictionary(x => x.Name, x => x.FeatureCount));
        var owners = target.ReadFeatures(target.GetLayers().Single(x => x.Name == "owners").Index, 4, false, 0);
        // Reading up to 4 rows yields exactly one owners row, and that row carries the value
        // primary.
        Assert.Contains("primary", Assert.Single(owners).Values);

        var gathered = ((IGeodatabaseSemanticSession)target).ReadGeodatabaseSemantics();
        Assert.Empty(gathered.Issues);
        var byName = gathered.Items.ToDictionary(x => x.Name, StringComparer.OrdinalIgnoreCase);
        // Every planned TargetName appears as an item in the gathered snapshot and nothing else
        // does, so domains, the dataset and relationship classes are recreated along with the
        // layers.
        Assert.Equal(plan.Items.Select(x => x.TargetName).Order(StringComparer.OrdinalIgnoreCase),
            byName.Keys.Order(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
        Assert.Equal(byName["transport"].StableId, byName["roads"].ParentStableId);
        Assert.Equal(byName["transport"].StableId, byName["parcels"].ParentStableId);
        Assert.Equal(GeodatabaseObjectKind.CodedValueDomain, byName["OwnerKind"].Kind);
        Assert.Contains("primary", byName["OwnerKind"].DefinitionXml);
        Assert.Equal(GeodatabaseObjectKind.RangeDomain, byName["ValueRange"].Kind);
        Assert.Contains(byName["OwnerKind"].StableId, byName["owners"].DependencyStableIds);
        Assert.Equal(GeodatabaseObjectKind.RelationshipClass, byName["owners_contacts"].Kind);
        // The relationship class in the target depends on the target's own StableIds for contacts
        // and owners.
        Assert.Equal(new[] { byName["contacts"].StableId, byName["owners"].StableId }.Order(StringComparer.Ordinal),
            byName["owners_contacts"].DependencyStableIds);
    }

    /// <summary>
    /// The writer works on a staging path, as GatherExecutionService calls it; cancelling from the
    /// first progress report stops it before the next item, and the destination is never created.
    /// </summary>
    [Fact]
    public void Cancelled_gather_stops_at_the_next_item_and_leaves_no_target_behind()
    {
        var destination = _work.PathOf("cancelled.gdb");
        // The writer gets only the staging path. Checking the destination afterwards proves that
        // nothing was moved into place.
        var staging = _work.PathOf(".cancelled.gather-staging.gdb");
        var plan = BuildPlan(destination);
        using var cancellation = new CancellationTokenSource();
        // Cancels the token as soon as the first progress report arrives.
        var progress = new CancelAfterFirst(cancellation);

        Assert.ThrowsAny<OperationCanceledException>(() =>
            GeodatabaseGatherNativeWriter.ExecuteToPath(plan, staging, progress, cancellation.Token));

        // Exactly one report: the token is checked before the next item and the writer throws, so
        // no second report is made.
        Assert.Equal(1, progress.Reports);
        Assert.False(Directory.Exists(destination));
    }

    /// <summary>
    /// The chosen items are every source item except the attachment table and its relationship
    /// class: the native gather writer copies tables, feature classes and rasters, never attachment
    /// tables.
    /// </summary>
    private GatherPlanDescriptor BuildPlan(string destination)
    {
        using var session = Open(_source.GdbPath);
        var snapshot = ((IGeodatabaseSemanticSession)session).ReadGeodatabaseSemantics();
        // The with-expression keeps every part of the snapshot except Items, which is replaced by
        // the filtered array.
        var chosen = snapshot with
        {
            Items = snapshot.Items.Where(x => x.Kind is not (GeodatabaseObjectKind.AttachmentTable or GeodatabaseObjectKind.AttachmentRelationship)).ToArray()
        };
        // The request names the source as its only root together with the destination, and the
        // filtered snapshot is the only one supplied.
        return GatherPlanBuilder.Build(
            new GatherRequestDescriptor([new GatherRootDescriptor(_source.GdbPath, 0)], destination),
            [chosen]);
    }

    /// <summary>
    /// Counts reports and cancels on each one; once the first call has cancelled, later calls
    /// change nothing.
    /// </summary>
    private sealed class CancelAfterFirst(CancellationTokenSource cancellation) : IProgress<GatherProgressDescriptor>
    {
        public int Reports { get; private set; }

        public void Report(GatherProgressDescriptor value)
        {
            Reports++;
            cancellation.Cancel();
        }
    }

    /// <summary>
    /// Copies the top-level files of the source folder into a new folder under _work.
    /// Directory.GetFiles does not recurse, so subfolders would not be copied.
    /// </summary>
    private string CopySource(string name)
    {
        var target = _work.PathOf(name);
        Directory.CreateDirectory(target);
        foreach (var file in Directory.GetFiles(_source.GdbPath))
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
        return target;
    }

    /// <summary>
    /// Runs ogrinfo from PATH. Each argument goes into ArgumentList separately, so SQL containing
    /// spaces and quotes needs no escaping.
    /// </summary>
    private static void RunOgrInfo(params string[] arguments)
    {
        var start = new ProcessStartInfo("ogrinfo") { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        // Standard output is read asynchronously while standard error is read synchronously.
        // Reading both synchronously could deadlock if the process filled one pipe while the test
        // blocked on the other.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        // On a non-zero exit code the message includes both streams.
        Assert.True(process.ExitCode == 0, "ogrinfo failed: " + error + output.Result);
    }
}
