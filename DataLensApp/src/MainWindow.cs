using DataLens.App.Kit;
using DataLens.App.Pages;
using DataLens.App.State;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace DataLens.App;

/// <summary>
/// The one window: the welcome tour until it has been answered, then a sidebar with a tab per page.
/// Closing it keeps DataLens in the tray when the user asked for that. Program.Main finds it by
/// its title, so the title stays "DataLens".
/// </summary>
public sealed class MainWindow : Window
{
    /// <summary>Every page, its sidebar label and glyph, and the feature whose switch shows its tab.</summary>
    static readonly (PageId Id, string Title, string Glyph, string? Feature)[] Tabs =
    {
        (PageId.Overview, "Overview", G.Overview, null),
        (PageId.Network, "Data Usage", G.Wifi, "network"),
        (PageId.History, "History", G.History, "network"),
        (PageId.Live, "Live Network", G.Live, "network"),
        (PageId.Storage, "Storage", G.Storage, "storage"),
        (PageId.Apps, "Apps & Space", G.Apps, "storage"),
        (PageId.Cleanup, "Free Up Space", G.Cleanup, "storage"),
        (PageId.Ssd, "SSD Health", G.Ssd, "ssd"),
        (PageId.Settings, "Settings", G.Settings, null),
    };

    static AppState S => AppState.I;

    readonly Grid _root = new() { RequestedTheme = ElementTheme.Dark, Background = T.Grad(T.BgTop, T.BgBottom) };
    readonly Border _host = new();
    readonly Dictionary<PageId, Border> _tabs = new();
    PageId _current = PageId.Overview;
    PageBase? _page;
    Onboarding? _tour;

    /// <summary>Set by Tray.Quit before it exits, so closing no longer hides to the tray.</summary>
    public bool Quitting { get; set; }

    public MainWindow()
    {
        Title = "DataLens";
        AppWindow.Resize(new Windows.Graphics.SizeInt32(1280, 860));

        var nav = Ui.V(4);
        nav.Padding = new Thickness(14, 22, 14, 22);
        var brand = Ui.H(10, Ui.IconBox(G.Overview, T.Cyan, 32), Ui.Text("DataLens", 18, bold: true));
        ((FrameworkElement)brand.Children[1]).VerticalAlignment = VerticalAlignment.Center;
        brand.Margin = new Thickness(6, 0, 0, 18);
        nav.Children.Add(brand);
        foreach (var (id, title, glyph, _) in Tabs)
        {
            var tab = new Border { Background = T.W(0), CornerRadius = new CornerRadius(12), Padding = new Thickness(12, 9, 12, 9), Child = Ui.H(12, Ui.Icon(glyph, 15), Ui.Text(title, 13, semi: true)) };
            tab.Tapped += (_, _) => Navigate(id);
            tab.PointerEntered += (_, _) => { if (id != _current) tab.Background = T.W(0.05); };
            tab.PointerExited += (_, _) => { if (id != _current) tab.Background = T.W(0); };
            _tabs[id] = tab;
            nav.Children.Add(tab);
        }

        var shell = Ui.Cols(0, [0, 1], new Border { Width = 220, Background = T.W(0.03), Child = nav }, _host);
        shell.ColumnDefinitions[0].Width = GridLength.Auto;
        _root.Children.Add(shell);
        Content = _root;

        S.FeaturesChanged += ShowTabs;
        ShowTabs();
        if (S.Prefs.Onboarded) Navigate(PageId.Overview);
        else ShowTour();

        // The page may have missed a data event while the window was hidden or in the background.
        Activated += (_, e) => { if (e.WindowActivationState != WindowActivationState.Deactivated) _page?.Rebuild(); };
        AppWindow.Closing += (_, e) =>
        {
            if (Quitting) return;
            e.Cancel = true;
            if (S.Prefs.CloseToTray && Tray.Active) AppWindow.Hide();
            else Tray.Quit();
        };
    }

    void Navigate(PageId id)
    {
        _current = id;
        foreach (var (tab, border) in _tabs)
            border.Background = tab == id ? T.B(T.Alpha(T.Blue, 0.35)) : T.W(0);
        _page = id switch
        {
            PageId.Overview => new OverviewPage(),
            PageId.Network => new NetworkUsagePage(),
            PageId.History => new HistoryPage(),
            PageId.Live => new LivePage(),
            PageId.Storage => new StoragePage(),
            PageId.Apps => new AppsPage(),
            PageId.Cleanup => new CleanupPage(),
            PageId.Ssd => new SsdPage(),
            _ => new SettingsPage(),
        };
        _page.Go = Navigate;
        _host.Child = _page;
    }

    /// <summary>Hides the tabs of the features that are switched off.</summary>
    void ShowTabs()
    {
        foreach (var (id, _, _, feature) in Tabs)
            _tabs[id].Visibility = feature is null || Features.Get(S.Prefs, feature) ? Visibility.Visible : Visibility.Collapsed;
    }

    void ShowTour()
    {
        if (_tour is not null) return;
        _tour = new Onboarding(() =>
        {
            _root.Children.Remove(_tour);
            _tour = null;
            Navigate(_tabs[_current].Visibility == Visibility.Visible ? _current : PageId.Overview);
        });
        // Enter and Right go on, Left goes back, 1 to 3 flip the features in the order the tour lists them.
        void Key(VirtualKey key, Action act)
        {
            var k = new KeyboardAccelerator { Key = key };
            k.Invoked += (_, e) => { e.Handled = true; act(); };
            _tour.KeyboardAccelerators.Add(k);
        }
        Key(VirtualKey.Enter, _tour.Advance);
        Key(VirtualKey.Right, _tour.Advance);
        Key(VirtualKey.Left, _tour.Retreat);
        for (var i = 0; i < Features.All.Count; i++)
        {
            var feature = Features.All[i].Key;
            Key(VirtualKey.Number1 + i, () => _tour?.FlipFeature(feature));
            Key(VirtualKey.NumberPad1 + i, () => _tour?.FlipFeature(feature));
        }
        _tour.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        _root.Children.Add(_tour);
    }

    public void ShowFromTray()
    {
        AppWindow.Show();
        if (AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } p) p.Restore();
        Activate();
    }

    /// <summary>Settings → "Replay the welcome tour".</summary>
    public static void ReplayTour() => App.Window.ShowTour();

    /// <summary>After a licence is activated: the celebration overlay, until its button is pressed.</summary>
    public static void Celebrate()
    {
        var root = App.Window._root;
        UIElement? overlay = null;
        overlay = Celebration.Build(root.ActualWidth, root.ActualHeight, "DataLens is yours",
            "Thank you for supporting DataLens. Every page is unlocked on this computer, for good.",
            S.License.MaskedKey is { } key ? "Key " + key : null,
            () => root.Children.Remove(overlay));
        root.Children.Add(overlay);
    }
}
