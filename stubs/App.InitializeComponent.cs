// Stand-in, compiled only off Windows: on Windows the WinUI XAML compiler generates
// App.InitializeComponent from src/App.xaml, and it cannot run elsewhere. App.xaml declares
// no resources, so here the method has nothing to load.
namespace DataLens.App;

public partial class App
{
    private void InitializeComponent() { }
}
