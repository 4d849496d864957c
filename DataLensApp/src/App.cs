using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace DataLens.App;

public partial class App : Application
{
    readonly string[] _args;
    /// <summary>
    /// Null until OnLaunched assigns it, despite the null-forgiving initializer.
    /// </summary>
    public static MainWindow Window = null!;

    public App(string[] args)
    {
        _args = args;
        InitializeComponent();

        // UI-thread exceptions are logged and marked handled, so the app keeps running instead of
        // terminating.
        UnhandledException += (_, e) => { State.Diag.LogCrash("ui", e.Exception); e.Handled = true; };
        AppDomain.CurrentDomain.UnhandledException += (_, e) => State.Diag.LogCrash("domain", e.ExceptionObject as Exception);
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            State.Diag.LogCrash("task", e.Exception);
            // Marking the exception observed after logging keeps it from escalating further.
            e.SetObserved();
        };
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        try
        {
            // Init runs first because the lines after it read StartHidden and Demo from AppState.
            State.AppState.I.Init(_args, DispatcherQueue.GetForCurrentThread());
            Window = new MainWindow();
            Tray.Start(Window);
            if (!State.AppState.I.StartHidden) Window.Activate();
            if (!State.AppState.I.Demo)
                State.Diag.Watch(DispatcherQueue.GetForCurrentThread());
        }
        catch (Exception ex)
        {
            State.Diag.LogCrash("startup", ex);
            // Rethrown after logging so a startup failure still propagates.
            throw;
        }
    }
}
