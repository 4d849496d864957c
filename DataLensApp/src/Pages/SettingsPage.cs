/*
 * Builds the Settings page as a stack of cards added to Root: feature switches, general
 * preferences, data sync, administrator mode, license and about. Each control writes straight into
 * S.Prefs and saves it, or calls into S and the license service; nothing is batched. Wire and
 * Unwire attach and detach a LicenseChanged handler that rebuilds the whole page, so Render must
 * be able to run again at any time. The typed license key lives in a field rather than in Render,
 * so it survives those rebuilds.
 */
using DataLens.App.Kit;
using DataLens.App.State;
using DataLens.Core.Licensing;
using DataLens.Platform;
using DataLens.Platform.Disk;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage;

namespace DataLens.App.Pages;

public sealed class SettingsPage : PageBase
{
    // Settings must react to activations and trial changes happening elsewhere,
    // not only when it's rendered.
    protected override void Wire()
    {
        base.Wire();
        // Paired with the removal in Unwire. If the handler stayed attached, license changes would
        // keep rebuilding a page that is no longer wired.
        S.LicenseChanged += OnLic;
    }
    protected override void Unwire()
    {
        base.Unwire();
        S.LicenseChanged -= OnLic;
    }
    /// <summary>
    /// Rebuild is routed through S.RunOnUi rather than called directly from the event handler.
    /// </summary>
    private void OnLic() => S.RunOnUi(Rebuild);

    private string _key = "";
    protected override void Render()
    {
        Root.Children.Add(Ui.PageHeader("Settings", "Make DataLens work the way you like", G.Settings));

        var p = S.Prefs;

        // Switching one off hides its tabs right away and
        // DataLens simply stops counting that kind of data.
        var whatList = Ui.V(14, Ui.Section("What DataLens looks at", G.Info,
            "Switch off what you don't need. DataLens stops reading it and hides its tabs. Data already saved is kept."));
        foreach (var f in Features.All)
        {
            // The initial state comes from the saved prefs for this feature's key, so each rebuild
            // shows the persisted choice.
            var sw = new FluidSwitch(Features.Get(p, f.Key), f.Color, f.Title);
            sw.Toggled += on =>
            {
                // The choice is saved before the delayed ApplyFeatures runs, so features are
                // reapplied from the already-updated prefs.
                Features.Set(p, f.Key, on);
                p.Save();
                // The switch animates over ~400ms; rebuilding under it would cut it off.
                _ = System.Threading.Tasks.Task.Delay(480).ContinueWith(_ => S.RunOnUi(() => S.ApplyFeatures(false)));
            };
            // The column weights 0, 1 and 0 give all spare width to the text column. The next two
            // lines then size the icon and the switch to their content.
            var line = Ui.Cols(14, new double[] { 0, 1, 0 },
                Ui.IconBox(f.Glyph, f.Color, 38), Ui.V(2, Ui.Text(f.Title, 13, bold: true), Ui.Dim(f.Summary + "  Tabs: " + f.Tabs, 11)), sw);
            line.ColumnDefinitions[0].Width = GridLength.Auto;
            line.ColumnDefinitions[2].Width = GridLength.Auto;
            sw.VerticalAlignment = VerticalAlignment.Center;
            whatList.Children.Add(line);
        }
        whatList.Children.Add(Ui.Glow("Replay the welcome tour", T.Cyan, () => MainWindow.ReplayTour(), G.Refresh));
        Root.Children.Add(Ui.Card(whatList));

        // IsOn is set in the initializer, before the Toggled handler is attached, so building the
        // switch never calls set. Only later flips reach it.
        ToggleSwitch Tog(bool on, System.Action<bool> set)
        {
            var t = new ToggleSwitch { IsOn = on, OnContent = "", OffContent = "" };
            t.Toggled += (_, _) => set(t.IsOn);
            return t;
        }
        // The cast below requires ctl to be a FrameworkElement. Every caller here passes a
        // ToggleSwitch.
        UIElement RowOf(string title, string detail, UIElement ctl)
        {
            var g = Ui.Cols(12, new double[] { 1, 0 }, Ui.V(1, Ui.Text(title, 13, bold: true), Ui.Dim(detail, 11)), ctl);
            g.ColumnDefinitions[1].Width = GridLength.Auto;
            ((FrameworkElement)ctl).VerticalAlignment = VerticalAlignment.Center;
            return g;
        }

        // ---- General ------------------------------------------------------
        var general = Ui.V(14, Ui.Section("General", G.Settings),
            RowOf("Start with Windows", "Keeps recording usage in the tray after you sign in.",
                Tog(StartupTask.Enabled, on =>
                {
                    // The preference is saved only after Windows has taken the change. An exception
                    // from StartupTask.Set is swallowed, and the saved preference stays as it was.
                    try { StartupTask.Set(on, Environment.ProcessPath); p.LaunchAtLogin = on; p.Save(); } catch { }
                })),
            RowOf("Keep running in the tray when closed", "Closing the window keeps counting data. Quit from the tray icon.",
                Tog(p.CloseToTray, on => { p.CloseToTray = on; p.Save(); })),
            RowOf("Show live speed in the tray tooltip", "Hover the tray icon to see the current speed.",
                Tog(p.SpeedInTray, on => { p.SpeedInTray = on; p.Save(); })));
        var generalCard = Ui.Card(general);

        // ---- Data ---------------------------------------------------------
        var lastSync = S.LastSync is { } t ? $"Last read from Windows at {t:HH:mm}." : "Not read yet.";
        // The last error is appended only when S.SyncError is non-null.
        var data = Ui.V(12, Ui.Section("Your data", G.Storage),
            Ui.Dim($"Usage is read from Windows (about 60 days) and saved on this PC in {AppPaths.DataDir}. " +
                   $"Nothing is sent anywhere except license checks. {lastSync}" +
                   (S.SyncError is { } e ? " Last error: " + e : ""), 12),
            Ui.H(10, Ui.Glow("Read from Windows now", T.Cyan, () => S.SyncAsync(), G.Refresh),
                     Ui.Glow("Open data folder", T.Blue, () => System.Diagnostics.Process.Start("explorer.exe", '"' + AppPaths.DataDir + '"'), G.Folder)));
        var dataCard = Ui.Card(data);

        // The General and Data cards sit side by side with equal weights, so each takes half the
        // width.
        Root.Children.Add(Ui.Cols(16, new double[] { 1, 1 }, generalCard, dataCard));

        // ---- Administrator mode -------------------------------------------
        // Without admin rights Windows isn't allowed to open its own SMART disk
        // report, so drive wear and temperature can't be read.
        var admin = S.IsAdmin
            ? Ui.V(8, Ui.Section("Administrator mode", G.Key, null, Ui.Pill("On", T.Orange, 11)),
                Ui.Dim("DataLens is running as administrator, so drive wear and temperature can be read. Go back to normal mode when you don't need them.", 12),
                Ui.Glow("Restart in normal mode", T.Cyan, () => S.RestartNormal()))
            : Ui.V(8, Ui.Section("Administrator mode", G.Key, null, Ui.Pill("Off", T.Green, 11)),
                Ui.Dim("DataLens runs without administrator rights. Restart it as administrator only if you want SSD wear and temperature, or live speed per app. Windows asks you to confirm.", 12),
                Ui.Glow("Run as administrator", T.Orange, () => S.RestartAsAdmin()));
        Root.Children.Add(Ui.Card(admin));

        // ---- License ------------------------------------------------------
        Root.Children.Add(LicenseCard());

        // ---- About --------------------------------------------------------
        Root.Children.Add(Ui.Card(Ui.V(6,
            Ui.Section("About", G.Info),
            Ui.Text("DataLens for Windows 1.0", 13, bold: true),
            Ui.Dim("Runs without administrator rights. Deleted files always go to the Recycle Bin, after you confirm. Windows reports app usage a few minutes late, so the newest hour may still change.", 12))));
    }

    private Microsoft.UI.Xaml.UIElement LicenseCard()
    {
        // Read the license when the tab is shown.
        var L = S.License;
        // This is a snapshot taken at render time. A later change only shows here because
        // LicenseChanged triggers a full Rebuild.
        var s = L.State;
        // Any kind other than Trial or Licensed shows "Trial ended". The plural follows DaysLeft: 1
        // gives "1 day left" and 0 gives "0 days left".
        var badge = s.Kind switch
        {
            LicenseKind.Trial => Ui.Pill($"Trial · {s.DaysLeft} day{(s.DaysLeft == 1 ? "" : "s")} left", T.Orange, 11),
            LicenseKind.Licensed => Ui.Pill("Activated", T.Green, 11),
            _ => Ui.Pill("Trial ended", T.Red, 11),
        };
        // A single error line is shared by both branches. It starts collapsed and is shown only
        // when an activation or deactivation reports failure.
        var msg = new TextBlock { Foreground = T.B(T.Red), FontSize = 12, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        var stack = new System.Collections.Generic.List<UIElement>
        {
            Ui.Cols(10, new double[] { 1, 0 }, Ui.Section("License", G.Key), badge),
        };
        ((Grid)stack[0]).ColumnDefinitions[1].Width = GridLength.Auto;

        if (s.Kind == LicenseKind.Licensed)
        {
            stack.Add(Ui.Dim($"Thank you for supporting DataLens. Key {L.MaskedKey}", 12, TextWrapping.NoWrap));
            stack.Add(Ui.Glow("Deactivate on this computer", T.Orange, async () =>
            {
                var r = await L.DeactivateAsync();
                // On success nothing is shown here.
                if (!r.Ok) { msg.Text = r.Message; msg.Visibility = Visibility.Visible; }
            }));
        }
        else
        {
            var box = new TextBox { PlaceholderText = "License key", Text = _key, MinWidth = 280 };
            box.TextChanged += (_, _) => _key = box.Text;
            // The variable is declared before it is assigned so the click lambda can pass its own
            // button to Celebration.Busy.
            Button? act = null;
            act = Ui.Glow("Activate", T.Cyan, async () =>
            {
                msg.Visibility = Visibility.Collapsed;
                // Don't block the UI thread waiting on the license server. Freeze the
                // button while we ask, otherwise a double click sends two activations.
                var restore = Celebration.Busy(act!, "Activating…");
                // This reads _key rather than box.Text. The TextChanged handler keeps the two
                // equal.
                var r = await L.ActivateAsync(_key);
                restore();
                if (!r.Ok) { msg.Text = r.Message; msg.Visibility = Visibility.Visible; }
                else MainWindow.Celebrate();
            });
            stack.Add(Ui.H(10, box, act));
            // UseShellExecute makes Windows open the URL with its default handler instead of
            // treating it as an executable.
            stack.Add(Ui.Glow("Buy a license", T.Blue,
                () => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(LicenseService.BuyUrl.ToString()) { UseShellExecute = true })));
        }

        // Added after the branch-specific buttons, so errors appear below whichever action was
        // used.
        stack.Add(msg);
        stack.Add(Ui.Dim("One license works on up to 3 of your computers (Mac and Windows together). Deactivating frees this computer's " +
                         "seat so you can use the key on another one. To free a seat on a computer you no longer have, email hello@vendor.example.", 11));
        stack.Add(Ui.Glow("View your orders and keys", T.Blue, () => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(LicenseService.PortalUrl.ToString()) { UseShellExecute = true })));
        // The card is built once per render. All of its handlers capture this render's L, msg and
        // controls.
        return Ui.Card(Ui.V(12, stack.ToArray()));
    }
}
