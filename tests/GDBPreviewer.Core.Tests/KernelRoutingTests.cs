/*
 * Checks how the preview kernel picks a module for a path, and that its builder rejects duplicate
 * or missing modules. Test files are one byte each inside a per-instance temporary folder, so
 * resolution can depend only on extension and existence, never on content; Dispose removes the
 * folder. It also checks how GdbPathResolver handles a .gdb folder that only wraps nested .gdb
 * folders.
 */
using GDBPreviewer.Abstractions;
using GDBPreviewer.Kernel;
using GDBPreviewer.Modules.FileGdb;
using GDBPreviewer.Modules.PersonalGdb;
using GDBPreviewer.Modules.Shapefile;
using Xunit;

namespace GDBPreviewer.Core.Tests;

public sealed class KernelRoutingTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("gdbp-route-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    // The kernel is built with the three modules in the order the program's PreviewerRuntime adds them.
    private static IPreviewerKernel BuildKernel() => new PreviewerKernelBuilder()
        .AddModule(new FileGdbPreviewerModule())
        .AddModule(new ShapefilePreviewerModule())
        .AddModule(new PersonalGdbPreviewerModule())
        .Build();

    [Fact]
    public void Kernel_resolves_each_source_kind_to_its_module_and_refuses_blank_or_unknown_paths()
    {
        var gdb = Directory.CreateDirectory(Path.Combine(_root, "a.gdb")).FullName;
        var shp = Path.Combine(_root, "b.shp");
        var mdb = Path.Combine(_root, "c.mdb");
        var txt = Path.Combine(_root, "d.txt");
        // The files only need to exist; one zero byte each is enough.
        foreach (var file in new[] { shp, mdb, txt }) File.WriteAllBytes(file, [0]);
        var kernel = BuildKernel();

        Assert.IsType<FileGdbPreviewerModule>(kernel.ResolveModule(gdb));
        Assert.IsType<ShapefilePreviewerModule>(kernel.ResolveModule(shp));
        Assert.IsType<PersonalGdbPreviewerModule>(kernel.ResolveModule(mdb));
        Assert.Equal(PreviewerDataSourceKind.PersonalGdb, kernel.ResolveModule(mdb)!.Kind);
        // ResolveModule returns null for blank, unknown-extension and missing paths, whereas Open
        // throws PreviewerKernelException.
        Assert.Null(kernel.ResolveModule("  "));
        Assert.Null(kernel.ResolveModule(txt));
        Assert.Null(kernel.ResolveModule(Path.Combine(_root, "missing.shp")));
        Assert.Throws<PreviewerKernelException>(() => kernel.Open(""));
        Assert.Throws<PreviewerKernelException>(() => kernel.Open(txt));

        // A .gdb folder without tables resolves to a nested .gdb only while just one holds tables.
        var first = Directory.CreateDirectory(Path.Combine(gdb, "first.gdb")).FullName;
        // A file named gdb inside a nested folder makes that folder count as holding tables.
        File.WriteAllBytes(Path.Combine(first, "gdb"), [0]);
        Assert.Equal(first, GdbSchemaParser.GdbPathResolver.Resolve(gdb));
        File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(gdb, "second.gdb")).FullName, "gdb"), [0]);
        // With two nested .gdb folders holding tables the choice is ambiguous, so the outer path
        // comes back unchanged.
        Assert.Equal(gdb, GdbSchemaParser.GdbPathResolver.Resolve(gdb));
    }

    [Fact]
    public void Builder_refuses_duplicate_modules_and_an_empty_kernel()
    {
        // The second AddModule of the same module type throws, before Build is reached.
        Assert.Throws<PreviewerKernelException>(() => new PreviewerKernelBuilder()
            .AddModule(new ShapefilePreviewerModule()).AddModule(new ShapefilePreviewerModule()));
        // Build with no modules throws.
        Assert.Throws<PreviewerKernelException>(() => new PreviewerKernelBuilder().Build());
    }
}
