/*
 * Opens the first story from the lessons page, follows its build chapter into the builder, then
 * returns to the story and follows its mission into the studio. It checks that each chapter opens
 * the page and content for its guide or lesson.
 */
using MelreVan.Core.Build;
using MelreVan.Core.Lessons;
using MelreVan.Views;

namespace MelreVan.App.Tests;

public class StoryTests
{
    [Fact]
    public async Task A_story_opens_its_build_chapter_and_its_lesson_chapter()
    {
        var story = StoryCatalog.All[0];
        // The guide is looked up by the GuideId of the story's first build chapter.
        var guide = BuildGuides.Get(story.Chapters.First(c => c.IsBuild).GuideId!);
        var lesson = story.Chapters.First(c => !c.IsBuild && c.Lesson is not null).Lesson!;
        LessonsPage.Show = LessonsPage.Part.Stories;   // as the home page's stories brick sets it
        await TestApp.Open("lessons");
        await TestApp.Tap(story.Title);
        Assert.IsType<StoryPage>(await TestApp.OnUi(() => TestApp.Host.CurrentPage));

        await TestApp.Tap("ابنِ ←");
        // The guide may first ask for confirmation in a dialog titled with its name.
        if (TestApp.Host.Dialog?.Title == guide.Title) await TestApp.Tap("ابدأ");
        Assert.IsType<BuilderPage>(await TestApp.OnUi(() => TestApp.Host.CurrentPage));
        Assert.Contains($"تعليمات البناء {guide.Number}: {guide.Title}", await TestApp.Screen());

        await TestApp.Open("story");
        await TestApp.Tap("ابدأ المهمة ←");
        Assert.IsType<StudioPage>(await TestApp.OnUi(() => TestApp.Host.CurrentPage));
        // If the arena tab is showing, the test switches to it before looking for the lesson
        // title.
        if ((await TestApp.Screen()).Contains("[الساحة]"))
            await TestApp.Tap("الساحة");   // the lesson panel sits over the arena
        Assert.Contains(lesson.Title, await TestApp.Screen());
    }
}
