/*
 * Checks story lessons: each chapter lesson's solution must pass through LessonRunner on its own
 * robot. StoryCatalog.Of must map each such lesson to its story and chapter index, and return null
 * for every LessonCatalog lesson.
 */
using MelreVan.Core.Lessons;
using Xunit;

namespace MelreVan.Tests;

public class StoryCatalogTests
{
    public static TheoryData<string> StoryLessons()
    {
        var data = new TheoryData<string>();
        // Chapters without a lesson are skipped, so only chapters that carry a lesson become test
        // cases.
        foreach (var c in StoryCatalog.All.SelectMany(s => s.Chapters))
            if (c.Lesson is { } l) data.Add(l.Id);
        return data;
    }

    [Theory, MemberData(nameof(StoryLessons))]
    public void Story_lesson_passes_on_its_storys_robot(string id)
    {
        var lesson = StoryCatalog.All.SelectMany(s => s.Chapters).Select(c => c.Lesson).Single(l => l?.Id == id)!;
        var result = LessonRunner.Run(lesson).Result!;
        Assert.True(result.Passed, result.Message);
    }

    [Fact]
    public void Of_finds_each_story_lesson_and_no_catalogue_lesson()
    {
        foreach (var s in StoryCatalog.All)
            for (var i = 0; i < s.Chapters.Count; i++)
                if (s.Chapters[i].Lesson is { } l)
                    Assert.Equal((s, i), StoryCatalog.Of(l));
        Assert.All(LessonCatalog.All, l => Assert.Null(StoryCatalog.Of(l)));
    }
}
