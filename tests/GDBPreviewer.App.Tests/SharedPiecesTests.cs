/*
 * Covers program pieces the windows share, after TestProfile has redirected the profile folders at
 * assembly load. The tests check how the runtime kernel and feature gate are built, and how the
 * edit journal recovers edits and falls back to its backup. They also cover the Excel writer, the
 * edit session's staging, undo, redo and states, and the registry that shares one session across
 * views of a layer. Tests that change process-wide state (feature overrides, current culture,
 * static event subscribers, registry sessions) restore it in finally blocks or by discarding.
 */
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using GDBPreviewer.Abstractions;
using GdbSchemaParser;
using Xunit;

namespace GDBPreviewer.App.Tests;

/// <summary>
/// Runs before any test of this assembly: the program keeps its settings, logs and edit journals
/// under the user's profile folders (Environment.SpecialFolder.ApplicationData and
/// LocalApplicationData, which .NET reads from XDG_CONFIG_HOME and XDG_DATA_HOME on Linux), so the
/// tests point both at a fresh temporary folder. The settings file written there switches the
/// basemap feature off, as a user would in the settings center.
/// </summary>
internal static class TestProfile
{
    /// <summary>
    /// Root of the temporary profile; it stays empty until Initialize runs.
    /// </summary>
    internal static string Root { get; private set; } = "";

    /// <summary>
    /// ModuleInitializer runs this when the test assembly loads, before any test touches settings,
    /// logs or journals.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        Root = Directory.CreateTempSubdirectory("gdbp-app-profile-").FullName;
        // With both variables pointing under Root, ApplicationData and LocalApplicationData
        // resolve into the temporary profile on Linux.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        // settings.json goes in a "GDB Previewer" folder under the config root.
        var configuration = Directory.CreateDirectory(Path.Combine(Root, "config", "GDB Previewer")).FullName;
        // Schema version 10 with a single override that turns Basemap off; the feature gate test
        // expects Basemap to be off because of it.
        File.WriteAllText(Path.Combine(configuration, "settings.json"),
            "{\"SettingsSchemaVersion\":10,\"ExtensionFeatureEnabledOverrides\":{\"" + PreviewerFeatureCatalog.Basemap + "\":false}}");
    }
}

/// <summary>
/// Each instance gets its own temporary folder for the files a test writes.
/// </summary>
public sealed class SharedPiecesTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("gdbp-app-shared-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void Runtime_builds_the_kernel_with_three_modules_and_the_catalog_and_the_gate_follows_settings()
    {
        var shp = Path.Combine(_root, "roads.shp");
        var geoJson = Path.Combine(_root, "roads.geojson");
        File.WriteAllText(geoJson, "{\"type\":\"FeatureCollection\",\"features\":[{\"type\":\"Feature\"," +
            "\"properties\":{\"NAME\":\"a\"},\"geometry\":{\"type\":\"LineString\",\"coordinates\":[[0,0],[1,1]]}}]}");
        // A one-feature GeoJSON line is converted to a shapefile, so the kernel has a real
        // shapefile to open.
        RunOgr2Ogr("-f", "ESRI Shapefile", shp, geoJson);

        var kernel = PreviewerRuntime.Kernel;

        // PreviewerRuntime.Kernel returns the same object on every read.
        Assert.Same(kernel, PreviewerRuntime.Kernel);
        // Modules are checked in order: File GDB, then shapefile, then personal GDB.
        Assert.Equal(
            new[] { PreviewerDataSourceKind.FileGdb, PreviewerDataSourceKind.Shapefile, PreviewerDataSourceKind.PersonalGdb },
            kernel.Modules.Select(module => module.Kind));
        // The kernel's feature registry lists the catalog's feature ids in catalog order.
        Assert.Equal(PreviewerFeatureCatalog.Features.Select(f => f.Id), kernel.FeatureRegistry.Features.Select(f => f.Id));
        using (var session = kernel.Open(shp))
            Assert.Single(session.GetLayers());

        // Switched off in settings.json; on by default; off by default; unknown ids count as on.
        Assert.False(FeatureGate.IsEnabled(PreviewerFeatureCatalog.Basemap));
        Assert.True(FeatureGate.IsEnabled(PreviewerFeatureCatalog.SpatialExport));
        Assert.False(FeatureGate.IsEnabled(PreviewerFeatureCatalog.GeometryTable));
        Assert.True(FeatureGate.IsEnabled("gdbpreviewer.unknown"));

        // A feature is off when a feature it requires is off.
        FeatureGate.SetEnabled(PreviewerFeatureCatalog.Diagnostics, false);
        // SetEnabled writes an override into the shared AppSettings, so the finally block removes
        // it to leave Diagnostics at its default for other tests.
        try
        {
            // PerformanceLogging requires Diagnostics, so it reads as off while Diagnostics is
            // off.
            Assert.False(FeatureGate.IsEnabled(PreviewerFeatureCatalog.PerformanceLogging));
        }
        finally
        {
            AppSettings.Current.ExtensionFeatureEnabledOverrides.Remove(PreviewerFeatureCatalog.Diagnostics);
        }
        // With the override removed, PerformanceLogging is on again.
        Assert.True(FeatureGate.IsEnabled(PreviewerFeatureCatalog.PerformanceLogging));
    }

    [Fact]
    public void Edit_journal_recovers_staged_edits_after_a_restart_and_falls_back_to_its_backup()
    {
        var gdb = Path.Combine(_root, "journal.gdb");
        // Two pending edits, one with a null original and an empty new value, check that both
        // survive the journal unchanged.
        var session = new AttributeEditSession();
        session.StageBatch(
        [
            new AttributeStageRequest(1, "NAME", "old", "old", "new", "new"),
            new AttributeStageRequest(2, "NOTE", null, "", "", "")
        ]);
        // SaveSnapshot writes the session's pending edits to the journal for this gdb path and
        // layer name.
        using (var journal = new EditJournal(gdb, "roads"))
            journal.SaveSnapshot(session.PendingEdits);

        // "Restart": a new journal and a new session for the same layer.
        var restored = new AttributeEditSession();
        using (var journal = new EditJournal(gdb, "roads"))
        {
            Assert.True(journal.HasPendingJournal());
            // TryRecoverSessionEdits reads the snapshot back, and Restore loads it into an empty
            // session.
            restored.Restore(journal.TryRecoverSessionEdits());
        }

        Assert.Equal(2, restored.PendingCount);
        // A lowercase field name still finds NAME, so recovered keys ignore case.
        Assert.True(restored.TryGet(1, "name", out var name));
        Assert.Equal(("old", "new"), (name.OriginalValue, name.Value));
        Assert.True(restored.TryGet(2, "NOTE", out var note));
        // The null original comes back as null, not as an empty string.
        Assert.Null(note.OriginalValue);
        Assert.Equal("", note.Value);

        // A later snapshot whose main file is then damaged: the journal reads the previous one
        // from its ".bak".
        string journalFile;
        using (var journal = new EditJournal(gdb, "roads"))
        {
            // A third edit goes into the first session, so this snapshot holds three edits and the
            // earlier snapshot moves to the .bak.
            session.Stage(new AttributeStageRequest(3, "NAME", "x", "x", "y", "y"));
            journal.SaveSnapshot(session.PendingEdits);
            // The journal's file name: Base64 of the lowercased "path|layer".
            var fileName = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes((gdb + "|roads").ToLowerInvariant()))
                .Replace("/", "_").Replace("+", "-").Replace("=", "");
            // The journal lives under DiagnosticsLog.LogDirectory in a journals folder; its Base64
            // name is made path-safe by mapping '/' to '_' and '+' to '-' and dropping '='
            // padding.
            journalFile = Path.Combine(DiagnosticsLog.LogDirectory, "journals", fileName + ".journal.json");
            Assert.True(File.Exists(journalFile + ".bak"));
        }
        // The main file is overwritten with text that is not valid JSON.
        File.WriteAllText(journalFile, "{broken");
        using (var journal = new EditJournal(gdb, "roads"))
        {
            // Recovery falls back to the .bak, which holds the earlier snapshot with OIDs 1 and 2
            // and not 3.
            Assert.Equal(new long[] { 1, 2 }, journal.TryRecoverSessionEdits().Select(e => e.Key.Oid).Order());
            // DiscardEdits removes the journal, and the check after the block shows the .bak goes
            // with it.
            journal.DiscardEdits();
            Assert.False(journal.HasPendingJournal());
        }
        Assert.False(File.Exists(journalFile + ".bak"));
    }

    [Fact]
    public void Excel_writer_produces_a_workbook_whose_cells_read_back_through_the_zip()
    {
        // Three columns of type text, double and object; NAME has spaces at both ends, AREA holds
        // DBNull in row 2, and MIXED holds a string and then a long.
        var table = new DataTable();
        table.Columns.Add("NAME", typeof(string));
        table.Columns.Add("AREA", typeof(double));
        table.Columns.Add("MIXED", typeof(object));
        table.Rows.Add(" Main St ", 1234.5, "text");
        table.Rows.Add("side", DBNull.Value, 7L);
        var file = Path.Combine(_root, "out.xlsx");

        var previous = CultureInfo.CurrentCulture;
        // German culture writes 1234.5 with a decimal comma, so running under it checks that the
        // writer formats numbers independently of the current culture.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        long rows;
        try
        {
            // The third argument gives the header texts that replace the column names, and the
            // return value counts the data rows written: 2 here.
            rows = ExcelWorkbookWriter.Write(table, file, ["名称", "面积", "其他"]);
        }
        finally
        {
            // The original culture is restored even if Write throws.
            CultureInfo.CurrentCulture = previous;
        }

        Assert.Equal(2, rows);
        // An .xlsx file is a zip of XML parts, so the test opens the parts directly.
        using var archive = ZipFile.OpenRead(file);
        XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        XDocument Read(string part)
        {
            using var stream = archive.GetEntry(part)!.Open();
            return XDocument.Load(stream);
        }
        // The workbook's relationships point at sheet1.xml, and the workbook lists exactly one
        // sheet.
        Assert.Contains("sheet1.xml", Read("xl/_rels/workbook.xml.rels").ToString());
        Assert.Single(Read("xl/workbook.xml").Descendants(ns + "sheet"));
        // Cells are keyed by their r reference, such as A1 or C3.
        var cells = Read("xl/worksheets/sheet1.xml").Descendants(ns + "c")
            .ToDictionary(c => (string)c.Attribute("r")!);

        // Reads the text of a cell's single t element, which holds an inline string.
        string Text(string r) => cells[r].Descendants(ns + "t").Single().Value;
        Assert.Equal(["名称", "面积", "其他"], new[] { Text("A1"), Text("B1"), Text("C1") });
        // The spaces around a string value are kept.
        Assert.Equal(" Main St ", Text("A2"));
        // The double is written as a v value with a dot as decimal separator, even under de-DE.
        Assert.Equal("1234.5", cells["B2"].Element(ns + "v")!.Value);
        // A string in an object column is written as an inline string.
        Assert.Equal("inlineStr", (string)cells["C2"].Attribute("t")!);
        // DBNull gives a cell with no child elements.
        Assert.False(cells["B3"].HasElements);
        // A long in the object column is written as a numeric v value.
        Assert.Equal("7", cells["C3"].Element(ns + "v")!.Value);
    }

    [Fact]
    public void Edit_session_stages_undoes_redoes_and_projects_edits()
    {
        var session = new AttributeEditSession();
        var kinds = new List<AttributeEditSessionChangeKind>();
        // Records the kind of every Changed event this session raises.
        session.Changed += (_, e) => kinds.Add(e.Kind);

        // One batch; the second request for OID 1 chains on the first.
        Assert.True(session.StageBatch(
        [
            new AttributeStageRequest(1, "NAME", "a", "a", "b", "b"),
            new AttributeStageRequest(1, "NAME", "a", "a", "c", "c"),
            new AttributeStageRequest(2, " CODE ", "10", "10", "11", "11")
        ]));
        // The two NAME requests for OID 1 become one edit with original "a" and value "c", so two
        // edits are pending.
        Assert.Equal(AttributeEditSessionState.Dirty, session.State);
        Assert.Equal(2, session.PendingCount);

        // The same value under another case of the field name is no change and adds no undo step.
        Assert.False(session.Stage(new AttributeStageRequest(1, "name", "a", "a", "c", "c")));
        // Typing the original value back drops the edit.
        Assert.True(session.Stage(new AttributeStageRequest(2, "code", "11", "11", "10", "10")));
        // Staging "10" back on OID 2 removes the CODE edit, and " CODE ", "code" and "CODE" all
        // name the same cell.
        Assert.False(session.TryGet(2, "CODE", out _));

        // The first undo reverses the step that dropped CODE, giving back "11" for OID 2 under the
        // key (2, "code").
        Assert.True(session.Undo(out var undone));
        Assert.Equal(new AttributeCellProjection(AttributeCellKey.Create(2, "code"), "11", "11"), Assert.Single(undone));
        // The second undo reverses the whole batch, returning NAME to "a" and CODE to "10".
        Assert.True(session.Undo(out undone));
        Assert.Equal(
            new[] { ("a", "a"), ("10", "10") },
            undone.OrderBy(p => p.Key.Oid).Select(p => (p.Value!, p.CellText)));
        Assert.Equal(AttributeEditSessionState.Clean, session.State);
        Assert.False(session.CanUndo);

        // Redo reapplies the batch, with NAME "c" and CODE "11", and the step that dropped CODE
        // can still be redone.
        Assert.True(session.Redo(out var redone));
        Assert.Equal(new[] { "c", "11" }, redone.OrderBy(p => p.Key.Oid).Select(p => p.Value));
        Assert.True(session.CanRedo);

        // MarkSaving forces the Saving state, and a validation error count does not override it
        // until ClearForcedState; one error then gives Invalid.
        session.MarkSaving();
        Assert.Equal(AttributeEditSessionState.Saving, session.State);
        session.SetValidationErrorCount(1);
        Assert.Equal(AttributeEditSessionState.Saving, session.State);
        session.ClearForcedState();
        Assert.Equal(AttributeEditSessionState.Invalid, session.State);

        AttributeEditSessionChangedEventArgs? committed = null;
        // The handler keeps the last Committed event; AcceptCommitted reports the two accepted
        // edits, returns the session to Clean and clears redo.
        session.Changed += (_, e) => committed = e.Kind == AttributeEditSessionChangeKind.Committed ? e : committed;
        session.AcceptCommitted();
        Assert.Equal(2, committed!.Edits.Count);
        Assert.Equal(AttributeEditSessionState.Clean, session.State);
        Assert.False(session.CanRedo);
        // The session's first event was Staged, raised by the batch.
        Assert.Equal(AttributeEditSessionChangeKind.Staged, kinds[0]);
    }

    [Fact]
    public void Registry_sessions_publish_their_pending_values_to_other_views_of_the_layer()
    {
        var path = Path.Combine(_root, "shared.gdb");
        // A trailing separator on the path and a different case of the layer name resolve to the
        // same registry session.
        var session = AttributeEditSessionRegistry.Get(path, 0, "roads");
        Assert.Same(session, AttributeEditSessionRegistry.Get(path + Path.DirectorySeparatorChar, 0, "ROADS"));
        var seen = new List<AttributeEditSessionChangedEventArgs>();
        EventHandler<AttributeEditSessionChangedEventArgs> handler = (_, e) => seen.Add(e);
        // AnyChanged is static, so the handler is removed in finally to keep it from seeing later
        // tests' sessions.
        AttributeEditSession.AnyChanged += handler;
        try
        {
            // Stages a null new value for NAME on OID 5.
            session.Stage(new AttributeStageRequest(5, "NAME", "a", "a", null, ""));

            // The overlay finds the cell even with a padded lowercase field name and reports its
            // null value; layer index 1 finds nothing.
            Assert.True(AttributeEditSessionRegistry.TryGetOverlayValue(path, 0, "roads", 5, " name ", out var value));
            Assert.Null(value);
            Assert.False(AttributeEditSessionRegistry.TryGetOverlayValue(path, 1, "roads", 5, "NAME", out _));
            // Only the event for this path is taken, since AnyChanged also carries events from
            // other sessions.
            var change = Assert.Single(seen, e => string.Equals(e.DataSourcePath, path, StringComparison.Ordinal));
            // MatchesLayer ties the change to an activation of the same path, index and layer
            // name, even with the name in a different case.
            Assert.True(AttributeEditSessionRegistry.MatchesLayer(change,
                new LayerActivationEventArgs(path, 0, "ROADS", "FeatureClass", PreviewerGeometryKind.Polyline, 1)));

            // DiscardAll drops the pending edit, so the overlay no longer has a value for the
            // cell.
            session.DiscardAll();
            Assert.False(AttributeEditSessionRegistry.TryGetOverlayValue(path, 0, "roads", 5, "NAME", out _));
        }
        finally
        {
            AttributeEditSession.AnyChanged -= handler;
        }
    }

    /// <summary>
    /// Runs ogr2ogr with the given arguments and fails the test with its standard error text on a
    /// non-zero exit.
    /// </summary>
    private static void RunOgr2Ogr(params string[] args)
    {
        var start = new ProcessStartInfo("ogr2ogr") { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Standard error is read asynchronously while standard output is drained, so neither pipe
        // can fill and block the child.
        var error = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, "ogr2ogr failed: " + error.Result);
    }
}
