/*
 * Runs a gather end to end. The constructor builds a source geodatabase with attachments, and
 * BuildPlan reads its semantics through a kernel with only the File GDB module, drops the
 * attachment items and turns the rest into a plan with GatherPlanBuilder. GatherExecutionService
 * executes the plan, and the test checks the committed target's layer, domain and relationship
 * names. A second gather is cancelled from its first progress report and must leave neither the
 * target nor a staging entry behind.
 */
using GDBPreviewer.Abstractions;
using GDBPreviewer.Kernel;
using GDBPreviewer.Modules.FileGdb;
using GdbSchemaParser;
using Xunit;

namespace GDBPreviewer.App.Tests;

/// <summary>
/// The gather transaction as the program runs it: GatherPlanBuilder's plan, executed by
/// GatherExecutionService through a staging folder, verified, then committed to the target.
/// </summary>
public sealed class GatherTests : IDisposable
{
    /// <summary>
    /// Each test instance has its own folder for the source and targets, removed by Dispose.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("gdbp-app-gather-").FullName;
    private readonly string _source;

    public GatherTests()
    {
        _source = Path.Combine(_root, "source.gdb");
        GeodatabaseGatherFixtureBuilder.CreateAttachmentFixture(_source);
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Each call builds a fresh kernel holding just the File GDB module.
    /// </summary>
    private static IDataSourceSession Open(string path) => new PreviewerKernelBuilder()
        .AddModule(new FileGdbPreviewerModule())
        .Build()
        .Open(path);

    // Every item but the attachment table and its relationship class, which the native writer never copies.
    private GatherPlanDescriptor BuildPlan(string destination)
    {
        using var session = Open(_source);
        // The cast throws if the session does not implement IGeodatabaseSemanticSession.
        var snapshot = ((IGeodatabaseSemanticSession)session).ReadGeodatabaseSemantics();
        // The with expression copies the snapshot with a filtered Items array and leaves its other
        // members unchanged.
        var chosen = snapshot with
        {
            Items = snapshot.Items.Where(x => x.Kind is not (GeodatabaseObjectKind.AttachmentTable or GeodatabaseObjectKind.AttachmentRelationship)).ToArray()
        };
        // The plan has one root, the source with index 0, and one chosen snapshot for it.
        return GatherPlanBuilder.Build(new GatherRequestDescriptor([new GatherRootDescriptor(_source, 0)], destination), [chosen]);
    }

    [Fact]
    public async Task Gather_commits_a_verified_target_and_a_cancelled_one_leaves_nothing_behind()
    {
        var destination = Path.Combine(_root, "gathered.gdb");
        var result = await GatherExecutionService.ExecuteAsync(BuildPlan(destination), null, CancellationToken.None);

        Assert.True(result.Succeeded && result.Committed, result.Message);
        using (var target = Open(destination))
        {
            var owners = target.GetLayers().Single(x => x.Name == "owners");
            // owners must have exactly one feature, and its values include "primary".
            Assert.Contains("primary", Assert.Single(target.ReadFeatures(owners.Index, 4, false, 0)).Values);
            var names = ((IGeodatabaseSemanticSession)target).ReadGeodatabaseSemantics().Items.Select(x => x.Name);
            Assert.Contains("OwnerKind", names);
            Assert.Contains("owners_contacts", names);
        }

        var cancelled = Path.Combine(_root, "cancelled.gdb");
        using var cancellation = new CancellationTokenSource();
        // The token is cancelled at the first progress report, so the gather stops after it has
        // started.
        var progress = new CancelOnFirstReport(cancellation);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => GatherExecutionService.ExecuteAsync(BuildPlan(cancelled), progress, cancellation.Token));

        // After cancellation neither the target folder nor any entry matching .cancelled.* remains
        // in the root.
        Assert.False(Directory.Exists(cancelled));
        Assert.Empty(Directory.GetFileSystemEntries(_root, ".cancelled.*"));
    }

    /// <summary>
    /// Cancels the shared token source on every report it receives.
    /// </summary>
    private sealed class CancelOnFirstReport(CancellationTokenSource cancellation) : IProgress<GatherProgressDescriptor>
    {
        public void Report(GatherProgressDescriptor value) => cancellation.Cancel();
    }
}
