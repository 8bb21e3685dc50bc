/*
 * Drives the builder through its web scene's message protocol: the test sends JSON messages as the
 * scene would, then reads back the board from the last "load" command the page sent, its parts
 * keyed by id. The first test places, moves, rotates, paints, removes and undoes one part, then
 * checks the board after each step. The second test completes the shortest guide that is not part
 * of a story by tapping "place it for me" once per step.
 */
using System.Text.Json.Nodes;
using MelreVan.Core.Build;
using MelreVan.Views;

namespace MelreVan.App.Tests;

public class BuilderTests
{
    /// <summary>The parts of the last board the builder sent its scene.</summary>
    static async Task<Dictionary<int, JsonNode>> Board(WebPage scene)
        => (await scene.Sent()).Last(m => (string?)m["cmd"] == "load")["parts"]!.AsArray()
            .ToDictionary(p => (int)p!["id"]!, p => p!);

    [Fact]
    public async Task Builder_edits_through_the_scenes_messages_and_shows_the_build_check()
    {
        var scene = await WebPage.Of(await TestApp.Open("builder"));
        Assert.Contains("الروبوت جاهز للقيادة", await TestApp.Screen());
        // A paintable part is needed so that the later paint step has a colour to change.
        var brick = PartCatalog.All.First(d => d.Paintable);
        var before = await Board(scene);

        await scene.Send($$"""{"type":"place","key":"{{brick.Key}}","x":-12,"z":-12,"rot":0}""");
        // The new part's id is the one key absent before placing; Single also asserts that exactly
        // one part was added.
        var id = (await Board(scene)).Keys.Except(before.Keys).Single();
        Assert.Equal(-12, (int)(await Board(scene))[id]["x"]!);

        await scene.Send($$"""{"type":"move","id":{{id}},"dx":2,"dz":0}""");
        // A dx of 2 from the placed x of -12 gives -10.
        Assert.Equal(-10, (int)(await Board(scene))[id]["x"]!);

        await scene.Send($$"""{"type":"pick","id":{{id}}}""");
        await scene.Send("""{"type":"rotate"}""");
        // Rotate acts on the picked part, taking its rot from 0 to 1.
        Assert.Equal(1, (int)(await Board(scene))[id]["rot"]!);

        var placed = (string?)(await Board(scene))[id]["color"];
        // A colour other than the current one is chosen, so that a paint that did nothing would
        // fail the assertion.
        var (hex, name) = PartCatalog.Colors.First(c => c.Hex != placed);
        await TestApp.Tap(name);   // the colour chip
        await scene.Send($$"""{"type":"paint","id":{{id}}}""");
        Assert.Equal(hex, (string?)(await Board(scene))[id]["color"]);

        await scene.Send($$"""{"type":"remove","id":{{id}}}""");
        Assert.False((await Board(scene)).ContainsKey(id));
        await scene.Send("""{"type":"undo"}""");
        Assert.True((await Board(scene)).ContainsKey(id));
    }

    [Fact]
    public async Task A_build_guide_completes_with_place_it_for_me()
    {
        // The guide with the fewest steps keeps the tap loop below short.
        var guide = BuildGuides.All.Where(g => !g.InStory).MinBy(g => g.Steps.Count)!;
        LessonsPage.Show = LessonsPage.Part.Build;   // as the home page's "كتيّبات البناء" sets it
        await TestApp.Open("lessons");
        await TestApp.Tap($"البناء {guide.Number}: {guide.Title}");
        // The guide may first open a dialog titled with its name, which needs its start button
        // tapped.
        if (TestApp.Host.Dialog?.Title == guide.Title) await TestApp.Tap("ابدأ");
        // A rotation tapped before the scene has loaded is queued; once the scene is ready it gets
        // the guide's step as the builder has it, not the queued rotation after it.
        await TestApp.Tap("تدوير (R)");
        var scene = await WebPage.Of(TestApp.Host.CurrentPage);
        Assert.Equal(guide.Steps[0].Rot, (int)(await scene.Sent()).Last(m => (string?)m["cmd"] == "tool")["rot"]!);
        for (var i = 0; i < guide.Steps.Count; i++)
            await TestApp.Tap("ضعها لي", settle: 1);
        Assert.Contains("اكتمل الروبوت!", await TestApp.Screen());
        Assert.True(BuilderPage.IsGuideDone(guide));
    }
}
