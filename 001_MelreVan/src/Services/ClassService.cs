namespace MelreVan.Services;

public sealed record MyClass(string Code, string Name);

/// <summary>One student of a class, with points and every activity count.</summary>
public sealed record ClassStudent(
    string Uid, string Name, int Points,
    int Lessons, int Guides, int Chapters, int Stories, int Badges,
    string Level, long UpdatedAt, long JoinedAt)
{
    /// <summary>When this student's record was last updated, as local time.</summary>
    public DateTime? LastSeen => UpdatedAt > 0
        ? DateTimeOffset.FromUnixTimeMilliseconds(UpdatedAt).LocalDateTime
        : null;
}
