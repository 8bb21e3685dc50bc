namespace MelreVan.Core.Lessons;

// A chapter is either part of the running narrative (hand-written teaching) or a
// build chapter that graduates a guide’s careful process into the same story.
public sealed record Chapter(
    string Title,
    string Narrative,                 // the player-facing story text
    string Fact,                      // the real-world fact it maps to
    string Steam,                     // the STEAM letters it uses, e.g. "STE"
    string? GuideId = null,           // set ⇒ this chapter is a build chapter
    Lesson? Lesson = null)
{
    /// <summary>
    /// Presence alone decides: any non-null GuideId, even an empty string, makes this a build
    /// chapter; the Lesson field plays no part.
    /// </summary>
    public bool IsBuild => GuideId is not null;
}

/// <summary>
/// Chapters keep their given order; an empty list is accepted, leaving only Intro and Ending.
/// </summary>
public sealed record Story(string Id, StoryTheme Theme, string Title, string Tagline,
    string Intro, IReadOnlyList<Chapter> Chapters, string Ending);
