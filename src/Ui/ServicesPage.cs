/*
 * Lists every DNS service the app knows and lets the user add, edit and delete their own. Update
 * rebuilds the table only when a signature built from the services changes, and Shown clears that
 * signature so the table is rebuilt on the next Update. Edit fills or empties the shared form and
 * records in _editing which custom entry it holds, with 0 meaning a new one. Save validates the
 * form, hands it to App.Data.SaveCustom with that id, resets the form through Edit(null) and calls
 * App.Refresh.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using Signpost.Core;

namespace Signpost.Ui;

public sealed class ServicesPage : PageBase
{
    public override string Title => "Services";

    private readonly Cells _list;
    private readonly TextBox _name, _v4a, _v4b, _v6a, _v6b, _doh;
    private readonly Button _save, _cancel;
    private readonly TextBlock _note, _formTitle;
    /// <summary>
    /// CustomId of the custom service loaded into the form, or 0 when the form adds a new service;
    /// Save passes it to SaveCustom to choose between adding and updating.
    /// </summary>
    private long _editing;
    /// <summary>
    /// Signature of the last table drawn; clearing it makes the next Update that has any services
    /// rebuild the table.
    /// </summary>
    private string _signature = "";

    public ServicesPage()
    {
        // The fifth, unheaded column holds the Edit and Delete buttons passed as the last argument
        // of _list.Add.
        _list = new Cells(("Service", 1.5, false), ("What it does", 2.2, false),
                          ("IPv4", 1.2, false), ("IPv6", 1.7, false), ("", 0, true));

        _name = Inputs.Box(190);
        _v4a = Inputs.Box(150);
        _v4b = Inputs.Box(150);
        _v6a = Inputs.Box(230);
        _v6b = Inputs.Box(230);
        _doh = Inputs.Box(330, "Optional. For example https://dns.example.com/dns-query");

        _save = new Button { Content = "Add service", HorizontalAlignment = HorizontalAlignment.Left };
        _cancel = Kit.Ghost("Cancel");
        _note = Kit.T("", 12.5, Kit.Dim, wrap: true);
        _formTitle = Kit.Caption("Add your own");

        _save.Click += (_, _) => Save();
        // Cancel reuses Edit(null), which leaves edit mode and empties the form.
        _cancel.Click += (_, _) => Edit(null);
        _cancel.Visibility = Visibility.Collapsed;

        var fields = new WrapPanel
        {
            Children =
            {
                Inputs.Field("Name",  _name),
                Inputs.Field("IPv4 primary", _v4a),
                Inputs.Field("IPv4 secondary", _v4b)
            }
        };
        var fields6 = new WrapPanel
        {
            Children =
            {
                Inputs.Field("IPv6 primary",   _v6a),
                Inputs.Field("IPv6 secondary",   _v6b),
                Inputs.Field("DNS-over-HTTPS address (optional)", _doh)
            }
        };

        Content = Kit.Stack(14,
            Kit.Card(Kit.Stack(10,
                _formTitle, fields, fields6,
                Kit.SideBySide(10, _save, _cancel, _note),
                Kit.T("A service needs at least one address. Your own services take part in the benchmark and can be switched to like any other.", 12, Kit.Faint, wrap: true))),
            Kit.Titled("Every service Signpost knows",
                Kit.Stack(10, _list, Kit.T("The built-in addresses were each taken from the provider's own published page, named under each service, and checked on 10 October 2026. A service that filters is a separate entry from the same provider's plain one, because it is a separate set of servers.", 12, Kit.Faint, wrap: true))));
    }

    public override void Shown() => _signature = "";

    public override void Update(LiveData d)
    {
        // Only key, name, addresses, in-use flag and DoH address feed the signature, so a change
        // to any of them, or to the count or order of services, triggers a rebuild; changes to
        // fields such as Description or Source alone do not.
        var sig = string.Join("|", d.Services.Select(s => s.Key + s.Name + s.Addresses + s.InUse + s.Doh));
        if (sig == _signature) return;
        _signature = sig;

        _list.Reset();
        foreach (var s in d.Services)
        {
            var tags = new List<UIElement>();
            if (s.InUse) tags.Add(Kit.Tag("Current", Kit.Accent, "What this PC is using now."));
            // Only categories that filter get a grey tag carrying the category's name.
            if (Cat.Filters(s.Category)) tags.Add(Kit.Tag(Cat.Name(s.Category), Kit.Grey));

            UIElement? act = null;
            // Only custom services, those with a non-zero CustomId, get Edit and Delete; built-in
            // rows pass a null action cell.
            var own = s.CustomId != 0;
            if (own)
            {
                var edit = Kit.Ghost("Edit");
                edit.Click += (_, _) => Edit(s);
                var del = Kit.Ghost("Delete");
                del.Click += (_, _) =>
                {
                    // Anything but OK leaves the service in place.
                    if (MessageBox.Show(Window.GetWindow(this), "Remove \"" + s.Name + "\" from the list?", "Signpost",
                            MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
                    App.Data.DeleteCustom(s.CustomId);
                    App.Refresh();
                };
                act = Kit.SideBySide(8, edit, del);
            }

            // The description cell gains a Source line and a DNS-over-HTTPS line only when those
            // strings are non-empty.
            _list.Add(Kit.Named(Kit.T(s.Name, 12.5, null, true), tags),
                      Kit.T(s.Description + (s.Source == "" ? "" : "\nSource: " + s.Source)
                          + (s.Doh == "" ? "" : "\nDNS-over-HTTPS: " + s.Doh), 12.5, Kit.Dim, wrap: true),
                      Kit.T(string.Join("\n", s.V4), 12.5, Kit.Dim, wrap: true),
                      Kit.T(string.Join("\n", s.V6), 12.5, Kit.Dim, wrap: true),
                      act);
        }
    }

    // Load a custom one into the form, or clear it
    private void Edit(Service? s)
    {
        // A null service resets _editing to 0, so the next Save adds rather than updates.
        _editing = s?.CustomId ?? 0;
        _name.Text = s?.Name ?? "";
        // ElementAtOrDefault yields null past the end, so a service with a single IPv4 address
        // leaves the secondary box empty.
        _v4a.Text = s?.V4.ElementAtOrDefault(0) ?? "";
        _v4b.Text = s?.V4.ElementAtOrDefault(1) ?? "";
        _v6a.Text = s?.V6.ElementAtOrDefault(0) ?? "";
        _v6b.Text = s?.V6.ElementAtOrDefault(1) ?? "";
        _doh.Text = s?.Doh ?? "";

        _formTitle.Text = s == null ? "ADD YOUR OWN" : "EDIT " + s.Name.ToUpperInvariant();
        _save.Content = s == null ? "Add service" : "Save changes";
        _cancel.Visibility = s == null ? Visibility.Collapsed : Visibility.Visible;
        _note.Text = "";
    }

    private void Save()
    {
        // The error colour is set first so every early return below shows its message in it;
        // success switches to Good.
        _note.Foreground = Kit.Bad;
        var name = _name.Text.Trim();
        if (name == "") { _note.Text = "Give the service a name."; _name.Focus(); return; }

        // Check every address before saving any
        var v4 = new List<string>(); var v6 = new List<string>();
        // Each entry pairs a box with whether it must hold IPv6 and the label used in the error
        // message.
        foreach (var (box, isV6, what) in new[]
        {
            (_v4a, false, "IPv4 primary"), (_v4b, false, "IPv4 secondary"),
            (_v6a, true,  "IPv6 primary"), (_v6b, true,  "IPv6 secondary")
        })
        {
            var t = box.Text.Trim();
            if (t == "") continue;
            var asV6 = t.Contains(':');
            if (!Net.IsIp(t, out var ip) || asV6 != isV6 ||
                (ip.AddressFamily == AddressFamily.InterNetwork) == isV6)
            {
                _note.Text = $"\"{t}\" is not an {(isV6 ? "IPv6" : "IPv4")} address ({what}).";
                box.Focus();
                return;
            }
            (isV6 ? v6 : v4).Add(ip.ToString());
        }
        // All four boxes empty gives this error and focuses the IPv4 primary box.
        if (v4.Count + v6.Count == 0) { _note.Text = "Enter at least one address."; _v4a.Focus(); return; }

        var doh = _doh.Text.Trim();
        // The text is passed through DnsWire.DohUrl before parsing; only an absolute https URI
        // passes, and an empty box is allowed.
        if (doh != "" && !(System.Uri.TryCreate(DnsWire.DohUrl(doh), System.UriKind.Absolute, out var du)
                           && du.Scheme == "https"))
        { _note.Text = "The DNS-over-HTTPS address must start with https://"; _doh.Focus(); return; }

        // Distinct drops repeats, so the same address in both primary and secondary is saved once.
        App.Data.SaveCustom(_editing, name, v4.Distinct().ToList(), v6.Distinct().ToList(), doh);
        // Read before Edit(null), which sets _editing back to 0.
        var added = _editing == 0;
        Edit(null);
        _note.Foreground = Kit.Good;
        _note.Text = added ? "Added \"" + name + "\"." : "Saved \"" + name + "\".";
        App.Refresh();
    }
}
