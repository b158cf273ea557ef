using GdbSchemaParser;
using Xunit;

namespace GDBPreviewer.App.Tests;

/// <summary>
/// Program start and main window services that run without WPF: the pieces of the runtime
/// self-check (App.RunRuntimeSelfCheck itself lives in the WPF Application class), the preview
/// request gate MainWindow runs every tree and map event through, and the recent data source list
/// behind the home page. Needs LD_LIBRARY_PATH set to native/build/bin.
/// </summary>
public sealed class MainTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("gdbp-app-main-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void Runtime_self_check_pieces_report_healthy_with_the_native_libraries_next_to_the_program()
    {
        // The same five conditions App.RunRuntimeSelfCheck combines into "healthy" (exit code 0).
        var nativePath = Path.Combine(AppContext.BaseDirectory, "gdbpreview_native.dll");
        var abi = GdbEditNative.ProbeAbi();

        Assert.True(File.Exists(nativePath), nativePath);
        Assert.True(GdbPreviewNative.IsAvailable);
        Assert.False(string.IsNullOrWhiteSpace(GdbPreviewNative.Version));
        Assert.True(abi.LibraryLoaded, abi.Status);
        Assert.True(abi.Compatible, abi.Status);
        // The report's fixed expected version is the one the library reports.
        Assert.Equal(2, abi.Version);
    }

    [Fact]
    public void Preview_gate_drops_a_request_that_a_newer_one_replaced_while_capturing_keeps_it()
    {
        using var gate = new PreviewRequestCoordinator();
        // Before any Begin the captured request is current and live, so the first feature pane
        // sync is not skipped.
        var initial = gate.CaptureCurrent();
        Assert.True(gate.IsCurrent(initial));
        Assert.False(initial.Token.IsCancellationRequested);

        var older = gate.Begin("visible-layers-changed");
        var captured = gate.CaptureCurrent();
        Assert.Equal(older.RequestId, captured.RequestId);
        Assert.False(older.Token.IsCancellationRequested);

        var newer = gate.Begin("layer-zoom");

        Assert.True(older.Token.IsCancellationRequested);
        Assert.False(gate.IsCurrent(older));
        Assert.False(gate.IsCurrent(captured));
        Assert.True(gate.IsCurrent(newer));
        Assert.NotEqual(older.RequestId, newer.RequestId);

        gate.Dispose();
        Assert.False(gate.IsCurrent(newer));
        Assert.True(newer.Token.IsCancellationRequested);
    }

    [Fact]
    public void Recent_data_source_is_added_pinned_and_removed_through_the_settings_list()
    {
        var settings = AppSettings.Current;
        var older = Directory.CreateDirectory(Path.Combine(_root, "older.gdb")).FullName;
        var newer = Path.Combine(_root, "roads.shp");
        File.WriteAllText(newer, string.Empty);

        settings.RememberRecentDataSource(older);
        settings.RememberRecentDataSource(newer);
        try
        {
            var added = settings.RecentDataSources.Where(entry => entry.Path.StartsWith(_root, StringComparison.Ordinal)).ToList();
            Assert.Equal(new[] { newer, older }, added.Select(entry => entry.Path));
            Assert.Equal("roads.shp", added[0].Name);

            // A pinned entry goes before newer unpinned ones; toggling again unpins it.
            Assert.True(settings.ToggleRecentDataSourcePin(older));
            Assert.Equal(older, settings.RecentDataSources[0].Path);
            Assert.True(settings.RecentDataSources[0].IsPinned);
            // Re-opening keeps the pin.
            settings.RememberRecentDataSource(older);
            Assert.True(settings.RecentDataSources.Single(entry => entry.Path == older).IsPinned);
            Assert.False(settings.ToggleRecentDataSourcePin(older));
            Assert.False(settings.ToggleRecentDataSourcePin(Path.Combine(_root, "never-opened.gdb")));

            Assert.True(settings.RemoveRecentDataSource(newer));
            Assert.False(settings.RemoveRecentDataSource(newer));
            Assert.DoesNotContain(settings.RecentDataSources, entry => entry.Path == newer);
        }
        finally
        {
            settings.RemoveRecentDataSource(older);
            settings.RemoveRecentDataSource(newer);
        }
    }
}
