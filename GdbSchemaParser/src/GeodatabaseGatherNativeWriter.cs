/*
 * Copies the plan items marked Copy or Alias into a new geodatabase at the destination path, using
 * one native dataset handle. Domains go first, then tables, feature classes and rasters, then
 * relationships, and each one counts toward a progress total of all exported items. Feature
 * dataset items are only counted, because each layer passes its own parent path instead.
 * Cancellation works in two ways: a token callback asks the native writer to stop mid-call, and
 * the loops and return-code checks raise OperationCanceledException. Only a successful close
 * commits the output; any earlier exit closes the handle without checking the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using GDBPreviewer.Abstractions;

namespace GdbSchemaParser;

/// <summary>
/// 通过原生 gdbedit 库把汇集计划中选中的对象写入临时目标 GDB。
/// </summary>
public static class GeodatabaseGatherNativeWriter
{
    private const string Dll = "gdbedit.dll";
    private const int ErrorBufferSize = 4096;

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr GdbWrite_Create(byte[] destinationPath, byte[] destinationFormat, byte[] error, int errorSize);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern void GdbWrite_RequestCancel(IntPtr dataset);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int GdbWrite_CopyFieldDomain(IntPtr dataset, byte[] sourcePath, byte[] sourceDomainName, byte[] outputDomainName, byte[] error, int errorSize);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int GdbWrite_CopyLayerFromDatasetAdvanced(IntPtr dataset, byte[] sourcePath, byte[] sourceLayerName, byte[] outputLayerName, byte[] featureDataset, byte[] layerAlias, byte[] domainNameMapping, int preserveSourceFid, byte[] error, int errorSize);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int GdbWrite_CopyRelationshipAdvanced(IntPtr dataset, byte[] sourcePath, byte[] sourceRelationshipName, byte[] outputRelationshipName, byte[] tableNameMapping, byte[] error, int errorSize);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int GdbWrite_Close(IntPtr dataset, byte[] error, int errorSize);

    public static GatherResultDescriptor ExecuteToPath(GatherPlanDescriptor plan, string destinationPath, IProgress<GatherProgressDescriptor>? progress, CancellationToken cancellationToken)
    {
        // Items in any other state, such as Skipped, are neither written nor counted in the
        // progress total.
        GatherPlanItemDescriptor[] exports = plan.Items.Where(x => x.State is GatherPlanItemState.Copy or GatherPlanItemState.Alias).ToArray();
        var error = new byte[ErrorBufferSize];
        IntPtr dataset = GdbWrite_Create(Utf8(destinationPath), Utf8("gdb"), error, error.Length);
        if (dataset == IntPtr.Zero) throw NativeFailure("创建临时目标 GDB", error);
        var committed = false;
        int completed = 0;
        // The callback reads the dataset local when it fires, so a cancel during a long native
        // copy reaches that handle. The registration is disposed only after the finally block has
        // run.
        using (cancellationToken.Register(() => GdbWrite_RequestCancel(dataset)))
        {
            try
            {
                // Domains before tables: the source table schema already references these names.
                foreach (var item in exports.Where(x => x.Kind is GeodatabaseObjectKind.Domain or GeodatabaseObjectKind.RangeDomain))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    Check(GdbWrite_CopyFieldDomain(dataset, Utf8(item.SourcePath), Utf8(SourceNative(item)), Utf8(item.TargetName), error, error.Length), "复制字段域 " + item.SourceName, error, cancellationToken);
                    Report(item, ++completed, exports.Length, progress);
                }
                // Layers come after domains, so the domain names they reference already exist in
                // the output.
                foreach (var item in exports.Where(x => x.Kind is GeodatabaseObjectKind.Table or GeodatabaseObjectKind.FeatureClass or GeodatabaseObjectKind.Raster))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    string parent = Parent(item.TargetCatalogPath);
                    // The mapping draws on every domain item of the same source in the plan, not
                    // only the exported ones, so the native copy can rewrite field domain
                    // references to the new names.
                    string mapping = Mapping(plan.Items.Where(x => x.SourcePath.Equals(item.SourcePath, StringComparison.OrdinalIgnoreCase) && x.Kind is GeodatabaseObjectKind.Domain or GeodatabaseObjectKind.RangeDomain));
                    // Source FIDs are kept when any exported item from the same source is a
                    // raster, or is a closed relationship whose definition XML mentions
                    // REL_OBJECTID.
                    bool preserve = exports.Any(x => x.SourcePath.Equals(item.SourcePath, StringComparison.OrdinalIgnoreCase) && (x.Kind == GeodatabaseObjectKind.Raster || (x.Kind == GeodatabaseObjectKind.ClosedGeodatabaseRelationship && x.SourceDefinitionXml.Contains("REL_OBJECTID", StringComparison.OrdinalIgnoreCase))));
                    // .mdb sources are written by MdbExporter directly into the open dataset,
                    // which bypasses the native copy and its return-code check here.
                    if (item.SourcePath.EndsWith(".mdb", StringComparison.OrdinalIgnoreCase)) MdbExporter.WriteMdbLayerIntoOpenGdb(dataset, item.SourcePath, SourceNative(item), item.TargetName);
                    else Check(
                        GdbWrite_CopyLayerFromDatasetAdvanced(dataset, Utf8(item.SourcePath), Utf8(SourceNative(item)), Utf8(item.TargetName), Utf8(parent), Utf8(item.SourceName), Utf8(mapping), preserve ? 1 : 0, error, error.Length),
                        "复制对象 " + item.SourceName, error, cancellationToken);
                    Report(item, ++completed, exports.Length, progress);
                }
                // Relationships run last, after both related tables exist. Their mapping lists
                // every table, feature class and raster item of the same source, so both ends can
                // be renamed.
                foreach (var relationship in exports.Where(x => x.Kind is GeodatabaseObjectKind.OpenGeodatabaseRelationship or GeodatabaseObjectKind.ClosedGeodatabaseRelationship))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    string mapping = Mapping(plan.Items.Where(x => x.SourcePath.Equals(relationship.SourcePath, StringComparison.OrdinalIgnoreCase) && x.Kind is GeodatabaseObjectKind.FeatureClass or GeodatabaseObjectKind.Table or GeodatabaseObjectKind.Raster));
                    Check(GdbWrite_CopyRelationshipAdvanced(dataset, Utf8(relationship.SourcePath), Utf8(SourceNative(relationship)), Utf8(relationship.TargetName), Utf8(mapping), error, error.Length),
                        "复制关系 " + relationship.SourceName, error, cancellationToken);
                    Report(relationship, ++completed, exports.Length, progress);
                }
                foreach (var featureDataset in exports.Where(x => x.Kind == GeodatabaseObjectKind.FeatureDataset)) Report(featureDataset, ++completed, exports.Length, progress);
                // Closing is the commit step, and the output is marked committed only after this
                // returns zero.
                Check(GdbWrite_Close(dataset, error, error.Length), "提交临时目标 GDB", error, cancellationToken);
                committed = true; dataset = IntPtr.Zero;
                // skipped counts the plan items in the Skipped state, while completed counts every
                // exported item, including feature datasets.
                int skipped = plan.Items.Count(x => x.State == GatherPlanItemState.Skipped);
                return new GatherResultDescriptor(true, destinationPath, completed, skipped, [], $"已汇集 {completed:N0} 个对象，跳过 {skipped:N0} 个对象。", true);
            }
            finally { if (!committed && dataset != IntPtr.Zero) { GdbWrite_Close(dataset, error, error.Length); dataset = IntPtr.Zero; } }
        }
    }

    /// <summary>
    /// Builds newline-separated "source=target" pairs, and adds a second pair under the native name
    /// when it differs from the display name other than by case. For example, SourceName "Roads",
    /// SourceNativeName "ROADS_1" and TargetName "Roads_2" give "Roads=Roads_2\nROADS_1=Roads_2".
    /// </summary>
    private static string Mapping(IEnumerable<GatherPlanItemDescriptor> items)
        => string.Join("\n", items.SelectMany(x => string.Equals(SourceNative(x), x.SourceName, StringComparison.OrdinalIgnoreCase)
            ? new[] { x.SourceName + "=" + x.TargetName }
            : new[] { x.SourceName + "=" + x.TargetName, SourceNative(x) + "=" + x.TargetName }));
    /// <summary>
    /// Falls back to the display name when no native name is recorded.
    /// </summary>
    private static string SourceNative(GatherPlanItemDescriptor item) => string.IsNullOrWhiteSpace(item.SourceNativeName) ? item.SourceName : item.SourceNativeName;

    /// <summary>
    /// Returns the text before the last slash. "Transport/Roads" gives "Transport", while "Roads"
    /// and "/Roads" both give an empty string, meaning no feature dataset.
    /// </summary>
    private static string Parent(string catalogPath)
    {
        int slash = catalogPath.LastIndexOf('/');
        return slash > 0 ? catalogPath[..slash] : string.Empty;
    }

    private static void Report(GatherPlanItemDescriptor item, int completed, int total, IProgress<GatherProgressDescriptor>? progress)
    {
        if (progress is not null) progress.Report(new GatherProgressDescriptor(completed, total, item.StableId, item.TargetCatalogPath));
    }

    private static void Check(int returnCode, string operation, byte[] error, CancellationToken token)
    {
        if (returnCode == 0) return;
        // Return code 10, or any failure after the token has been cancelled, becomes
        // OperationCanceledException instead of a native failure message.
        if (returnCode == 10 || token.IsCancellationRequested) throw new OperationCanceledException(token);
        throw NativeFailure(operation, error);
    }

    private static Exception NativeFailure(string operation, byte[] error) => new InvalidOperationException(operation + "失败：" + ReadUtf8(error));
    /// <summary>
    /// A null value is sent as an empty string, which is a single zero byte.
    /// </summary>
    private static byte[] Utf8(string? value)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
        var result = new byte[bytes.Length + 1];
        Buffer.BlockCopy(bytes, 0, result, 0, bytes.Length);
        return result;
    }
    /// <summary>
    /// Decodes up to the first zero byte, or the whole buffer when there is none.
    /// </summary>
    private static string ReadUtf8(byte[] value)
    {
        int length = Array.IndexOf(value, (byte)0);
        return Encoding.UTF8.GetString(value, 0, length < 0 ? value.Length : length);
    }
}
