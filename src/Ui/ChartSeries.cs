/*
 * One chart series: name, values, stroke brush (Kit.Accent by default), fill flag.
 */
using System.Windows;
using System.Windows.Media;

namespace Signpost.Ui;

public sealed class ChartSeries
{
    public string Name = "";
    public double[] Values = [];
    public SolidColorBrush Stroke = Kit.Accent;
    public bool Fill;
}
