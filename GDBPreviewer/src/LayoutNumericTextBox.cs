/*
 * Numeric box of the layout inspector. While it has keyboard focus, Up/Down and the mouse wheel
 * step the number by Step (one wheel notch = one step), clamp it to Minimum..Maximum, write it back
 * and raise ValueStepped so the page commits at once. Typing, LostFocus and Enter behave as in a
 * plain TextBox. Text that is not a number is left alone.
 */
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Input;

namespace GdbSchemaParser;

internal sealed class LayoutNumericTextBox : TextBox
{
    public event EventHandler? ValueStepped;

    public double Step { get; set; } = 1d;
    public double Minimum { get; set; } = double.MinValue;
    public double Maximum { get; set; } = double.MaxValue;

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        if (e.Handled || IsReadOnly || (e.Key != Key.Up && e.Key != Key.Down))
        {
            return;
        }
        e.Handled = StepBy(e.Key == Key.Up ? 1 : -1);
    }

    protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
    {
        base.OnPreviewMouseWheel(e);
        if (e.Handled || IsReadOnly || !IsKeyboardFocusWithin || e.Delta == 0)
        {
            return;
        }
        e.Handled = StepBy(e.Delta > 0 ? 1 : -1);
    }

    private bool StepBy(int direction)
    {
        if (!double.TryParse(Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value)
            && !double.TryParse(Text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
        {
            return false;
        }
        var stepped = Math.Clamp(Math.Round(value + direction * Step, 6), Minimum, Maximum);
        Text = stepped.ToString("0.######", CultureInfo.InvariantCulture);
        CaretIndex = Text.Length;
        ValueStepped?.Invoke(this, EventArgs.Empty);
        return true;
    }
}
