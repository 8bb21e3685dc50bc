using MelreVan.Core.Lessons;
using Xunit;

namespace MelreVan.Tests;

public class StoryCatalogTests
{
    [Fact]
    public void OfFindsEachStoryLessonAndNoCatalogueLesson()
    {
        foreach (var s in StoryCatalog.All)
            for (var i = 0; i < s.Chapters.Count; i++)
                if (s.Chapters[i].Lesson is { } l)
                    Assert.Equal((s, i), StoryCatalog.Of(l));
        Assert.All(LessonCatalog.All, l => Assert.Null(StoryCatalog.Of(l)));
    }
}
