/*
 * Turns exceptions into a title, a headline and advice text, and shows them in message boxes on
 * the WPF application's dispatcher thread; it also shows confirmation and warning prompts. Each
 * call blocks the caller until the user closes the box, and does nothing when no WPF application
 * is running.
 */
#nullable disable
using System.IO;
using System.Windows;

namespace GdbSchemaParser;

/// <summary>
/// 统一错误处理和用户反馈
/// </summary>
internal static class ErrorHandler
{
    /// <summary>
    /// 显示错误对话框
    /// </summary>
    public static void ShowError(Window owner, Exception ex, string operation)
    {
        var (title, headline, details) = ClassifyError(ex, operation);
        var fullMessage = headline;
        if (!string.IsNullOrEmpty(details))
            fullMessage += "\n\n" + details;

        // Dispatcher.Invoke is synchronous, so a background caller waits here until the dialog
        // closes. The headline and details are joined by a blank line, and empty details leave the
        // headline alone.
        Application.Current?.Dispatcher.Invoke(() =>
        {
            MessageBox.Show(fullMessage, title, MessageBoxButton.OK, MessageBoxImage.Error);
        });
    }

    /// <summary>
    /// 显示确认对话框
    /// </summary>
    public static bool ShowConfirm(Window owner, string title, string message)
    {
        // With no application running, the dialog is skipped and the result is false, the same as
        // answering No.
        return Application.Current?.Dispatcher.Invoke(() =>
        {
            var result = MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question);
            return result == MessageBoxResult.Yes;
        }) ?? false;
    }

    /// <summary>
    /// 显示警告
    /// </summary>
    public static void ShowWarning(Window owner, string title, string message)
    {
        Application.Current?.Dispatcher.Invoke(() =>
        {
            MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
        });
    }

    /// <summary>
    /// 分类错误并返回用户友好的消息
    /// </summary>
    private static (string Title, string Headline, string Details) ClassifyError(Exception ex, string operation)
    {
        // The first matching arm wins. The IOException arm matches only messages containing "being
        // used". Other I/O errors, including the directory- and file-not-found types that derive
        // from IOException, fall through to their own arms or to the default, which adds the full
        // exception text.
        return ex switch
        {
            // 文件被占用（GDB 正在被其他程序使用）
            GdbConcurrentAccessException => (
                "文件被占用",
                $"GDB 文件正在被其他程序使用，无法执行{operation}",
                "请关闭 ArcGIS、QGIS 或其他正在编辑该 GDB 的程序，然后重试。"),

            // 编辑特定错误
            GdbEditException edit => ClassifyGdbEditError(edit, operation),

            // 内存不足
            OutOfMemoryException => (
                "内存不足",
                $"系统可用内存不足，无法完成{operation}",
                "建议：\n1. 关闭其他程序释放内存\n2. 关闭当前 GDB 重新打开\n3. 如果图层很大，请等待内存释放后重试"),

            // 访问权限
            UnauthorizedAccessException => (
                "权限不足",
                "没有权限访问或修改该文件",
                "请检查文件是否为只读属性，或尝试以管理员身份运行程序。"),

            // IO 错误：文件被占用
            IOException io when io.Message.Contains("being used") => (
                "文件被占用",
                "目标文件正在被其他程序使用",
                "请关闭占用该文件的程序后重试。"),

            // 目录不存在
            DirectoryNotFoundException => (
                "目录不存在",
                "找不到指定的 GDB 目录",
                "请检查 GDB 路径是否正确，以及文件是否已被移动或删除。"),

            // 文件不存在
            FileNotFoundException => (
                "文件不存在",
                "找不到指定的文件",
                "请检查文件路径是否正确。"),

            // 操作取消
            OperationCanceledException => (
                "操作已取消",
                $"用户取消了{operation}",
                ""),

            // 默认
            _ => (
                "操作失败",
                $"{operation}时发生错误：{ex.Message}",
                "如果问题持续出现，请尝试重启程序。\n\n" +
                $"技术详情：\n{ex.ToString()}")
        };
    }

    /// <summary>
    /// Checks for markers in the message in order, and the first match wins. A message mentioning
    /// both FID and a field is reported as a missing feature. Any message mentioning a field is
    /// treated as a missing field before the commit-failure check runs.
    /// </summary>
    private static (string Title, string Headline, string Details) ClassifyGdbEditError(
        GdbEditException ex, string operation)
    {
        var msg = ex.Message;
        if (msg.Contains("OBJECTID") || msg.Contains("FID") || msg.Contains("找不到要素"))
            return ("要素不存在",
                $"指定的要素 (OBJECTID) 不存在，可能已被删除。",
                "请刷新属性表后重试。");

        if (msg.Contains("找不到图层"))
            return ("图层不存在",
                "指定的图层不存在。",
                "请检查图层名称是否正确，或重新打开 GDB。");

        if (msg.Contains("找不到字段") || msg.Contains("字段"))
            return ("字段不存在",
                "指定的字段不存在。",
                "请检查字段名称是否正确。");

        if (msg.Contains("提交失败"))
            return ("保存失败",
                $"写入 GDB 失败：{msg}",
                "请确保 GDB 文件未被其他程序占用，且磁盘空间充足。");

        return ("编辑失败",
            $"{operation}失败：{msg}",
            "请检查数据后重试。");
    }
}
