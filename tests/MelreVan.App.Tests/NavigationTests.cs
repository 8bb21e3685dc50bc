/*
 * Checks that each Shell route opens its page type. It also checks that a locked tile on the home
 * page asks for an upgrade and, once dismissed, leaves the user on home.
 */
using MelreVan.Remote.Views;
using MelreVan.Views;
using Xunit;

namespace MelreVan.App.Tests;

public class NavigationTests
{
    /// <summary>
    /// Routes starting with "//" select a Shell root; the others are pushed on top of home. The two
    /// config routes carry their key as a query parameter.
    /// </summary>
    [Theory]
    [InlineData("//home", typeof(HomePage))]
    [InlineData("//studio", typeof(StudioPage))]
    [InlineData("builder", typeof(BuilderPage))]
    [InlineData("lessons", typeof(LessonsPage))]
    [InlineData("story", typeof(StoryPage))]
    [InlineData("profile", typeof(ProfilePage))]
    [InlineData("rank", typeof(ProgressPage))]
    [InlineData("class", typeof(ClassroomPage))]
    [InlineData("classdash", typeof(ClassDashboardPage))]
    [InlineData("remote", typeof(ConnectPage))]
    [InlineData("remote-ports", typeof(PortSetupPage))]
    [InlineData("remote-drive", typeof(JoystickPage))]
    [InlineData("ArrowConfigPage?key=Up", typeof(ArrowConfigPage))]
    [InlineData("ButtonConfigPage?key=Triangle", typeof(ButtonConfigPage))]
    public async Task Every_route_opens_its_page(string route, Type page)
    {
        Assert.IsType(page, await TestApp.Open(route));
    }

    [Fact]
    public async Task Home_bricks_are_locked_without_a_subscription()
    {
        await TestApp.Open();
        Assert.Contains("يحتاج اشتراكاً", await TestApp.Screen());
        await TestApp.Tap("الباني");
        Assert.Equal("ترقية مطلوبة", TestApp.Host.Dialog?.Title);
        await TestApp.Tap("لاحقاً");
        // Dismissing the upgrade dialog must not navigate away from HomePage.
        Assert.IsType<HomePage>(await TestApp.OnUi(() => TestApp.Host.CurrentPage));
    }
}
