using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Signpost.Core;
using Signpost.Ui;

namespace Signpost;

/// <summary>The window: the pages listed on the left, the chosen one scrolling beside them.</summary>
public sealed class MainWindow : Window
{
    const string Licence = "Licence";

    readonly Dictionary<string, PageBase> _pages = new();
    readonly Dictionary<string, ListBoxItem> _items = new();
    readonly ListBox _list = new() { Width = 180, BorderThickness = new Thickness(0), Background = Kit.Surface, Padding = new Thickness(8, 16, 8, 16) };
    readonly ScrollViewer _scroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(24, 20, 24, 24) };
    string _current = "";

    /// <summary>Set by App when it is really quitting; until then closing only hides the window,
    /// since the tray icon keeps running.</summary>
    public bool Quitting { get; set; }

    public IEnumerable<string> PageKeys => _pages.Keys;

    public MainWindow()
    {
        Title = "Signpost";
        Width = 1200; Height = 820; MinWidth = 900; MinHeight = 560;
        Background = Kit.Ground;
        Foreground = Kit.Fg;
        foreach (PageBase page in new PageBase[] { new OverviewPage(), new BenchmarkPage(), new SwitchPage(), new ServicesPage(),
                     new LookupPage(), new HistoryPage(), new SettingsPage(), new LicencePage() })
        {
            _pages[page.Title] = page;
            _items[page.Title] = new ListBoxItem { Content = page.Title, Tag = page.Title, Foreground = Kit.Fg, FontSize = 14, Padding = new Thickness(12, 8, 12, 8) };
            _list.Items.Add(_items[page.Title]);
        }
        _list.SelectionChanged += (_, _) => { if (_list.SelectedItem is ListBoxItem { Tag: string key } && key != _current) Go(key); };
        var layout = new DockPanel();
        DockPanel.SetDock(_list, Dock.Left);
        layout.Children.Add(_list);
        layout.Children.Add(_scroll);
        Content = layout;
        Kit.Navigate = Go;
        ShowOnly();
        Go("Overview");
    }

    /// <summary>Shows the page with that key; while the licence is off, only the Licence page.</summary>
    public void Go(string key)
    {
        if (!Licensing.Full) key = Licence;
        if (!_pages.TryGetValue(key, out var page)) return;
        _current = key;
        _items[key].IsSelected = true;
        _scroll.Content = page;
        _scroll.ScrollToTop();
        page.Shown();
    }

    public void OnData(LiveData d)
    {
        ShowOnly();
        if (!Licensing.Full && _current != Licence) Go(Licence);
        foreach (var page in _pages.Values) page.Update(d);
    }

    /// <summary>After the trial Signpost stops, so the list offers the Licence page alone.</summary>
    void ShowOnly()
    {
        foreach (var (key, item) in _items)
            item.Visibility = Licensing.Full || key == Licence ? Visibility.Visible : Visibility.Collapsed;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!Quitting)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }
}
