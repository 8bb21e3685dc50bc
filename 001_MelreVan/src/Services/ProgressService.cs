/*
 * Computes the user's progress from completion flags checked through the lesson, builder and story
 * pages, plus values in MAUI Preferences. Snapshot counts finished lessons, standalone guides,
 * story chapters and whole stories, weighs them into earned and maximum points, and tests every
 * badge rule. The snapshot's rank properties call LevelFor and NextLevel against the fixed share
 * table. TakeNewBadges compares earned badges with a comma-separated seen list in Preferences.
 * DoneList and RestoreDone turn completion into "l:", "g:" and "hub" tokens and write them back.
 */
using Microsoft.Maui.Storage;
using MelreVan.Core.Build;
using MelreVan.Core.Lessons;
using MelreVan.Simulation;
using MelreVan.Views;

namespace MelreVan.Services;

/// <summary>رتبة باسمها ونسبتها من النقاط القصوى.</summary>
public sealed record LevelDef(string Name, double Share);

public sealed record ProgressSnapshot(
    int Lessons, int LessonsTotal,
    int Guides, int GuidesTotal,
    int Chapters, int ChaptersTotal,
    int Stories, int StoriesTotal,
    int Parts, bool HubOnce,
    int Points, int MaxPoints,
    IReadOnlyList<BadgeDef> Earned)
{
    public LevelDef Level => ProgressService.LevelFor(Points, MaxPoints);
    public LevelDef? NextLevel => ProgressService.NextLevel(Points, MaxPoints);
    /// <summary>
    /// Threshold in points for a rank, rounded up: a share of 0.30 with MaxPoints 400 gives 120.
    /// </summary>
    public int PointsFor(LevelDef l) => (int)Math.Ceiling(l.Share * MaxPoints);
}

/// <summary>
/// تقدّم المستخدم محسوب من حالة الإنجاز: النقاط والرتب والأوسمة،
/// مع حفظ قائمة المكتمل واستعادتها.
/// </summary>
public static class ProgressService
{
    /// <summary>
    /// Per-item weights shared by the points and the maximum in Snapshot, so a full run reaches
    /// exactly MaxPoints.
    /// </summary>
    public const int LessonPoints = 10;
    public const int GuidePoints = 10;
    public const int ChapterPoints = 15;
    public const int StoryBonus = 25;

    private const string SeenKey = "badges_seen";
    public const string HubKey = "hub_connected_once";

    public static ProgressSnapshot Snapshot()
    {
        var lessons = LessonCatalog.All;
        // Guides flagged InStory are left out of the guide count, the guide total and the
        // all_guides badge.
        var standalone = BuildGuides.All.Where(g => !g.InStory).ToList();
        var stories = StoryCatalog.All;

        int lDone = lessons.Count(StudioPage.IsDone);
        int gDone = standalone.Count(BuilderPage.IsGuideDone);
        int cTot = stories.Sum(s => s.Chapters.Count);
        int cDone = stories.Sum(s => s.Chapters.Count(StoryPage.IsDone));
        // A story counts only when every chapter is done; a story with no chapters counts as done,
        // since All is true on an empty list.
        int sDone = stories.Count(s => s.Chapters.All(StoryPage.IsDone));
        int parts = 0;
        // Any exception while reading the robot design leaves the part count at 0.
        try { parts = RobotStore.Design.Parts.Count; } catch { }
        bool hub = Preferences.Default.Get(HubKey, false);

        // Example: 3 lessons, 1 guide and 2 chapters with no whole story give 30 + 10 + 30 = 70
        // points.
        int points = lDone * LessonPoints + gDone * GuidePoints
                     + cDone * ChapterPoints + sDone * StoryBonus;
        int maxP = lessons.Count * LessonPoints + standalone.Count * GuidePoints
                   + cTot * ChapterPoints + stories.Count * StoryBonus;

        var earned = new List<BadgeDef>();
        // First throws if an id is missing from Badges. Earned badges keep the order of the calls
        // below.
        void If(bool cond, string id) { if (cond) earned.Add(Badges.First(b => b.Id == id)); }

        If(lDone >= 1, "first_lesson");
        If(lDone >= 5, "five_lessons");
        If(lessons.Count > 0 && lDone == lessons.Count, "all_lessons");
        If(gDone >= 1, "first_guide");
        If(standalone.Count > 0 && gDone == standalone.Count, "all_guides");
        If(cDone >= 1, "first_chapter");
        If(sDone >= 1, "first_story");
        If(sDone >= 5, "five_stories");
        If(stories.Count > 0 && sDone == stories.Count, "all_stories");
        If(parts >= 10, "big_robot");
        If(hub, "hub_link");
        If(points >= 200, "points_200");

        return new ProgressSnapshot(lDone, lessons.Count, gDone, standalone.Count,
            cDone, cTot, sDone, stories.Count, parts, hub, points, maxP, earned);
    }

    /// <summary>أعلى رتبة يبلغها المنجزُ من رتب مُثبَّتة بالنقاط القصوى.</summary>
    public static LevelDef LevelFor(int points, int max) =>
        Levels.Last(l => points >= Math.Ceiling((decimal)l.Share * max));
    /// <summary>
    /// Gives the first rank whose threshold is still above the points, or null once the top rank is
    /// reached. With max 400 the thresholds are 0, 40, 120, 220 and 320, so 130 points sits at the
    /// third rank and the next one needs 220.
    /// </summary>
    public static LevelDef? NextLevel(int points, int max) =>
        Levels.FirstOrDefault(l => points < Math.Ceiling((decimal)l.Share * max));

    /// <summary>
    /// Shares must rise in order for Last and FirstOrDefault to pick neighbouring ranks. The zero
    /// first share lets LevelFor find a match for any non-negative points.
    /// </summary>
    public static readonly IReadOnlyList<LevelDef> Levels = new[]
    {
        new LevelDef("مبتدئ", 0),
        new LevelDef("مستكشف", 0.10),
        new LevelDef("مهندس صغير", 0.30),
        new LevelDef("مبرمج", 0.55),
        new LevelDef("بطل الروبوت", 0.80),
    };

    /// <summary>أوسمة جديدة منذ آخر زيارة (ويُعلَّمُ رؤيتها).</summary>
    public static IReadOnlyList<BadgeDef> TakeNewBadges(ProgressSnapshot s)
    {
        // With nothing stored, the empty default splits into an empty set, so every earned badge
        // counts as new.
        var seen = new HashSet<string>(Preferences.Default.Get(SeenKey, "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries));
        var fresh = s.Earned.Where(b => !seen.Contains(b.Id)).ToList();
        // Writes only when something is new. Ids are only ever added, so a badge that is no longer
        // earned stays marked as seen.
        if (fresh.Count > 0)
            Preferences.Default.Set(SeenKey, string.Join(',', seen.Concat(fresh.Select(b => b.Id))));
        return fresh;
    }

    /// <summary>
    /// Each id tested in Snapshot must appear here.
    /// </summary>
    public static readonly IReadOnlyList<BadgeDef> Badges = new[]
    {
        new BadgeDef("first_lesson", "\uF121", "أول كود", "انجح في أول درس برمجة", "Magenta"),
        new BadgeDef("five_lessons", "\uF135", "مبرمج منطلق", "انجح في 5 دروس برمجة", "Magenta"),
        new BadgeDef("all_lessons", "\uF521", "سيد البرمجة", "انجح في كل دروس البرمجة", "Yellow"),
        new BadgeDef("first_guide", "\uF0AD", "أول بناء", "أكمل أول كتيّب بناء", "Azure"),
        new BadgeDef("all_guides", "\uF1B3", "المهندس البنّاء", "أكمل كل كتيّبات البناء", "Yellow"),
        new BadgeDef("first_chapter", "\uF518", "بداية الحكاية", "أكمل أول فصل في حكاية", "Magenta"),
        new BadgeDef("first_story", "\uF02D", "حكّاء", "أكمل حكاية كاملة", "Green"),
        new BadgeDef("five_stories", "\uF5A2", "راوي الحكايات", "أكمل 5 حكايات", "Green"),
        new BadgeDef("all_stories", "\uF091", "بطل الحكايات", "أكمل كل الحكايات", "Yellow"),
        new BadgeDef("big_robot", "\uF544", "صانع الروبوت", "ابنِ روبوتاً من 10 قطع أو أكثر", "Azure"),
        new BadgeDef("hub_link", "\uF11B", "تحت السيطرة", "صِل الهاب الحقيقي وتحكّم به", "Azure"),
        new BadgeDef("points_200", "\uF005", "جامع النقاط", "اجمع 200 نقطة", "Yellow"),
    };

    /// <summary>
    /// Sets the flag that Snapshot reads for the hub badge and that DoneList exports as "hub".
    /// </summary>
    public static void MarkHubConnected() =>
        Preferences.Default.Set(HubKey, true);

    /// <summary>كل الدروس المعروفة (مستقلة + داخل الحكايات).</summary>
    private static IEnumerable<Lesson> AllLessons() =>
        LessonCatalog.All
            .Concat(StoryCatalog.All.SelectMany(s => s.Chapters)
                .Select(c => c.Lesson).OfType<Lesson>())
            .DistinctBy(l => l.Id);

    /// <summary>قائمة المكتمل لتُستعاد لاحقاً:
    /// "l:ID" و"g:ID" للمكتمل، و"hub".</summary>
    public static string DoneList()
    {
        // Lessons found inside story chapters are included too, deduplicated by Id. Guides are not
        // filtered by InStory.
        var done = AllLessons().Where(StudioPage.IsDone).Select(l => "l:" + l.Id)
            .Concat(BuildGuides.All.Where(BuilderPage.IsGuideDone)
                .Select(g => "g:" + g.Id))
            .ToList();
        if (Preferences.Default.Get(HubKey, false)) done.Add("hub");
        return string.Join(',', done);
    }

    /// <summary>يُعلّم ما في القائمة مكتملاً؛ فقط المعرّفات الموجودة حالياً.</summary>
    public static void RestoreDone(string list)
    {
        // Tokens with ids not in the current catalogs, or with unknown prefixes, are skipped.
        var lessonIds = AllLessons().Select(l => l.Id).ToHashSet();
        var guideIds = BuildGuides.All.Select(g => g.Id).ToHashSet();
        foreach (var tok in list.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            // tok[2..] strips the two-character prefix before the id is checked and used in the
            // Preferences key.
            if (tok == "hub") MarkHubConnected();
            else if (tok.StartsWith("l:") && lessonIds.Contains(tok[2..]))
                Preferences.Default.Set("lesson_done_" + tok[2..], true);
            else if (tok.StartsWith("g:") && guideIds.Contains(tok[2..]))
                Preferences.Default.Set("guide_done_" + tok[2..], true);
        }
        // Runs after every flag is written, so the snapshot includes all restored items.
        TakeNewBadges(Snapshot()); // يعلّم الموروث منجزاً فلا يُعرض كجديد.
    }
}
