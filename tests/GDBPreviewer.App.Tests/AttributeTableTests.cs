/*
 * Tests the attribute table's edit path without the window. The ogr2ogr tool writes a two-point
 * layer into a temporary .gdb, and rows are read through the data source session. Edits are staged
 * in an AttributeEditSession, grouped by OID into a change set and committed, then the file is
 * reopened to check what reached disk. Other tests feed stale original values to get a conflict,
 * show that a batch with a bad request stages nothing, and run two overlapping reads through
 * AttributePageRequestCoordinator.
 */
using System.Diagnostics;
using GdbSchemaParser;
using GDBPreviewer.Abstractions;
using Xunit;

namespace GDBPreviewer.App.Tests;

/// <summary>
/// The attribute table's non-WPF parts: the shared edit session the window stages into, the
/// change set it saves through the data source session, and the page-request coordinator. The
/// .gdb is written at test time by ogr2ogr from GeoJSON. (Session history, registry overlays, the
/// journal and the Excel writer are covered in SharedPiecesTests.)
/// </summary>
public sealed class AttributeTableTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, and MakePlacesGdb names every .gdb in it
    /// with a fresh Guid, so tests never share a geodatabase.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("gdbp-attr-").FullName;

    /// <summary>
    /// xUnit builds a new instance per test and calls Dispose after it, so the folder and
    /// everything written into it are deleted recursively.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void Staged_edits_including_a_null_cell_commit_to_a_file_gdb_and_read_back()
    {
        string gdb = MakePlacesGdb();
        LayerDescriptor layer;
        Dictionary<string, long> fids;
        // The test assumes no FID values: a first session, disposed before the commit, maps each
        // NAME to the FID the file holds.
        using (var session = PreviewerRuntime.Kernel.Open(gdb))
        {
            layer = session.GetLayers()[0];
            fids = ReadRows(session, layer).ToDictionary(row => row.Values["NAME"]!, row => row.Fid);
        }

        // The session comes from the shared registry, keyed by path, layer index and name, as in
        // the window, rather than being built with new.
        var edits = AttributeEditSessionRegistry.Get(gdb, layer.Index, layer.Name);
        // The NOTE request's null original value becomes an Unknown-kind descriptor in
        // BuildChangeSet, which is how the change set says the cell was NULL.
        Assert.True(edits.StageBatch(new[]
        {
            // NOTE is NULL on disk before the edit; "1234.5" is what the window stages for "1,234.5".
            new AttributeStageRequest(fids["alpha"], "NOTE", null, "", "filled", "filled"),
            new AttributeStageRequest(fids["alpha"], "SCORE", "1.5", "1.5", "1234.5", "1,234.5"),
            new AttributeStageRequest(fids["beta"], "COUNT", "2", "2", "42", "42"),
        }));

        AttributeChangeSetCommitResultDescriptor result;
        // The commit uses a fresh session, and BuildChangeSet folds alpha's two fields into one
        // row change and beta's COUNT into another.
        using (var session = PreviewerRuntime.Kernel.Open(gdb))
            result = session.ApplyAttributeChangeSet(BuildChangeSet(edits, layer));

        // The result's message is passed to the assertion, so a failed commit reports why.
        Assert.True(result.Status == AttributeCommitStatus.Committed, result.Message);
        // AcceptCommitted runs only after the disk reports Committed; it clears the three pending
        // edits, so the count drops to 0.
        edits.AcceptCommitted();
        Assert.Equal(0, edits.PendingCount);
        using (var session = PreviewerRuntime.Kernel.Open(gdb))
        {
            // A third session reads the values back from the file, not from the state of the
            // session that wrote them.
            var rows = ReadRows(session, layer).ToDictionary(row => row.Fid);
            Assert.Equal("filled", rows[fids["alpha"]].Values["NOTE"]);
            // SCORE is parsed with the invariant culture and compared as a number, so the check
            // does not depend on how the reader formats 1234.5.
            Assert.Equal(1234.5, double.Parse(rows[fids["alpha"]].Values["SCORE"]!, System.Globalization.CultureInfo.InvariantCulture));
            Assert.Equal("42", rows[fids["beta"]].Values["COUNT"]);
        }
    }

    [Fact]
    public void A_cell_changed_on_disk_since_loading_is_a_conflict_and_nothing_is_written()
    {
        string gdb = MakePlacesGdb();
        using var session = PreviewerRuntime.Kernel.Open(gdb);
        var layer = session.GetLayers()[0];
        var alpha = ReadRows(session, layer).Single(row => row.Values["NAME"] == "alpha");

        // This is a standalone session outside the registry; the commit only needs its pending
        // edits.
        var edits = new AttributeEditSession();
        // The window loaded "stale" for NAME and COUNT "9"; the disk holds "alpha" and 1.
        edits.StageBatch(new[]
        {
            new AttributeStageRequest(alpha.Fid, "NAME", "stale", "stale", "gamma", "gamma"),
            new AttributeStageRequest(alpha.Fid, "COUNT", "9", "9", "10", "10"),
        });
        // Both original values disagree with the file, so the commit reports one conflict per
        // cell: two in all.
        var result = session.ApplyAttributeChangeSet(BuildChangeSet(edits, layer));

        // The status must be a definite non-commit, neither Committed nor ResultUnknown.
        Assert.NotEqual(AttributeCommitStatus.Committed, result.Status);
        Assert.NotEqual(AttributeCommitStatus.ResultUnknown, result.Status);
        Assert.Equal(2, result.Conflicts.Count);
        // MarkConflict moves the session to Conflict but keeps both edits pending.
        edits.MarkConflict();
        Assert.Equal(AttributeEditSessionState.Conflict, edits.State);
        Assert.Equal(2, edits.PendingCount);
        using var reread = PreviewerRuntime.Kernel.Open(gdb);
        var row = ReadRows(reread, layer).Single(item => item.Fid == alpha.Fid);
        Assert.Equal("alpha", row.Values["NAME"]);
        Assert.Equal("1", row.Values["COUNT"]);
    }

    [Fact]
    public void A_pasted_batch_with_an_invalid_cell_stages_nothing()
    {
        // One valid edit is staged first, so the test can show that the rejected batch leaves
        // earlier values and history as they were.
        var edits = new AttributeEditSession();
        edits.Stage(new AttributeStageRequest(5, "NAME", "x", "x", "y", "y"));

        // The first request is valid, but the one with OID -1 makes the whole batch throw
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => edits.StageBatch(new[]
        {
            new AttributeStageRequest(5, "NAME", "x", "x", "z", "z"),
            new AttributeStageRequest(-1, "NAME", "x", "x", "z", "z"),
        }));

        // NAME on OID 5 still holds "y" from the single Stage, not "z" from the rejected batch.
        Assert.True(edits.TryGet(5, "NAME", out var kept));
        Assert.Equal("y", kept.Value);
        // Only one undo step exists, the one from the single Stage; the failed batch added none.
        Assert.True(edits.Undo(out _));
        Assert.False(edits.CanUndo);
    }

    [Fact]
    public async Task An_attribute_page_read_superseded_by_a_newer_one_is_dropped()
    {
        using var requests = new AttributePageRequestCoordinator();
        var older = requests.Begin(CancellationToken.None);
        // started tells the test that the older read is running, and release holds that read there
        // until the newer request has begun.
        var started = new TaskCompletionSource();
        var release = new TaskCompletionSource();
        var olderRead = requests.RunAsync(older, token =>
        {
            started.SetResult();
            // The blocking wait keeps the older read in flight while Begin is called for the newer
            // one; the delegate then returns whether its token was cancelled.
            release.Task.Wait();
            return token.IsCancellationRequested;
        });
        await started.Task;

        var newer = requests.Begin(CancellationToken.None);
        release.SetResult();

        // True means the older read saw its token cancelled by the newer Begin.
        Assert.True(await olderRead);
        Assert.False(requests.IsCurrent(older));
        Assert.False(requests.IsLatest(older));
        // RunAsync passes the delegate's result through, 7 here.
        Assert.Equal(7, await requests.RunAsync(newer, _ => 7));
        Assert.True(requests.IsCurrent(newer));
        // Completing the stale request leaves the newer one publishable.
        requests.Complete(older);
        Assert.True(requests.IsLatest(newer));
    }

    /// <summary>
    /// Groups the pending edits by OID into one change set, as the window's SavePendingEdits does:
    /// values take the field's schema kind (String without one), and a NULL value is
    /// <c>AttributeValueKind.Unknown</c> with no payload.
    /// </summary>
    private static AttributeChangeSetDescriptor BuildChangeSet(AttributeEditSession edits, LayerDescriptor layer)
    {
        // Null gives Unknown with no payload. Otherwise the field is found by name, ignoring case,
        // and its schema's ValueKind is used, or String when it has no schema. Single throws if no
        // field has that name.
        AttributeValueDescriptor ToValue(string field, string? value)
        {
            if (value == null)
                return new AttributeValueDescriptor(AttributeValueKind.Unknown);
            var schema = layer.Fields.Single(f => f.Name.Equals(field, StringComparison.OrdinalIgnoreCase)).Schema;
            return new AttributeValueDescriptor(schema?.ValueKind ?? AttributeValueKind.String, value);
        }

        // GroupBy OID gives one row change per feature; each field change carries the original
        // value and then the new one, which lets the commit detect cells changed on disk.
        var rows = edits.PendingEdits
            .GroupBy(edit => edit.Key.Oid)
            .Select(group => new AttributeRowChangeDescriptor(group.Key, string.Empty,
                group.Select(edit => new AttributeFieldChangeDescriptor(edit.Key.Field,
                    ToValue(edit.Key.Field, edit.OriginalValue), ToValue(edit.Key.Field, edit.Value))).ToArray()))
            .ToArray();
        // Each change set gets a fresh Guid id, and the layer index and name pick the target
        // layer.
        return new AttributeChangeSetDescriptor(Guid.NewGuid(), layer.Index, layer.Name, string.Empty, rows);
    }

    private static IEnumerable<(long Fid, Dictionary<string, string?> Values)> ReadRows(IDataSourceSession session, LayerDescriptor layer)
    {
        // One page starting at row 0 with room for 100 rows covers the two-feature fixture; the
        // last argument is the layer's field count.
        var page = session.ReadAttributePage(new AttributePageRequest(layer.Index, 0, 100, layer.Fields.Count));
        // Values are keyed by field name ignoring case, and a field index past the row's value
        // count reads as null.
        return page.Rows.Select(row => (row.Fid, layer.Fields.ToDictionary(
            field => field.Name, field => field.Index < row.Values.Count ? row.Values[field.Index] : null,
            StringComparer.OrdinalIgnoreCase))).ToArray();
    }

    /// <summary>
    /// A point layer "places" with NAME (text), COUNT (integer), SCORE (real) and NOTE (text, NULL
    /// in the first feature), written by ogr2ogr into a new .gdb.
    /// </summary>
    private string MakePlacesGdb()
    {
        // Alpha has NOTE null and COUNT 1; beta has NOTE "x" and COUNT 2.
        string source = Path.Combine(_root, Guid.NewGuid().ToString("N") + ".geojson");
        File.WriteAllText(source, """
            {"type":"FeatureCollection","features":[
            {"type":"Feature","properties":{"NAME":"alpha","COUNT":1,"SCORE":1.5,"NOTE":null},"geometry":{"type":"Point","coordinates":[1,1]}},
            {"type":"Feature","properties":{"NAME":"beta","COUNT":2,"SCORE":2.5,"NOTE":"x"},"geometry":{"type":"Point","coordinates":[2,2]}}]}
            """);
        string target = Path.Combine(_root, Guid.NewGuid().ToString("N") + ".gdb");
        var start = new ProcessStartInfo("ogr2ogr") { RedirectStandardError = true, RedirectStandardOutput = true };
        // -f OpenFileGDB selects GDAL's File Geodatabase writer, and -nln names the output layer
        // places.
        foreach (var arg in new[] { "-f", "OpenFileGDB", target, source, "-nln", "places" })
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Standard error is read to the end before WaitForExit, so the child cannot block on a
        // full error pipe.
        string error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        // A non-zero exit fails the test with ogr2ogr's error text.
        Assert.True(process.ExitCode == 0, "ogr2ogr failed: " + error);
        return target;
    }
}
