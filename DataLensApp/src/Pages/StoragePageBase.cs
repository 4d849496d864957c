using DataLens.App.Kit;
using DataLens.App.State;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace DataLens.App.Pages;

/// <summary>
/// Base class for storage pages. It rebuilds them whenever storage data changes.
/// </summary>
public abstract class StoragePageBase : PageBase
{
    /// <summary>
    /// A file opens Explorer with the file selected, a folder opens the folder itself, and a
    /// missing path does nothing. Launch errors are ignored.
    /// </summary>
    protected static void Reveal(string path)
    {
        try
        {
            if (System.IO.File.Exists(path)) System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\"");
            else if (System.IO.Directory.Exists(path)) System.Diagnostics.Process.Start("explorer.exe", '"' + path + '"');
        }
        catch { }
    }
    /// <summary>
    /// Replaces the clipboard contents with plain text.
    /// </summary>
    protected static void CopyText(string text)
    {
        var dp = new Windows.ApplicationModel.DataTransfer.DataPackage();
        dp.SetText(text);
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(dp);
    }

    // Storage updates on the worker thread while a user might be looking at the Storage
    // page or the Disk Map – without this they never see a scan finish.
    protected override void Wire()
    {
        base.Wire();
        // Unwire must remove the same handler, or a page that has been left keeps rebuilding after
        // each scan.
        S.Storage.Changed += OnStore;
    }
    protected override void Unwire()
    {
        base.Unwire();
        S.Storage.Changed -= OnStore;
    }
    /// <summary>
    /// The rebuild is sent to the UI thread because Changed fires on the worker.
    /// </summary>
    private void OnStore() => S.RunOnUi(Rebuild);
}
