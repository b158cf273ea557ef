/*
 * A small non-modal progress window for the attribute table's loads and exports. The owner shows
 * it, hands Token to the background work, and closes it with Complete. Report and ReportPercent
 * are called from worker threads, so they post their updates to the window's Dispatcher. The
 * cancel button, or closing the window before Complete, cancels the token; the workers poll it
 * (or IsCancellationRequested) and stop.
 */
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace GdbSchemaParser;

internal sealed class ProgressController
{
    private readonly CancellationTokenSource _cancellation = new();
    private readonly Window _window;
    private readonly TextBlock _messageText;
    private readonly ProgressBar _progressBar;
    private readonly Button _cancelButton;
    /// <summary>
    /// Set by Complete (on the UI thread); later reports are dropped and closing no longer cancels.
    /// </summary>
    private bool _completed;
    /// <summary>
    /// Set when the window has closed (e.g. with its owner); a closed window cannot be closed again.
    /// </summary>
    private bool _closed;

    public ProgressController(Window owner, string title)
    {
        _messageText = new TextBlock
        {
            Text = "请稍候...",
            FontSize = 12,
            Foreground = Theme.TextPrimary,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10)
        };
        _progressBar = new ProgressBar
        {
            Height = 6,
            Minimum = 0,
            Maximum = 100,
            IsIndeterminate = true
        };
        _cancelButton = new Button
        {
            Content = "取消",
            Style = UiKit.ButtonStyle(),
            MinWidth = 72,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0)
        };
        _cancelButton.Click += (_, _) => Cancel();

        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(_messageText);
        panel.Children.Add(_progressBar);
        panel.Children.Add(_cancelButton);

        _window = new Window
        {
            Title = title,
            Width = 380,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Theme.Canvas,
            FontFamily = Theme.FontFamily,
            UseLayoutRounding = true,
            SnapsToDevicePixels = true,
            Owner = owner,
            Content = panel
        };
        WindowIcon.Apply(_window);
        // Closing the window with its title-bar button counts as cancel while the work still runs.
        _window.Closing += (_, _) =>
        {
            if (!_completed)
                Cancel();
        };
        _window.Closed += (_, _) => _closed = true;
    }

    public CancellationToken Token => _cancellation.Token;

    public bool IsCancellationRequested => _cancellation.IsCancellationRequested;

    /// <summary>
    /// Shows the window without blocking; the owner must already be shown.
    /// </summary>
    public void Show()
    {
        if (!_completed && !_closed)
            _window.Show();
    }

    public void ReportPercent(int percent, string message)
    {
        Post(() =>
        {
            _progressBar.IsIndeterminate = false;
            _progressBar.Value = Math.Clamp(percent, 0, 100);
            _messageText.Text = message;
        });
    }

    /// <summary>
    /// A total of 0 or less means the total is unknown: the bar runs indeterminate.
    /// </summary>
    public void Report(int current, int total, string message)
    {
        Post(() =>
        {
            _progressBar.IsIndeterminate = total <= 0;
            if (total > 0)
                _progressBar.Value = Math.Clamp(current * 100.0 / total, 0, 100);
            _messageText.Text = message;
        });
    }

    /// <summary>
    /// Ends the progress display and closes the window; the message is left as the last text.
    /// </summary>
    public void Complete(string message)
    {
        if (!_window.Dispatcher.CheckAccess())
        {
            _window.Dispatcher.BeginInvoke(new Action(() => Complete(message)));
            return;
        }

        if (_completed)
            return;
        _completed = true;
        _messageText.Text = message;
        if (!_closed)
            _window.Close();
    }

    private void Cancel()
    {
        if (_cancellation.IsCancellationRequested)
            return;
        _cancellation.Cancel();
        _cancelButton.IsEnabled = false;
        _messageText.Text = "正在取消...";
    }

    private void Post(Action update)
    {
        _window.Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!_completed)
                update();
        }), DispatcherPriority.Background);
    }
}
