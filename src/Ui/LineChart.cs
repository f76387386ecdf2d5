/*
 * Draws one or more data series against a shared array of sample times, with gridlines, time
 * ticks, reference lines, a legend and a readout under the pointer. Set replaces the times, the
 * visible window and the series, then requests a redraw. OnRender works out the plot rectangle and
 * builds two local mappings, ox for time to x and oy for value to y, which it passes to
 * DrawTimeAxis and DrawHover. Pointer events only store the position in _hover and invalidate, so
 * the readout is drawn during the next OnRender. A series value at index i belongs to Times[i],
 * and only the overlapping length of the two arrays is drawn.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Signpost.Core;

namespace Signpost.Ui;

/// <summary>
/// A small line chart on a time axis. Plain figures and gridlines, and that is all.
/// The values arrive as two parallel arrays (sample times and sample values) rather than as
/// points, so a day of samples is two arrays and not a day of objects.
/// </summary>
public sealed class LineChart : FrameworkElement
{
	public List<ChartSeries> Series = new();
	/// <summary>
	/// DrawHover binary-searches this array and the fallback window takes its first and last
	/// entries, so it is expected in ascending order, in seconds.
	/// </summary>
	public long[] Times = [];
	/// <summary>
	/// The visible window, in the same units as Times; when To is not after From, OnRender spans
	/// the samples instead.
	/// </summary>
	public long From, To;
	/// <summary>Pin the vertical range; otherwise it fits the data.</summary>
	public double? YMin, YMax;
	/// <summary>How a vertical value is written.</summary>
	public Func<double, string> Format = v => v.ToString("0");
	/// <summary>A break longer than this in a series is drawn as a gap.</summary>
	public double GapSec = 300;
	/// <summary>
	/// Markers are drawn only for series whose usable length is 400 or fewer.
	/// </summary>
	public bool Markers;
	/// <summary>Level lines drawn across the plot: what a value is judged against.</summary>
	public List<(double Value, string Label)> Refs = new();
	/// <summary>
	/// Last pointer position in this element's coordinates, or null once the pointer has left.
	/// </summary>
	Point? _hover;
	static readonly Typeface Face = new("Segoe UI");

	public LineChart()
	{
		Height = 170;
		MouseMove += TrackPointer;
		MouseLeave += ClearPointer;
		Kit.ThemeChanged += InvalidateVisual;
	}

	public void Set(long[] times, long from, long to, params ChartSeries[] series)
	{
		// The arrays are kept by reference, while the series are copied into a new list.
		Times = times;
		From = from;
		To = to;
		Series = series.ToList();
		InvalidateVisual();
	}

	FormattedText Text(string s, Brush brush, double size = 11) => new(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, Face, size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);

	/// <summary>Rounds a maximum up to 1, 2, 2.5, 5 or 10 times a power of ten.</summary>
	static double Nice(double max)
	{
		// Zero, negative and NaN input give 1, so the range above yMin is never empty.
		if (max <= 0 || double.IsNaN(max)) return 1;
		// Example: a max of 340 gives mag 100, and 100, 200 and 250 are too small, so it returns
		// 500.
		var mag = Math.Pow(10, Math.Floor(Math.Log10(max)));
		foreach (var f in new double[] { 1, 2, 2.5, 5, 10 })
			if (max <= f * mag) return f * mag;
		return 10 * mag;
	}

	protected override void OnRender(DrawingContext dc)
	{
		var w = ActualWidth;
		var h = ActualHeight;
		// Too small to hold labels and a plot, so nothing is drawn.
		if (w < 20 || h < 12) return;
		dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h)); // so the hover gets the pointer
		var yMin = YMin ?? 0;
		// Headroom of 10% above the largest non-NaN value, then rounded by Nice. Example: yMin 0
		// and a peak of 42 give 46.2, which rounds to 50. With no values the peak counts as 0.
		var yMax = YMax ?? yMin + Nice((Series.SelectMany(s => s.Values).Where(v => !double.IsNaN(v)).DefaultIfEmpty(0).Max() - yMin) * 1.1);
		// This keeps the divisor in oy positive, for example when a pinned YMax is not above YMin.
		if (yMax <= yMin) yMax = yMin + 1;
		var top = 20.0;
		var bottom = h - 20;
		// The left margin fits the wider of the top and middle gridline labels, plus 10 px.
		var left = Math.Max(Text(Format(yMax), Kit.Dim).Width, Text(Format((yMin + yMax) / 2), Kit.Dim).Width) + 10;
		var right = w - 6;
		var pw = right - left;
		var ph = bottom - top;
		if (pw < 10 || ph < 10) return;
		var from = From;
		var to = To;
		// Fallback window from the first to the last sample, at least one unit wide, or 0 to 1
		// with no samples.
		if (to <= from) { from = Times.Length > 0 ? Times[0] : 0; to = Times.Length > 0 ? Math.Max(Times[^1], from + 1) : 1; }
		double ox(long t) => left + (double)(t - from) / (to - from) * pw;
		// Values outside the range are clamped to the plot edges rather than drawn outside them.
		double oy(double v) => bottom - Math.Clamp((v - yMin) / (yMax - yMin), 0, 1) * ph;
		var grid = new Pen(Kit.Line, 1);
		for (var i = 0; i <= 4; i++)
		{
			var v = yMin + (yMax - yMin) * i / 4.0;
			// Rounding and adding 0.5 centres the 1 px line on a pixel row, so it renders sharp.
			var gy = Math.Round(oy(v)) + 0.5;
			dc.DrawLine(grid, new Point(left, gy), new Point(right, gy));
			var lab = Text(Format(v), Kit.Dim);
			dc.DrawText(lab, new Point(left - lab.Width - 8, gy - lab.Height / 2));
		}
		DrawTimeAxis(dc, from, to, ox, bottom);
		foreach (var s in Series)
		{
			var n = Math.Min(s.Values.Length, Times.Length);
			if (n == 0) continue;
			var line = new StreamGeometry();
			var fill = new StreamGeometry();
			using (var g = line.Open())
			using (var f = fill.Open())
			{
				// has tells whether a figure is open; lastX and lastT hold the last point drawn.
				var has = false;
				double lastX = 0;
				long lastT = 0;
				for (var i = 0; i < n; i++)
				{
					var v = s.Values[i];
					var t = Times[i];
					var ok = !double.IsNaN(v) && t >= from && t <= to;
					// A run ends at an unusable point, or when the time step exceeds GapSec.
					// Example: with GapSec 300, samples at 0, 60 and 500 draw two runs, because
					// 440 > 300. The fill is dropped to the baseline before the run ends.
					if (has && (!ok || t - lastT > GapSec))
					{
						if (s.Fill) f.LineTo(new Point(lastX, bottom), false, false);
						has = false;
					}
					if (!ok) continue;
					var p = new Point(ox(t), oy(v));
					if (!has)
					{
						g.BeginFigure(p, false, false);
						if (s.Fill)
						{
							// Each fill figure starts on the baseline below the first point and is
							// closed, so it shades the area under the run.
							f.BeginFigure(new Point(p.X, bottom), true, true);
							f.LineTo(p, false, false);
						}
						has = true;
					}
					else
					{
						g.LineTo(p, true, true);
						if (s.Fill) f.LineTo(p, false, false);
					}
					lastX = p.X;
					lastT = t;
				}
				if (has && s.Fill) f.LineTo(new Point(lastX, bottom), false, false);
			}
			line.Freeze();
			fill.Freeze();
			if (s.Fill) dc.DrawGeometry(Kit.Alpha(s.Stroke, 38), null, fill);
			dc.DrawGeometry(null, new Pen(s.Stroke, 1.8) { LineJoin = PenLineJoin.Round }, line);
			if (Markers && n <= 400)
				for (var i = 0; i < n; i++)
					if (!double.IsNaN(s.Values[i]) && Times[i] >= from && Times[i] <= to)
						dc.DrawEllipse(s.Stroke, null, new Point(ox(Times[i]), oy(s.Values[i])), 2.6, 2.6);
		}
		// Reference lines are drawn only strictly inside the range, with the label right-aligned
		// above the line.
		foreach (var (v, label) in Refs.Where(r => r.Value > yMin && r.Value < yMax))
		{
			var dash = new Pen(Kit.Dim, 1) { DashStyle = new DashStyle([4, 4], 0) };
			var gy = Math.Round(oy(v)) + 0.5;
			dc.DrawLine(dash, new Point(left, gy), new Point(right, gy));
			var lab = Text(label, Kit.Dim);
			dc.DrawText(lab, new Point(right - lab.Width - 2, gy - lab.Height - 2));
		}
		// Legend
		var legendY = 0.0;
		// Legend entries run along the top margin, each advancing by its label width plus 32;
		// series with an empty name are skipped.
		var x0 = left + 2;
		foreach (var s in Series.Where(s => s.Name != ""))
		{
			dc.DrawRoundedRectangle(s.Stroke, null, new Rect(x0, 6, 10, 3), 1.5, 1.5);
			var lab = Text(s.Name, Kit.Dim);
			dc.DrawText(lab, new Point(x0 + 15, legendY));
			x0 += lab.Width + 32;
		}
		// Returning here also keeps DrawHover from indexing an empty Times array.
		if (Times.Length == 0)
		{
			var none = Text("Waiting for data", Kit.Faint, 12);
			dc.DrawText(none, new Point(left + (pw - none.Width) / 2, top + (ph - none.Height) / 2));
			return;
		}
		if (_hover is { } hp && hp.X >= left && hp.X <= right)
			DrawHover(dc, hp, from, to, left, right, top, bottom, ox, oy);
	}

	/// <summary>Round tick steps against the visible window, on the local clock.</summary>
	void DrawTimeAxis(DrawingContext dc, long from, long to, Func<long, double> x, double bottom)
	{
		var span = to - from;
		long[] steps = [60, 300, 600, 1800, 3600, 3 * 3600, 6 * 3600, 12 * 3600, 86400, 2 * 86400, 7 * 86400, 30 * 86400, 90 * 86400];
		// The step is the first one giving at most 7 whole steps across the span, otherwise 90
		// days. Example: for 86400 s, 3 hours gives 8, so the step is 6 hours, which gives 4.
		var step = steps.FirstOrDefault(s => span / s <= 7, steps[^1]);
		var fmt = step >= 30 * 86400 ? "MMM yyyy" : step >= 86400 ? "d MMM" : span > 86400 ? "ddd HH:mm" : "HH:mm";
		// A single offset, taken now, is applied to the whole window.
		var off = (long)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalSeconds;
		// The first tick is the first multiple of step in local time at or after from. Example:
		// offset 0, step 3600 and from 5000 give (8599 / 3600) * 3600 = 7200.
		for (var t = (from + off + step - 1) / step * step - off; t <= to; t += step)
		{
			var lab = Text(Fmt.Local(t).ToString(fmt), Kit.Dim);
			var px = x(t) - lab.Width / 2;
			// Labels that would spill past the element's edges are skipped.
			if (px < 0 || px + lab.Width > ActualWidth) continue;
			dc.DrawText(lab, new Point(px, bottom + 4));
		}
	}

	void DrawHover(DrawingContext dc, Point hp, long from, long to, double left, double right, double top, double bottom, Func<long, double> x, Func<double, double> y)
	{
		// Inverts ox to turn the pointer's x into a time.
		var t = from + (long)((hp.X - left) / (right - left) * (to - from));
		var i = Array.BinarySearch(Times, t);
		if (i < 0) i = ~i;
		if (i >= Times.Length) i = Times.Length - 1;
		// Takes the nearest sample: BinarySearch returns the insertion point as a complement, and
		// the previous sample wins if it is closer. Example: for Times [100, 200, 300] and t =
		// 180, index 1 (200) is kept, since 20 < 80.
		if (i > 0 && Math.Abs(Times[i - 1] - t) < Math.Abs(Times[i] - t)) i--;
		// No readout if the nearest sample is farther away than GapSec (capped at 1e9) or a
		// fiftieth of the window, whichever is larger. Example: a 24-hour window with GapSec 1200
		// allows 1728 s.
		if (Math.Abs(Times[i] - t) > Math.Max(Math.Min(GapSec, 1e9), (to - from) / 50.0)) return;
		var px = x(Times[i]);
		dc.DrawLine(new Pen(Kit.Faint, 1), new Point(px, top), new Point(px, bottom));
		var lines = new List<(FormattedText text, Brush? dot)>();
		var when = Fmt.Local(Times[i]);
		lines.Add((Text(when.ToString(to - from > 30 * 86400 ? "d MMM yyyy" : to - from > 86400 ? "ddd d MMM HH:mm" : "HH:mm"), Kit.Dim), null));
		foreach (var s in Series)
			if (i < s.Values.Length && !double.IsNaN(s.Values[i]))
			{
				dc.DrawEllipse(s.Stroke, null, new Point(px, y(s.Values[i])), 3.5, 3.5);
				lines.Add((Text((s.Name == "" ? "" : s.Name + "  ") + Format(s.Values[i]), Kit.Fg, 12), s.Stroke));
			}
		var bw = lines.Max(l => l.text.Width) + 32;
		var bh = lines.Sum(l => l.text.Height + 3) + 12;
		// The box sits right of the line and flips to the left when it would pass the plot's right
		// edge.
		var bx = px + 12 + bw > right ? px - 12 - bw : px + 12;
		// The box is centred on the pointer vertically and clamped between top and bottom.
		var by = Math.Max(top, Math.Min(hp.Y - bh / 2, bottom - bh));
		dc.DrawRoundedRectangle(Kit.Panel2, new Pen(Kit.Line, 1), new Rect(bx, by, bw, bh), 6, 6);
		var ty = by + 6;
		foreach (var (text, dot) in lines)
		{
			if (dot != null) dc.DrawEllipse(dot, null, new Point(bx + 12, ty + text.Height / 2), 3, 3);
			dc.DrawText(text, new Point(bx + (dot != null ? 22 : 10), ty));
			ty += text.Height + 3;
		}
	}

	void TrackPointer(object sender, MouseEventArgs e)
	{
		_hover = e.GetPosition(this);
		InvalidateVisual();
	}

	void ClearPointer(object sender, MouseEventArgs e)
	{
		_hover = null;
		InvalidateVisual();
	}
}
