/*
 * Base for pages that draw into one scrolling StackPanel and redraw from scratch. Loaded
 * subscribes to state events once and rebuilds the page, and Unloaded unsubscribes. Subclasses
 * supply Render and may extend Wire and Unwire by calling the base.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

using DataLens.App.Kit;
using DataLens.App.State;

namespace DataLens.App.Pages;

/// <summary>A page rebuilds itself when shared state changes. Live-data handlers may fire on a worker
/// thread, so external triggers marshal to the UI thread and replace the content.</summary>
public abstract class PageBase : UserControl
{
    /// <summary>
    /// Navigation callback set by the owner; the locked notice uses it to open Settings and does
    /// nothing if it is unset.
    /// </summary>
    public System.Action<PageId>? Go;

    protected static AppState S => AppState.I;
    protected readonly StackPanel Root = new()
    {
        Spacing = 18,
        Padding = new Thickness(26, 30, 26, 36)
    };
    readonly ScrollViewer _sv = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    bool _wired;

    protected PageBase()
    {
        _sv.Content = Root;
        Content = _sv;
        // _wired stops handlers being added twice if Loaded fires again without an Unloaded, while
        // every Loaded still rebuilds.
        Loaded += (_, _) => { if (!_wired) { Wire(); _wired = true; } Rebuild(); };
        Unloaded += (_, _) => { if (_wired) { Unwire(); _wired = false; } };
    }

    protected virtual void Wire() => S.DataChanged += OnData;
    protected virtual void Unwire() => S.DataChanged -= OnData;

    /// <summary>
    /// Moves the rebuild onto the UI thread before any controls are touched.
    /// </summary>
    void OnData() => S.RunOnUi(Rebuild);

    protected abstract void Render();

    /// <summary>Public so the window shell can refresh after activation (a Loaded event missed behind
    /// lazy element creation would leave the page blank until the next data event).</summary>
    public void Rebuild()
    {
        double scroll = _sv.VerticalOffset;
        Root.Children.Clear();
        try
        {
            // Settings stays usable when not entitled so a license key can still be entered.
            if (!S.Entitled && this is not SettingsPage) RenderLocked();
            else Render();
        }
        catch (System.Exception ex)
        {
            Root.Children.Add(Ui.Card(Ui.V(6, Ui.Text("Something went wrong showing this page.", 15, true),
                Ui.Dim(ex.Message, 12, TextWrapping.Wrap))));
        }
        // Runs through the dispatcher so the new content is laid out first; with animation
        // disabled, the view jumps straight to the saved offset.
        DispatcherQueue.TryEnqueue(() => _sv.ChangeView(null, scroll, null, true));
    }

    void RenderLocked()
    {
        Root.Children.Add(Ui.Card(Ui.V(12,
            Ui.Text("Your trial has ended", 22, true),
            Ui.Dim("Unlock DataLens once, for good, to see your usage, storage and cleanup tools again. Usage keeps being recorded in the tray in the meantime.", 13, TextWrapping.Wrap),
            Ui.Glow("Enter license key", T.Cyan, () => Go?.Invoke(PageId.Settings), G.Key)),
            pad: 22, accent: T.Blue));
    }

    protected async System.Threading.Tasks.Task Confirm(string title, string body, string yes, System.Action onYes, bool danger = false)
    {
        var dlg = new ContentDialog
        {
            Title = title,
            Content = new TextBlock { Text = body, TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = yes,
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };
        // Close is the default button, so Enter cancels; onYes runs only for the primary button.
        if (await dlg.ShowAsync() == ContentDialogResult.Primary) onYes();
    }

    protected async System.Threading.Tasks.Task Info(string title, UIElement content)
    {
        await new ContentDialog
        {
            Title = title,
            Content = content,
            CloseButtonText = "Close",
            XamlRoot = XamlRoot
        }.ShowAsync();
    }
}
