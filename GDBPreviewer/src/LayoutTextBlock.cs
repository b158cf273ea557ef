/*
 * Text view of the layout page. Unlike TextBlock it applies a per-glyph character spacing, caps the
 * lines by MaximumLines and by the available height, and puts "…" on the last visible line when
 * text is cut there. StyledRuns, when set, give each part of the text its own family, size, weight,
 * colour, italic and underline; otherwise the element-level properties apply to all of it. Lines are
 * broken here with FormattedText measurements: at spaces, between CJK characters, or inside a word
 * that does not fit a line by itself.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace GdbSchemaParser;

/// <summary>
/// MeasureOverride, OnRender and GetLayoutStateForSmoke each call ComputeLayout afresh at their own
/// size, and no layout is kept between calls. ComputeLayout gets its glyphs from BuildGlyphs,
/// breaks them into TextLine lists, then drops lines past the cap and ellipsizes. MeasureLine's
/// width rule, glyph widths plus spacing between glyphs, is shared by wrapping, trimming, measuring
/// and alignment, so they agree on every line's width. All glyphs on one line share a single
/// baseline, and every line uses the same pitch.
/// </summary>
internal sealed class LayoutTextBlock : FrameworkElement
{
    /// <summary>
    /// Properties with these flags remeasure and redraw on change. Foreground, TextDecorations and
    /// TextAlignment only redraw, because OnRender recomputes the layout anyway.
    /// </summary>
    private const FrameworkPropertyMetadataOptions Layout =
        FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsRender;

    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
        nameof(Text), typeof(string), typeof(LayoutTextBlock), new FrameworkPropertyMetadata(string.Empty, Layout));
    /// <summary>
    /// The font properties reuse TextElement's properties with Inherits, so fonts set on a parent
    /// panel flow into this element as they do into TextBlock.
    /// </summary>
    public static readonly DependencyProperty FontFamilyProperty = TextElement.FontFamilyProperty.AddOwner(
        typeof(LayoutTextBlock), new FrameworkPropertyMetadata(SystemFonts.MessageFontFamily, Layout | FrameworkPropertyMetadataOptions.Inherits));
    public static readonly DependencyProperty FontSizeProperty = TextElement.FontSizeProperty.AddOwner(
        typeof(LayoutTextBlock), new FrameworkPropertyMetadata(SystemFonts.MessageFontSize, Layout | FrameworkPropertyMetadataOptions.Inherits));
    public static readonly DependencyProperty FontWeightProperty = TextElement.FontWeightProperty.AddOwner(
        typeof(LayoutTextBlock), new FrameworkPropertyMetadata(FontWeights.Normal, Layout | FrameworkPropertyMetadataOptions.Inherits));
    public static readonly DependencyProperty FontStyleProperty = TextElement.FontStyleProperty.AddOwner(
        typeof(LayoutTextBlock), new FrameworkPropertyMetadata(FontStyles.Normal, Layout | FrameworkPropertyMetadataOptions.Inherits));
    public static readonly DependencyProperty ForegroundProperty = TextElement.ForegroundProperty.AddOwner(
        typeof(LayoutTextBlock), new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits));
    public static readonly DependencyProperty TextDecorationsProperty = DependencyProperty.Register(
        nameof(TextDecorations), typeof(TextDecorationCollection), typeof(LayoutTextBlock), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty TextAlignmentProperty = DependencyProperty.Register(
        nameof(TextAlignment), typeof(TextAlignment), typeof(LayoutTextBlock), new FrameworkPropertyMetadata(TextAlignment.Left, FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// Wrapping is on by default.
    /// </summary>
    public static readonly DependencyProperty TextWrappingProperty = DependencyProperty.Register(
        nameof(TextWrapping), typeof(TextWrapping), typeof(LayoutTextBlock), new FrameworkPropertyMetadata(TextWrapping.Wrap, Layout));
    public static readonly DependencyProperty TextTrimmingProperty = DependencyProperty.Register(
        nameof(TextTrimming), typeof(TextTrimming), typeof(LayoutTextBlock), new FrameworkPropertyMetadata(TextTrimming.None, Layout));
    public static readonly DependencyProperty LineHeightProperty = DependencyProperty.Register(
        nameof(LineHeight), typeof(double), typeof(LayoutTextBlock), new FrameworkPropertyMetadata(double.NaN, Layout));
    public static readonly DependencyProperty CharacterSpacingProperty = DependencyProperty.Register(
        nameof(CharacterSpacing), typeof(double), typeof(LayoutTextBlock), new FrameworkPropertyMetadata(0d, Layout));
    public static readonly DependencyProperty MaximumLinesProperty = DependencyProperty.Register(
        nameof(MaximumLines), typeof(int), typeof(LayoutTextBlock), new FrameworkPropertyMetadata(0, Layout));
    /// <summary>
    /// When this list has any runs, Text is ignored entirely.
    /// </summary>
    public static readonly DependencyProperty StyledRunsProperty = DependencyProperty.Register(
        nameof(StyledRuns), typeof(IReadOnlyList<LayoutTextRunV2>), typeof(LayoutTextBlock), new FrameworkPropertyMetadata(null, Layout));

    public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public FontFamily FontFamily { get => (FontFamily)GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
    public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
    public FontWeight FontWeight { get => (FontWeight)GetValue(FontWeightProperty); set => SetValue(FontWeightProperty, value); }
    public FontStyle FontStyle { get => (FontStyle)GetValue(FontStyleProperty); set => SetValue(FontStyleProperty, value); }
    public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }
    public TextDecorationCollection? TextDecorations { get => (TextDecorationCollection?)GetValue(TextDecorationsProperty); set => SetValue(TextDecorationsProperty, value); }
    public TextAlignment TextAlignment { get => (TextAlignment)GetValue(TextAlignmentProperty); set => SetValue(TextAlignmentProperty, value); }
    public TextWrapping TextWrapping { get => (TextWrapping)GetValue(TextWrappingProperty); set => SetValue(TextWrappingProperty, value); }
    public TextTrimming TextTrimming { get => (TextTrimming)GetValue(TextTrimmingProperty); set => SetValue(TextTrimmingProperty, value); }
    /// <summary>Line pitch in DIP; NaN or a non-positive value uses the fonts' own line height.</summary>
    public double LineHeight { get => (double)GetValue(LineHeightProperty); set => SetValue(LineHeightProperty, value); }
    /// <summary>Extra advance in DIP after every glyph but the last of a line.</summary>
    public double CharacterSpacing { get => (double)GetValue(CharacterSpacingProperty); set => SetValue(CharacterSpacingProperty, value); }
    /// <summary>0 = unlimited.</summary>
    public int MaximumLines { get => (int)GetValue(MaximumLinesProperty); set => SetValue(MaximumLinesProperty, value); }
    public IReadOnlyList<LayoutTextRunV2>? StyledRuns { get => (IReadOnlyList<LayoutTextRunV2>?)GetValue(StyledRunsProperty); set => SetValue(StyledRunsProperty, value); }

    /// <summary>
    /// As a record, it compares by member values. BuildGlyphs relies on that equality for its cache
    /// key, and the Brush member compares by reference.
    /// </summary>
    private sealed record GlyphStyle(Typeface Typeface, double Size, Brush Brush, TextDecorationCollection? Decorations);

    /// <summary>
    /// Each glyph is one text element, so a surrogate pair or a base letter with combining marks
    /// stays together and is never split across lines.
    /// </summary>
    private sealed class Glyph
    {
        public required string Text { get; init; }
        public required GlyphStyle Style { get; init; }
        public required FormattedText Formatted { get; init; }
        /// <summary>
        /// Width includes trailing whitespace, so a space glyph has a real advance instead of
        /// measuring zero.
        /// </summary>
        public double Width => Formatted.WidthIncludingTrailingWhitespace;
        /// <summary>
        /// Only the first character is tested, so "\n" also counts as a space. ComputeLayout
        /// handles "\n" before IsSpace is consulted.
        /// </summary>
        public bool IsSpace => Text.Length > 0 && char.IsWhiteSpace(Text[0]);
    }

    private sealed class TextLine
    {
        public List<Glyph> Glyphs { get; } = new();
        /// <summary>
        /// Set on lines ended by "\n" or by the end of the text. Justify never stretches these
        /// lines.
        /// </summary>
        public bool EndsParagraph { get; set; }
        public bool Ellipsized { get; set; }
    }

    /// <summary>
    /// Width is the widest kept line, measured after ellipsizing.
    /// </summary>
    private sealed record TextLayout(IReadOnlyList<TextLine> Lines, double LineHeight, bool Truncated, double Width);

    /// <summary>
    /// Lays the text out in the given box and returns how many lines show and whether text was cut
    /// (by the line cap, the height or a trimmed line).
    /// </summary>
    internal (int VisibleLines, bool Truncated) GetLayoutStateForSmoke(double width, double height)
    {
        var layout = ComputeLayout(width, height);
        return (layout.Lines.Count, layout.Truncated);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var layout = ComputeLayout(availableSize.Width, availableSize.Height);
        // Under an infinite width the natural widest line is desired, and otherwise never more
        // than is offered. The height is lines × pitch: 2 lines at pitch 20 give 40. Because at
        // least one line is kept, it can exceed a smaller available height.
        double width = double.IsFinite(availableSize.Width) ? Math.Min(layout.Width, availableSize.Width) : layout.Width;
        return new Size(width, layout.Lines.Count * layout.LineHeight);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var size = RenderSize;
        // A collapsed element draws nothing and skips the layout work.
        if (size.Width <= 0 || size.Height <= 0) return;
        var layout = ComputeLayout(size.Width, size.Height);
        drawingContext.PushClip(new RectangleGeometry(new Rect(size)));
        // A non-finite spacing counts as 0, as in ComputeLayout, so drawn positions match the
        // measured widths.
        double spacing = double.IsFinite(CharacterSpacing) ? CharacterSpacing : 0;
        double top = 0;
        foreach (var line in layout.Lines)
        {
            var glyphs = line.Glyphs;
            double lineWidth = MeasureLine(glyphs, spacing);
            double extra = 0;
            // A line wider than the box gets a negative x under Right or Center, and the clip
            // pushed above cuts off what falls outside.
            double x = TextAlignment switch
            {
                TextAlignment.Right => size.Width - lineWidth,
                TextAlignment.Center => (size.Width - lineWidth) / 2,
                _ => 0
            };
            // Justify spreads the free width over the gaps of every line but a paragraph's last.
            if (TextAlignment == TextAlignment.Justify && !line.EndsParagraph && !line.Ellipsized && glyphs.Count > 1 && lineWidth < size.Width)
                extra = (size.Width - lineWidth) / (glyphs.Count - 1);
            // Glyphs on one line can differ in size. Shifting each one by the largest baseline
            // minus its own puts mixed runs on one shared baseline.
            double baseline = glyphs.Count == 0 ? 0 : glyphs.Max(glyph => glyph.Formatted.Baseline);
            // An empty line, such as a blank paragraph, uses the pitch as its natural height, so
            // its offset is zero.
            double naturalHeight = glyphs.Count == 0 ? layout.LineHeight : glyphs.Max(glyph => glyph.Formatted.Height);
            // The line's ink sits centred in its pitch, as TextBlock does with a set LineHeight.
            double offset = top + (layout.LineHeight - naturalHeight) / 2;
            foreach (var glyph in glyphs)
            {
                drawingContext.DrawText(glyph.Formatted, new Point(x, offset + baseline - glyph.Formatted.Baseline));
                x += glyph.Width + spacing + extra;
            }
            top += layout.LineHeight;
        }
        drawingContext.Pop();
    }

    private TextLayout ComputeLayout(double availableWidth, double availableHeight)
    {
        // Taking PixelsPerDip from this element's DPI makes the FormattedText metrics match how
        // the text is drawn.
        double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        double spacing = double.IsFinite(CharacterSpacing) ? CharacterSpacing : 0;
        // A zero, negative or non-finite FontSize falls back to 12 DIP, and a null Foreground
        // falls back to black.
        var baseStyle = new GlyphStyle(new Typeface(FontFamily, FontStyle, FontWeight, FontStretches.Normal),
            FontSize > 0 && double.IsFinite(FontSize) ? FontSize : 12, Foreground ?? Brushes.Black, TextDecorations);
        var glyphs = BuildGlyphs(baseStyle, pixelsPerDip);
        // Only NoWrap or an infinite width turns wrapping off. WrapWithOverflow acts like Wrap, so
        // an overlong word is still split.
        bool wrap = TextWrapping != TextWrapping.NoWrap && double.IsFinite(availableWidth);

        var lines = new List<TextLine>();
        var current = new TextLine();
        double currentWidth = 0;
        // lastBreak is the index in current.Glyphs where a new line may start, or -1 while the
        // line has no break point.
        int lastBreak = -1;
        foreach (var glyph in glyphs)
        {
            if (glyph.Text == "\n")
            {
                current.EndsParagraph = true;
                lines.Add(current);
                current = new TextLine();
                currentWidth = 0;
                lastBreak = -1;
                continue;
            }
            // Spacing comes before every glyph except the first on a line.
            double advance = (current.Glyphs.Count > 0 ? spacing : 0) + glyph.Width;
            // Spaces never start a break, so trailing spaces may hang past the edge until the next
            // visible glyph overflows and they are trimmed. The 0.01 tolerance keeps rounding from
            // forcing a break.
            if (wrap && current.Glyphs.Count > 0 && !glyph.IsSpace && currentWidth + advance > availableWidth + 0.01)
            {
                // A CJK glyph breaks right before itself, and a line with no break point splits
                // the word at the overflow. Otherwise the line breaks after its last space or CJK
                // glyph. Suppose "hello wor" fits and "l" overflows: lastBreak is 6, after the
                // space, so "wor" moves down, "hello " is trimmed to "hello", and "l" joins "wor".
                int breakAt = IsCjk(glyph.Text) || lastBreak < 0 ? current.Glyphs.Count : lastBreak;
                var next = new TextLine();
                next.Glyphs.AddRange(current.Glyphs.Skip(breakAt));
                current.Glyphs.RemoveRange(breakAt, current.Glyphs.Count - breakAt);
                TrimTrailingSpaces(current);
                lines.Add(current);
                current = next;
                while (current.Glyphs.Count > 0 && current.Glyphs[0].IsSpace) current.Glyphs.RemoveAt(0);
                currentWidth = MeasureLine(current.Glyphs, spacing);
                // The break point is found again among the carried glyphs, and +1 puts it after
                // that glyph. advance is recomputed because the glyph may now start its line.
                lastBreak = current.Glyphs.FindLastIndex(item => item.IsSpace || IsCjk(item.Text));
                lastBreak = lastBreak < 0 ? -1 : lastBreak + 1;
                advance = (current.Glyphs.Count > 0 ? spacing : 0) + glyph.Width;
            }
            current.Glyphs.Add(glyph);
            currentWidth += advance;
            // A break may follow a space or a CJK character.
            if (glyph.IsSpace || IsCjk(glyph.Text)) lastBreak = current.Glyphs.Count;
        }
        current.EndsParagraph = true;
        lines.Add(current);

        // The pitch is one value for all lines. An unset LineHeight takes the larger of size × the
        // base family's LineSpacing and the tallest glyph in the whole text: 16 DIP × 1.2 gives
        // 19.2 unless a larger run is taller.
        double lineHeight = double.IsFinite(LineHeight) && LineHeight > 0
            ? LineHeight
            : Math.Max(baseStyle.Size * baseStyle.Typeface.FontFamily.LineSpacing,
                glyphs.Count == 0 ? 0 : glyphs.Max(glyph => glyph.Formatted.Height));

        int visible = lines.Count;
        if (MaximumLines > 0) visible = Math.Min(visible, MaximumLines);
        if (double.IsFinite(availableHeight) && lineHeight > 0)
            visible = Math.Min(visible, Math.Max(1, (int)Math.Floor((availableHeight + 0.01) / lineHeight)));
        bool truncated = visible < lines.Count;
        lines.RemoveRange(visible, lines.Count - visible);

        // Every trimming mode removes whole glyphs here, so WordEllipsis and CharacterEllipsis act
        // alike. With trimming off, dropped lines still set truncated, but no ellipsis is drawn.
        if (TextTrimming != TextTrimming.None && double.IsFinite(availableWidth))
        {
            for (int index = 0; index < lines.Count; index++)
            {
                var line = lines[index];
                // The last kept line gets an ellipsis whenever lines were dropped, even if it
                // fits.
                bool cutAfter = truncated && index == lines.Count - 1;
                if (cutAfter || MeasureLine(line.Glyphs, spacing) > availableWidth + 0.01)
                {
                    Ellipsize(line, availableWidth, spacing, pixelsPerDip, baseStyle);
                    truncated = true;
                }
            }
        }
        double width = lines.Count == 0 ? 0 : lines.Max(line => MeasureLine(line.Glyphs, spacing));
        return new TextLayout(lines, lineHeight, truncated, width);
    }

    /// <summary>
    /// The ellipsis takes the style of the line's last glyph. Glyphs come off the end until the
    /// line, the spacing and "…" fit. If nothing fits, the line is "…" alone, and the clip cuts any
    /// overflow.
    /// </summary>
    private static void Ellipsize(TextLine line, double availableWidth, double spacing, double pixelsPerDip, GlyphStyle fallbackStyle)
    {
        var style = line.Glyphs.Count > 0 ? line.Glyphs[^1].Style : fallbackStyle;
        var ellipsis = new Glyph { Text = "…", Style = style, Formatted = Format("…", style, pixelsPerDip) };
        TrimTrailingSpaces(line);
        while (line.Glyphs.Count > 0 && MeasureLine(line.Glyphs, spacing) + spacing + ellipsis.Width > availableWidth + 0.01)
        {
            line.Glyphs.RemoveAt(line.Glyphs.Count - 1);
        }
        TrimTrailingSpaces(line);
        line.Glyphs.Add(ellipsis);
        line.Ellipsized = true;
    }

    /// <summary>
    /// The cache lives for one call and shares one FormattedText for each element-and-style pair
    /// that repeats.
    /// </summary>
    private List<Glyph> BuildGlyphs(GlyphStyle baseStyle, double pixelsPerDip)
    {
        var parts = new List<(string Text, GlyphStyle Style)>();
        var runs = StyledRuns;
        if (runs is { Count: > 0 })
        {
            foreach (var run in runs)
                parts.Add((run.Text ?? string.Empty, ResolveRunStyle(run, baseStyle)));
        }
        else
        {
            parts.Add((Text ?? string.Empty, baseStyle));
        }

        var glyphs = new List<Glyph>();
        var cache = new Dictionary<(string, GlyphStyle), FormattedText>();
        foreach (var (text, style) in parts)
        {
            // "\r\n" is replaced first, so it becomes one break rather than two. A lone "\r" then
            // also becomes "\n".
            var normalized = text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
            var elements = StringInfo.GetTextElementEnumerator(normalized);
            while (elements.MoveNext())
            {
                var element = elements.GetTextElement();
                if (!cache.TryGetValue((element, style), out var formatted))
                {
                    // "\n" is measured as a space, so it has a normal height when the pitch takes
                    // the tallest glyph. The glyph itself is never drawn.
                    formatted = Format(element == "\n" ? " " : element, style, pixelsPerDip);
                    cache[(element, style)] = formatted;
                }
                glyphs.Add(new Glyph { Text = element, Style = style, Formatted = formatted });
            }
        }
        return glyphs;
    }

    /// <summary>
    /// Family, weight, colour and size fall back to the base style when missing or rejected. Italic
    /// and underline come only from the run, so a run without them is upright and plain even when
    /// the element's FontStyle or TextDecorations set them.
    /// </summary>
    private static GlyphStyle ResolveRunStyle(LayoutTextRunV2 run, GlyphStyle baseStyle)
    {
        var family = baseStyle.Typeface.FontFamily;
        if (!string.IsNullOrWhiteSpace(run.FontFamily))
        {
            try { family = new FontFamily(run.FontFamily); } catch (ArgumentException) { }
        }
        // Only these five exact, case-sensitive names are recognised.
        var weight = run.FontWeight switch
        {
            "Light" => FontWeights.Light,
            "Normal" => FontWeights.Normal,
            "Medium" => FontWeights.Medium,
            "SemiBold" => FontWeights.SemiBold,
            "Bold" => FontWeights.Bold,
            _ => baseStyle.Typeface.Weight
        };
        Brush brush = baseStyle.Brush;
        if (!string.IsNullOrWhiteSpace(run.Color))
        {
            try { brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(run.Color)); }
            catch (FormatException) { }
        }
        // Points convert to DIP at 96/72, so a 12 pt run is 16 DIP.
        double size = run.FontSizePt > 0 && double.IsFinite(run.FontSizePt) ? run.FontSizePt * 96d / 72d : baseStyle.Size;
        return new GlyphStyle(
            new Typeface(family, run.Italic ? FontStyles.Italic : FontStyles.Normal, weight, FontStretches.Normal),
            size,
            brush,
            run.Underline ? System.Windows.TextDecorations.Underline : null);
    }

    private static FormattedText Format(string text, GlyphStyle style, double pixelsPerDip)
    {
        // Every glyph is shaped alone, left to right, in the current UI culture.
        var formatted = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            style.Typeface, style.Size, style.Brush, pixelsPerDip);
        if (style.Decorations is { Count: > 0 }) formatted.SetTextDecorations(style.Decorations);
        return formatted;
    }

    /// <summary>
    /// Glyphs 10, 10 and 10 wide with spacing 2 give 30 + 2 × 2 = 34.
    /// </summary>
    private static double MeasureLine(IReadOnlyList<Glyph> glyphs, double spacing)
        => glyphs.Count == 0 ? 0 : glyphs.Sum(glyph => glyph.Width) + spacing * (glyphs.Count - 1);

    private static void TrimTrailingSpaces(TextLine line)
    {
        while (line.Glyphs.Count > 0 && line.Glyphs[^1].IsSpace) line.Glyphs.RemoveAt(line.Glyphs.Count - 1);
    }

    private static bool IsCjk(string text)
    {
        if (text.Length == 0) return false;
        // A leading surrogate pair is joined so a supplementary-plane character is tested by its
        // full code point, and otherwise only the first char counts.
        int code = text.Length > 1 && char.IsSurrogatePair(text[0], text[1]) ? char.ConvertToUtf32(text[0], text[1]) : text[0];
        return code is >= 0x2E80 and <= 0x9FFF or >= 0xAC00 and <= 0xD7AF or >= 0xF900 and <= 0xFAFF
            or >= 0xFF00 and <= 0xFFEF or >= 0x20000 and <= 0x2FFFF;
    }
}
