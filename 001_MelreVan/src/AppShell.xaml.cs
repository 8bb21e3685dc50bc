/*
 * Maps string route names to page types so that navigation by name, such as "builder" or
 * "remote-drive", can construct these pages.
 */
namespace MelreVan;

using MelreVan.Views;

public partial class AppShell : Shell
{
    public AppShell()
    {
        InitializeComponent();
        Routing.RegisterRoute("builder", typeof(BuilderPage));
        Routing.RegisterRoute("lessons", typeof(LessonsPage));
        Routing.RegisterRoute("story", typeof(StoryPage));
        Routing.RegisterRoute("profile", typeof(ProfilePage));
        Routing.RegisterRoute("rank", typeof(ProgressPage));
        Routing.RegisterRoute("class", typeof(ClassroomPage));
        Routing.RegisterRoute("classdash", typeof(ClassDashboardPage));
        // The remote-control pages use a "remote" prefix, while the two config pages below are
        // registered under their own type names. Navigation calls must use exactly these strings.
        Routing.RegisterRoute("remote",       typeof(MelreVan.Remote.Views.ConnectPage));
        Routing.RegisterRoute("remote-ports", typeof(MelreVan.Remote.Views.PortSetupPage));
        Routing.RegisterRoute("remote-drive", typeof(MelreVan.Remote.Views.JoystickPage));
        Routing.RegisterRoute("ArrowConfigPage", typeof(MelreVan.Remote.Views.ArrowConfigPage));
        Routing.RegisterRoute("ButtonConfigPage", typeof(MelreVan.Remote.Views.ButtonConfigPage));
    }
}
