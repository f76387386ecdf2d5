/*
 * Small factories for form controls in the shared Kit colours, plus a formatter that turns a
 * numeric flag into text.
 */
using System.Windows;
using System.Windows.Controls;

namespace Signpost.Ui;

public static class Inputs
{
    public static CheckBox Check(string text, bool on = false) => new()
    {
        Content = text, Foreground = Kit.Fg, FontSize = 13,
        VerticalContentAlignment = VerticalAlignment.Center, IsChecked = on,
        Margin = new Thickness(0, 0, 0, 6),
    };

    public static TextBox Box(double width, string hint = "") => new()
    {
        Width = width, TextAlignment = TextAlignment.Left, ToolTip = hint == "" ? null : hint,
    };

    public static StackPanel Field(string caption, TextBox box)
    {
        var p = new StackPanel { Margin = new Thickness(0, 0, 12, 8) };
        p.Children.Add(Kit.T(caption, 11.5, Kit.Dim));
        // The caption sits above the box, with a 4-unit gap between them.
        box.Margin = new Thickness(0, 4, 0, 0);
        p.Children.Add(box);
        return p;
    }

    /// <summary>
    /// Only 1 and 0 map to the given words; any other value, such as -1, gives an en dash.
    /// </summary>
    public static string YesNo(int v, string yes = "Yes", string no = "No") =>
        v == 1 ? yes : v == 0 ? no : "–";
}
