using System.Windows.Controls;
using Signpost.Core;

namespace Signpost.Ui;

/// <summary>One page of the window, chosen from the list by its Title.</summary>
public abstract class PageBase : UserControl
{
    public abstract string Title { get; }

    /// <summary>Fresh data, every few seconds, whether or not the page is showing.</summary>
    public virtual void Update(LiveData d) { }

    /// <summary>The page has just been brought into view.</summary>
    public virtual void Shown() { }
}

/// <summary>Everything the pages read, gathered off the UI thread by App.Read.</summary>
public sealed class LiveData
{
    public long Now { get; set; }
    public Snapshot? Snap { get; set; }
    public Settings Cfg { get; set; } = new();
    public bool Running { get; set; }
    public List<AdapterInfo> Adapters { get; set; } = new();
    public List<Service> Services { get; set; } = new();
    public List<Original> Originals { get; set; } = new();
    public List<Profile> Profiles { get; set; } = new();
    public Incident? Trouble { get; set; }

    /// <summary>The service the active adapter uses now.</summary>
    public Service? InUse => Services.FirstOrDefault(s => s.InUse);

    /// <summary>The adapter this PC reaches the internet through.</summary>
    public AdapterInfo? Active => Adapters.FirstOrDefault(a => a.Active);
}
