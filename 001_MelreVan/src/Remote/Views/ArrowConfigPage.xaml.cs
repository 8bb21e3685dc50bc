/*
 * Binds the page to a view model from AppServices and asks for portrait screen mode while the page
 * is shown.
 */
using MelreVan.Remote.Services;
using MelreVan.Remote.ViewModels;

namespace MelreVan.Remote.Views;

public partial class ArrowConfigPage : ContentPage
{
    public ArrowConfigPage()
    {
        InitializeComponent();
        BindingContext = AppServices.Get<ArrowConfigViewModel>();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        ScreenMode.Portrait(this);
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Matches the Portrait call in OnAppearing, so the page's portrait request ends when it is
        // hidden.
        ScreenMode.Release(this);
    }
}
