/*
 * The toolbar actions of the style library that work on files: import a .prestyle file into the
 * library, edit an entry in the symbology dialog, rename it and export it to a chosen file. Each
 * one writes through the store and then reloads the library with the entry selected. Store and
 * format errors are shown in a message box and leave the window open, as for saving and deleting.
 */
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace GdbSchemaParser;

internal sealed partial class SymbologyLibraryWindow
{
    /// <summary>
    /// A file whose style is already in the library selects the existing entry instead of adding a
    /// copy.
    /// </summary>
    private void ImportClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "导入样式",
            Filter = PrestyleDocument.FileDialogFilter,
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            PrestyleLibrarySaveResult result = _store.Import(dialog.FileName);
            RefreshLibrary(result.Entry.Path, result.AlreadyExisted ? "样式已存在" : "已导入");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException
                                             or System.Text.Json.JsonException)
        {
            MessageBox.Show(this, exception.Message, "导入失败", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Opens the entry in the symbology dialog in library edit mode, with fields made up from the
    /// ones the style reads, and writes the accepted result back over the same file.
    /// </summary>
    private void EditClick(object sender, RoutedEventArgs e)
    {
        LibraryItem? item = SelectedChoice()?.Item;
        if (item?.Entry.Document is not { } document || !item.Entry.IsReady)
        {
            return;
        }

        try
        {
            var dialog = new SymbologyDialogV2(
                new SymbologyDialogContext(item.Name, document.Geometry, SyntheticFields(document.Renderer), CloneDocument(document)),
                null,
                null,
                libraryEditMode: true)
            {
                Owner = this
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            PrestyleLibraryEntry saved = _store.Replace(item.Entry.Path, dialog.Result);
            _previewRenderer.ClearCache();
            RefreshLibrary(saved.Path, "已保存");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            MessageBox.Show(this, exception.Message, "编辑失败", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void RenameClick(object sender, RoutedEventArgs e)
    {
        LibraryItem? item = SelectedChoice()?.Item;
        if (item is null || !item.Entry.IsReady)
        {
            return;
        }

        var dialog = new StyleNameDialog(item.Name) { Owner = this };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            PrestyleLibraryEntry renamed = _store.Rename(item.Entry.Path, dialog.Value);
            RefreshLibrary(renamed.Path, "已重命名");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            MessageBox.Show(this, exception.Message, "重命名失败", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// The file name is proposed from the entry name.
    /// </summary>
    private void ExportClick(object sender, RoutedEventArgs e)
    {
        LibraryItem? item = SelectedChoice()?.Item;
        if (item?.Entry.Document is not { } document || !item.Entry.IsReady)
        {
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "导出样式",
            Filter = PrestyleDocument.FileDialogFilter,
            DefaultExt = PrestyleDocument.FileExtension,
            FileName = SafeFileName(item.Name) + PrestyleDocument.FileExtension
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            PrestyleSerializer.Save(dialog.FileName, document);
            _state.Text = "已导出";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            MessageBox.Show(this, exception.Message, "导出失败", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
