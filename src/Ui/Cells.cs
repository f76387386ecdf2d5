/*
 * Builds aligned tables on a WPF Grid. The constructor makes one column per spec and calls Reset,
 * which clears all rows and leaves row 0 for the headers and their rule. Add and Empty each append
 * an auto-height row, so data starts at row 1 until Reset runs again.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Signpost.Ui;

/// <summary>
/// A table whose columns stay aligned, with an optional header row and a rule under it.
/// </summary>
public sealed class Cells : Grid
{
    private readonly (string Head, double Width, bool Right)[] _cols;

    public Cells(params (string Head, double Width, bool Right)[] cols)
    {
        _cols = cols;
        // A width of 0 sizes a column to its content; any other width is a star weight, so widths
        // 2 and 1 split the spare space two to one.
        foreach (var c in cols)
            ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = c.Width == 0 ? GridLength.Auto : new GridLength(c.Width, GridUnitType.Star),
            });
        Reset();
    }

    public void Reset()
    {
        Children.Clear();
        RowDefinitions.Clear();
        RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        if (System.Linq.Enumerable.All(_cols, c => c.Head == "")) return;
        for (int i = 0; i < _cols.Length; i++)
            Place(Kit.T(_cols[i].Head, 11.5, Kit.Dim, semibold: true), 0, i, top: 0, bottom: 8);
        // The rule has no row set, so it stays in row 0, aligned to the bottom under the headers.
        var rule = new Border { Height = 1, Background = Kit.Line, VerticalAlignment = VerticalAlignment.Bottom };
        Grid.SetColumnSpan(rule, _cols.Length);
        Children.Add(rule);
    }

    public void Add(params UIElement[] cells)
    {
        RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        int row = RowDefinitions.Count - 1;
        // Cells beyond the column count are dropped, and any cell that is not a FrameworkElement
        // leaves its column empty.
        for (int i = 0; i < _cols.Length && i < cells.Length; i++)
            if (cells[i] is FrameworkElement fe) Place(fe, row, i, top: 7, bottom: 0);
    }

    public void Empty(string text)
    {
        RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var e = Kit.T(text, 12.5, Kit.Faint, false, true);
        e.Margin = new Thickness(0, 10, 0, 4);
        Grid.SetRow(e, RowDefinitions.Count - 1);
        Grid.SetColumnSpan(e, _cols.Length);
        Children.Add(e);
    }

    private void Place(FrameworkElement e, int row, int col, double top, double bottom)
    {
        // The element's own top margin is kept and added to, while the other sides are
        // overwritten.
        e.Margin = new Thickness(col == 0 ? 0 : 10, top + e.Margin.Top, 0, bottom);
        e.HorizontalAlignment = _cols[col].Right ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        e.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetRow(e, row);
        Grid.SetColumn(e, col);
        Children.Add(e);
    }
}
