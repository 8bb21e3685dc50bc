/*
 * Binds the page to a shared connection view model and keeps the log list scrolled to its first
 * entry after each addition. Tapping the drive control navigates to the drive route. Portrait mode
 * is held only while the page is on screen.
 */
using System.Collections.Specialized;
using MelreVan.Remote.Services;
using MelreVan.Remote.ViewModels;

namespace MelreVan.Remote.Views;

public partial class ConnectPage : ContentPage
{
    private readonly ConnectViewModel _viewModel;

    public ConnectPage()
    {
        InitializeComponent();
        _viewModel = AppServices.Get<ConnectViewModel>();
        BindingContext = _viewModel;
        RemoteNav.Wrap(this, RemoteStep.Connect);

        ((INotifyCollectionChanged)_viewModel.LogLines).CollectionChanged += OnLogChanged;
    }

    private void OnLogChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action != NotifyCollectionChangedAction.Add || _viewModel.LogLines.Count == 0) return;
        LogList.ScrollTo(0, position: ScrollToPosition.Start, animate: false);
    }

    private async void OnDrive(object? sender, TappedEventArgs e)
    {
        // The "../" prefix makes Shell replace this page with the drive page rather than stack on
        // top of it.
        try { await Shell.Current.GoToAsync($"../{RemoteNav.DriveRoute}"); }
        catch { /* no-op */ }
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        ScreenMode.Portrait(this);
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Undoes the portrait request made in OnAppearing.
        ScreenMode.Release(this);
    }
}
