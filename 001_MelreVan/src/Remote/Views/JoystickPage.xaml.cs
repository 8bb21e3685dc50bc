using MelreVan.Remote.Models;
using MelreVan.Remote.ViewModels;
using System.ComponentModel;

namespace MelreVan.Remote.Views;

public partial class JoystickPage : ContentPage
{
    private readonly JoystickViewModel _viewModel;

    public JoystickPage()
    {
        InitializeComponent();
        _viewModel = AppServices.Get<JoystickViewModel>();
        BindingContext = _viewModel;

        // SetupMode=true is the mapping UI (arrow taps + differentiated
        // hold-binding); the gamepad screen is the other mode.
        RemoteNav.Wrap(this, RemoteStep.Drive).SetBinding(IsVisibleProperty, nameof(JoystickViewModel.SetupMode));

        WireArrow(UpButton, ArrowKey.Up, allowConfigure: true);
        WireArrow(DownButton, ArrowKey.Down, allowConfigure: true);
        WireArrow(LeftButton, ArrowKey.Left, allowConfigure: true);
        WireArrow(RightButton, ArrowKey.Right, allowConfigure: true);
        TriangleButton.Clicked += (_, _) => Run(_viewModel.FaceButtonTappedAsync(FaceButton.Triangle));
        CircleButton.Clicked += (_, _) => Run(_viewModel.FaceButtonTappedAsync(FaceButton.Circle));
        CrossButton.Clicked += (_, _) => Run(_viewModel.FaceButtonTappedAsync(FaceButton.Cross));
        SquareButton.Clicked += (_, _) => Run(_viewModel.FaceButtonTappedAsync(FaceButton.Square));
        // Gamepad arrows reuse the same keys as the setup arrows but without the tap handler, so a
        // short press sends only hold then release.
        WireArrow(LsUpButton, ArrowKey.Up, allowConfigure: false);
        WireArrow(LsDownButton, ArrowKey.Down, allowConfigure: false);
        WireArrow(LsLeftButton, ArrowKey.Left, allowConfigure: false);
        WireArrow(LsRightButton, ArrowKey.Right, allowConfigure: false);
        LsTriangleButton.Clicked += (_, _) => Run(_viewModel.FaceButtonTappedAsync(FaceButton.Triangle));
        LsCircleButton.Clicked += (_, _) => Run(_viewModel.FaceButtonTappedAsync(FaceButton.Circle));
        LsCrossButton.Clicked += (_, _) => Run(_viewModel.FaceButtonTappedAsync(FaceButton.Cross));
        LsSquareButton.Clicked += (_, _) => Run(_viewModel.FaceButtonTappedAsync(FaceButton.Square));
        BackToSetupButton.Clicked += (_, _) => _viewModel.SetupMode = true;

        // The view model comes from the shared service container and this handler is never
        // removed, so the subscription lives as long as the page.
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _viewModel.Refresh();
        // The dispatcher is passed so gauge updates are marshalled to this page's UI thread.
        _viewModel.StartGauges(Dispatcher);
        ApplyScreenMode();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _viewModel.StopGauges();
        MelreVan.Remote.Services.ScreenMode.Release(this);
        // Whatever was held stops the moment its controls leave the screen.
        _viewModel.StopAllCommand.Execute(null);
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(JoystickViewModel.SetupMode))
        {
            ApplyScreenMode();
        }
    }

    /// Drive (gamepad): lock landscape + fullscreen so the controls get the
    /// whole screen and a scrolling page can't steal finger drags from the
    /// hold buttons. Setup keeps the normal layout.
    private void ApplyScreenMode()
    {
        var driveMode = _viewModel.DriveMode;
        // Both bars stay hidden in either mode; only orientation and fullscreen differ.
        Shell.SetTabBarIsVisible(this, false);
        Shell.SetNavBarIsVisible(this, false);
        if (driveMode)
        {
            MelreVan.Remote.Services.ScreenMode.EnterLandscapeGamepad(this);
        }
        else
        {
            MelreVan.Remote.Services.ScreenMode.ExitLandscapeGamepad(this);
        }
    }

    /// Mode arrows are hold-based but also accept a plain tap. Gamepad-style
    /// arrows are hold-only: their Clicked also fires on short taps, and a
    /// one-shot op there would be indistinguishable from a hold anyway.
    private void WireArrow(Button button, ArrowKey key, bool allowConfigure)
    {
        // Pressed and Released always pair per key; a tap on a setup arrow fires all three, hold,
        // release, then tap.
        button.Pressed += (_, _) => Run(_viewModel.ArrowHoldAsync(key));
        button.Released += (_, _) => Run(_viewModel.ArrowReleaseAsync(key));
        if (allowConfigure)
        {
            button.Clicked += (_, _) => Run(_viewModel.ArrowTapAsync(key));
        }
    }

    /// <summary>
    /// Fire-and-forget for event handlers: the empty continuation runs only on fault and observes
    /// the exception, so a failed send never surfaces as an unobserved task exception or crashes
    /// the UI thread.
    /// </summary>
    private static void Run(Task task) => task.ContinueWith(
        t => { },
        TaskContinuationOptions.OnlyOnFaulted);
}
