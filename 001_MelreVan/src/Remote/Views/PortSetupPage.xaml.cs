/*
 * Page for the ports step: binds a view model fetched from AppServices, calls ScreenMode.Portrait
 * while visible and reloads the model each time it appears.
 */
using MelreVan.Remote.ViewModels;

namespace MelreVan.Remote.Views;

public partial class PortSetupPage : ContentPage
{
    private readonly PortSetupViewModel _viewModel;

    public PortSetupPage()
    {
        InitializeComponent();
        RemoteNav.Wrap(this, RemoteStep.Ports);
        _viewModel = AppServices.Get<PortSetupViewModel>();
        BindingContext = _viewModel;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        Services.ScreenMode.Portrait(this);
        _viewModel.Reload();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Pairs with the Portrait call in OnAppearing, so every appearance is matched by a
        // release.
        Services.ScreenMode.Release(this);
    }
}
