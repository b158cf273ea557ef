/*
 * Left out of the build (README): RunAttributeEditUiInvariantSmoke, moved unchanged from
 * AttributeTableWindow.Statistics.cs. It needs SingleFeaturePanel.RunFeatureAttributeEditUiInvariantSmoke()
 * and AttributeEditSessionState.Readonly, which exist nowhere.
 */
using System.Windows;
using GDBPreviewer.Abstractions;

namespace GdbSchemaParser;

internal sealed partial class AttributeTableWindow : Window
{
    /// <summary>
    /// WPF windows must be created on an STA thread, so the whole check runs on a dedicated STA
    /// thread joined synchronously. Any exception is captured and rethrown on the caller after
    /// Join, wrapped with a message.
    /// </summary>
    internal static bool RunAttributeEditUiInvariantSmoke()
    {
        bool passed = false;
        Exception? failure = null;
        Thread thread = new(() =>
        {
            try
            {
                // OnExplicitShutdown keeps the Application alive while the test windows are opened
                // and closed. The finally block shuts it down explicitly.
                App app = new() { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                app.InitializeComponent();

                AttributeTableWindow mainWindow = new(
                    "attribute-edit-ui-smoke.shp",
                    0,
                    "Smoke",
                    DataSourceKind.Shapefile,
                    null,
                    null);
                AttributeTableWindow personalGdbWindow = new(
                    "attribute-edit-ui-smoke.mdb",
                    0,
                    "Smoke",
                    DataSourceKind.PersonalGdbMdb,
                    null,
                    null);
                try
                {
                    // A Shapefile window must start read-only, with Save and Undo visible but
                    // disabled. A personal GDB window must hide both buttons and report that
                    // attributes cannot be edited. The single-feature panel check must also pass.
                    passed = mainWindow._editSession.State == AttributeEditSessionState.Readonly
                        && mainWindow._saveEditBtn!.Visibility == Visibility.Visible
                        && mainWindow._undoEditBtn!.Visibility == Visibility.Visible
                        && mainWindow._saveEditBtn.IsEnabled == false
                        && mainWindow._undoEditBtn.IsEnabled == false
                        && personalGdbWindow._saveEditBtn!.Visibility == Visibility.Collapsed
                        && personalGdbWindow._undoEditBtn!.Visibility == Visibility.Collapsed
                        && personalGdbWindow.CanEditAttributes == false
                        && SingleFeaturePanel.RunFeatureAttributeEditUiInvariantSmoke();
                }
                finally
                {
                    mainWindow.Close();
                    personalGdbWindow.Close();
                    app.Shutdown();
                }
            }
            catch (Exception ex)
            {
                failure = ex;
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();

        if (failure is not null)
            throw new InvalidOperationException("属性编辑默认 UI 不变量 smoke 失败。", failure);
        return passed;
    }
}
