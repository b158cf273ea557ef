/*
 * Builds an export plan in two passes. First it asks the session for a plan with no CRS decisions,
 * to find the layers whose source coordinate system is undefined. Then it asks the user once what
 * to do with them and requests the plan again with that choice recorded for each layer. When no
 * layer lacks a CRS, the first plan is returned as is and no dialog appears.
 */
using System.IO;
using GDBPreviewer.Abstractions;
using Microsoft.Win32;

namespace GdbSchemaParser;

/// <summary>
/// Preview the kernel plan once, collect the CRS decision in the host UI, then submit that explicit decision.
/// </summary>
internal static class ExportPlanCoordinator
{
    public static ExportPlanDescriptor CreateWithCrsDecision(System.Windows.Window owner, IDataSourceExportSession session, ExportRequestDescriptor request)
    {
        // Clearing both decision fields makes the preview report undefined layers as they are,
        // rather than with an earlier decision already applied.
        var preview = session.CreateExportPlan(request with
        {
            MissingCrsDefaultDecision = default,
            CrsDecisions = null
        });
        var missingCrs = preview.Layers.Where(layer => layer.CrsPlan?.Status == ExportCrsStatus.UndefinedSourceCrs).ToArray();
        if (missingCrs.Length == 0)
        {
            return preview;
        }

        var result = System.Windows.MessageBox.Show(owner,
            $"有 {missingCrs.Length:N0} 个空间图层缺少坐标系。\n\n" +
            "选择“是”保留原始坐标且不写入坐标系；选择“否”从 .prj/WKT 文件指定坐标系；选择“取消”终止导出。",
            "导出坐标系决策",
            System.Windows.MessageBoxButton.YesNoCancel,
            System.Windows.MessageBoxImage.Warning);
        string? assignedWkt = null;
        ExportMissingCrsDecision decision;
        if (result == System.Windows.MessageBoxResult.Cancel)
            decision = ExportMissingCrsDecision.CancelExport;
        else if (result == System.Windows.MessageBoxResult.Yes)
            decision = ExportMissingCrsDecision.PreserveUndefined;
        else
        {
            var dialog = new OpenFileDialog
            {
                Title = "选择坐标系定义",
                Filter = "坐标系定义 (*.prj;*.wkt)|*.prj;*.wkt|所有文件 (*.*)|*.*",
                CheckFileExists = true,
                Multiselect = false
            };
            // Dismissing the file dialog is treated the same as choosing Cancel.
            if (dialog.ShowDialog(owner) != true)
                decision = ExportMissingCrsDecision.CancelExport;
            else
            {
                // The whole file is taken as WKT text without any check. Read errors propagate to
                // the caller.
                assignedWkt = File.ReadAllText(dialog.FileName);
                decision = ExportMissingCrsDecision.AssignWkt;
            }
        }

        // The same decision and WKT go to every affected layer and are also set as the default. A
        // CancelExport choice is still submitted to the session rather than returned early.
        var decisions = missingCrs
            .Select(layer => new LayerCrsDecisionDescriptor(layer.SourcePath, layer.LayerIndex, decision, assignedWkt)).ToArray();
        return session.CreateExportPlan(request with
        {
            MissingCrsDefaultDecision = decision,
            CrsDecisions = decisions
        });
    }
}
