/*
 * Builds the single previewer kernel lazily on first use and hands the same instance to every
 * later caller. It registers three format modules, then every feature in the catalog.
 */
#nullable disable
using GDBPreviewer.Abstractions;

namespace GdbSchemaParser;

internal static class PreviewerRuntime
{
    private static readonly object s_lock = new();
    private static IPreviewerKernel s_kernel;

    public static IPreviewerKernel Kernel
    {
        get
        {
            EnsureInitialized();
            return s_kernel;
        }
    }

    public static void EnsureInitialized()
    {
        if (s_kernel != null)
            return;

        lock (s_lock)
        {
            // This second null check inside the lock stops a thread that waited on the lock from
            // building a second kernel. If Build throws, the field stays null and the next call
            // tries again.
            if (s_kernel != null)
                return;

            var builder = new GDBPreviewer.Kernel.PreviewerKernelBuilder()
                .AddModule(new GDBPreviewer.Modules.FileGdb.FileGdbPreviewerModule())
                .AddModule(new GDBPreviewer.Modules.Shapefile.ShapefilePreviewerModule())
                .AddModule(new GDBPreviewer.Modules.PersonalGdb.PersonalGdbPreviewerModule());

            foreach (var feature in PreviewerFeatureCatalog.Features)
                builder.AddFeature(feature);

            s_kernel = builder.Build();
        }
    }
}
