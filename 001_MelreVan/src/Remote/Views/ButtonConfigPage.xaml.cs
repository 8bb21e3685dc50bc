/*
 * Page whose binding context comes from AppServices, calling ScreenMode.Portrait when it appears
 * and ScreenMode.Release when it disappears.
 */
using MelreVan.Remote.Services;
using MelreVan.Remote.ViewModels;

namespace MelreVan.Remote.Views;

public partial class ButtonConfigPage : ContentPage
{
    public ButtonConfigPage()
    {
        InitializeComponent();
        BindingContext = AppServices.Get<ButtonConfigViewModel>();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        ScreenMode.Portrait(this);
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Passes the same page instance given to Portrait in OnAppearing.
        ScreenMode.Release(this);
    }
}
