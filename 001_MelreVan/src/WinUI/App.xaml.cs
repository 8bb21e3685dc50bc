/*
 * Windows entry point that loads XAML resources and hands app building to MauiProgram.
 */
using Microsoft.UI.Dispatching;

namespace MelreVan.WinUI;

public partial class App : MauiWinUIApplication
{
    public App()
    {
        this.InitializeComponent();
    }

    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
