using MelreVan.Core.Lessons;
using MelreVan.Views;

namespace MelreVan.App.Tests;

public class LessonTests
{
    /// <summary>Starts <paramref name="lesson"/> from the lessons page, gives the editor its
    /// solution, runs it and returns the screen once the studio shows the result.</summary>
    public static async Task<string> Play(Lesson lesson)
    {
        LessonsPage.Show = LessonsPage.Part.Code;   // as the home page's "دروس البرمجة" sets it
        await TestApp.Open("lessons");
        await TestApp.Tap($"الدرس {lesson.Number}: {lesson.Title}");
        var web = await WebPage.Of(await TestApp.OnUi(() => TestApp.Host.CurrentPage));
        await web.Send($$"""{"type":"program","workspace":{},"program":{{lesson.Solution.ToJson()}}}""");
        await TestApp.Tap("تشغيل");
        return await TestApp.ScreenWhen(s => s.Contains("الدرس التالي"));
    }

    [Fact]
    public async Task A_lesson_started_from_the_lessons_page_reports_its_result()
    {
        var lesson = LessonCatalog.All[0];
        var screen = await Play(lesson);
        Assert.Contains("الدرس التالي ←", screen);
        Assert.True(StudioPage.IsDone(lesson));
    }
}
