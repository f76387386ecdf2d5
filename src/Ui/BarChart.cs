using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Signpost.Ui;

/// <summary>
/// One service's line in a speed chart: its median, and where its slowest 5% began.
/// NaN means the service gave no answer.
/// </summary>
public sealed class Bar
{
    public double Cached, CachedHi;     // median and slow-share start of each pass
    public double Uncached, UncachedHi;
    public bool Highlight;              // your chosen servers
    public string Label = "";
    public string Note = "";
}

/// <summary>
/// A horizontal bar per service, two bars per row: its cached time and its first-lookup
/// time. One axis for both passes, so the two read against each other.
/// </summary>
public sealed class BarChart : FrameworkElement
{
    private static readonly Typeface Face = new("Segoe UI");
    private static readonly Typeface Bold = new(new FontFamily("Segoe UI"), FontStyles.Normal,
        FontWeights.SemiBold, FontStretches.Normal);
    private List<Bar> _bars = [];

    public BarChart()
    {
        Kit.ThemeChanged += InvalidateVisual;
    }

    // Two bars a row, a standing gap, and enough above for the key.
    private const double RowH = 38;
    private const double Top = 26;

    public void Set(List<Bar> bars)
    {
        _bars = bars;
        // An empty chart still keeps one row's height, so the key and the space below it do not
        // collapse.
        Height = Top + Math.Max(1, bars.Count) * RowH + 6;
        InvalidateVisual();
    }

    private FormattedText Text(string s, Brush brush, double size = 11.5, bool bold = false)
        => new(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
               bold ? Bold : Face, size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth;
        // Under 200 wide there is no room for names, bars and notes, so nothing is drawn.
        if (w < 200) return;
        // A transparent fill makes the whole area hit-testable, not only the painted bars.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, ActualHeight));

        // Key.
        double kx = 2;
        foreach (var (name, color) in new[] { ("Cached", Kit.Accent), ("Uncached", Kit.Orange) })
        {
            dc.DrawRoundedRectangle(color, null, new Rect(kx, 5, 10, 8), 2, 2);
            var t = Text(name, Kit.Dim, 11);
            dc.DrawText(t, new Point(kx + 15, 1));
            kx += t.Width + 34;
        }
        dc.DrawText(Text("Bar: middle value.  Thin line: slowest 5%.  Shorter is better.", Kit.Faint, 11),
            new Point(kx + 6, 1));

        // With no bars only the key is drawn; the Max below would throw on an empty list.
        if (_bars.Count == 0) return;

        // Names sit in their own column ending where the bars begin: as wide as the widest
        // name, but never past 30% of the chart.
        double left = Math.Min(w * 0.3, _bars.Max(b => Text(b.Label, Kit.Fg, 12.5, true).Width) + 16);
        const double readout = 150;        // room for the note
        // With 30% for names and 150 for notes, a 600-wide chart leaves at most 270 for bars.
        double plot = w - left - readout;
        if (plot < 40) return;

        // One axis; a little room past the worst value so it never sits on the wall.
        double max = _bars.SelectMany(b => new[] { b.Cached, b.Uncached })
            .Where(v => !double.IsNaN(v)).DefaultIfEmpty(1).Max() * 1.6;

        // Values past the axis are capped at its end, so a bar never runs into the note column.
        double x(double v) => left + Math.Min(v / max, 1) * plot;

        void pass(double value, double hi, SolidColorBrush brush, double by)
        {
            if (double.IsNaN(value))
            {
                dc.DrawText(Text("no answer", Kit.Faint, 11), new Point(left, by - 2));
                return;
            }
            // At least 2 wide, so a near-zero time still shows a mark.
            dc.DrawRoundedRectangle(brush, null, new Rect(left, by, Math.Max(2, x(value) - left), 10), 3, 3);
            // The slow-share line is drawn only when it lies to the right of the median.
            if (double.IsNaN(hi) || hi <= value) return;

            // The slow share: from the median to where the slowest five percent began.
            var edge = new Pen(brush, 1.5);
            double tx = x(hi);
            dc.DrawLine(edge, new Point(x(value), by + 5), new Point(tx, by + 5));
            if (hi > max)        // past the axis: show it running off the right rather than clipped silently
                dc.DrawText(Text("›", brush, 12), new Point(tx + 1, by - 4));
            else
            {
                dc.DrawLine(edge, new Point(tx, by + 1), new Point(tx, by + 9));
            }
        }

        for (int i = 0; i < _bars.Count; i++)
        {
            var b = _bars[i];
            double y = Top + i * RowH;
            var name = Text(b.Label, b.Highlight ? Kit.Accent : Kit.Fg, 12.5, b.Highlight);
            // Long names are trimmed with an ellipsis at the column edge rather than running under
            // the bars.
            name.MaxTextWidth = left - 10;     // a column, not open ground
            name.MaxLineCount = 1;
            name.Trimming = TextTrimming.CharacterEllipsis;
            dc.DrawText(name, new Point(0, y + 8));
            pass(b.Cached, b.CachedHi, Kit.Accent, y + 5);
            pass(b.Uncached, b.UncachedHi, Kit.Orange, y + 19);
            var n = Text(b.Note, Kit.Dim);
            // Notes sit flush with the right edge, inside the space kept by readout.
            dc.DrawText(n, new Point(w - n.Width, y + 9));
        }
    }
}

/// <summary>
/// A thin progress bar. Any value above zero shows at least a short rounded stub,
/// so a reading of one per cent does not look empty.
/// </summary>
public sealed class Meter : FrameworkElement
{
    private double _value;

    public Meter()
    {
        Height = 8;
        Kit.ThemeChanged += InvalidateVisual;
    }

    public double Value
    {
        get => _value;
        // Clamped to 0..1, so callers may pass raw ratios.
        set { _value = Math.Clamp(value, 0, 1); InvalidateVisual(); }
    }

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRoundedRectangle(Kit.Panel2, null, new Rect(0, 0, ActualWidth, ActualHeight), 4, 4);
        if (_value <= 0) return;
        // The fill is never narrower than 8, twice the corner radius, so the rounded ends still
        // form a stub.
        dc.DrawRoundedRectangle(Kit.Accent, null,
            new Rect(0, 0, Math.Max(8, ActualWidth * _value), ActualHeight), 4, 4);
    }
}
