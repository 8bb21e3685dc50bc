/*
 * Reads the rank page's text before and after playing one unfinished lesson. It checks that
 * points, the coding-lesson count and the badge count moved as the progress snapshot says.
 */
using System.Text.RegularExpressions;
using MelreVan.Core.Lessons;
using MelreVan.Services;
using MelreVan.Views;

namespace MelreVan.App.Tests;

public class ProgressTests
{
    /// <summary>
    /// Parses the first capture group; a pattern that does not match gives an empty string, and
    /// int.Parse throws.
    /// </summary>
    static int Count(string screen, string pattern) => int.Parse(Regex.Match(screen, pattern).Groups[1].Value);

    [Fact]
    public async Task Progress_ranks_and_badges_count_a_finished_lesson()
    {
        await TestApp.Open("rank");
        var before = await TestApp.Screen();
        // Takes the first of the first three lessons not yet done; First throws if all three are
        // done already.
        await LessonTests.Play(LessonCatalog.All.Take(3).First(l => !StudioPage.IsDone(l)));
        await TestApp.Open("rank");
        var after = await TestApp.Screen();

        // One finished lesson adds 10 points.
        Assert.Equal(Count(before, @"(\d+)\nنقطة") + 10, Count(after, @"(\d+)\nنقطة"));
        Assert.Equal(Count(before, @"دروس البرمجة\n.*\n(\d+) /") + 1, Count(after, @"دروس البرمجة\n.*\n(\d+) /"));
        var progress = ProgressService.Snapshot();
        Assert.Contains("مستواك\n" + progress.Level.Name, after);
        Assert.Contains(progress.Earned, b => b.Id == "first_lesson");
        Assert.Equal(progress.Earned.Count, Count(after, @"الجوائز\n(\d+) /"));
    }

    [Fact]
    public async Task Profile_shows_the_tier()
    {
        await TestApp.Open("profile");
        Assert.Contains("باقتك\nبدون اشتراك", await TestApp.Screen());
    }
}
