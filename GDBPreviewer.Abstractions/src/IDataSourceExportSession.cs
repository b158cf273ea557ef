/*
 * Export takes two calls: first a plan is created from a request, then that plan is executed.
 */
namespace GDBPreviewer.Abstractions;

/// <summary>
/// Plans and performs explicit full-dataset exports without mutating the source dataset.
/// </summary>
public interface IDataSourceExportSession
{
    ExportPlanDescriptor CreateExportPlan(ExportRequestDescriptor request);

    ExportResultDescriptor ExecuteExportPlan(ExportPlanDescriptor plan);
}
