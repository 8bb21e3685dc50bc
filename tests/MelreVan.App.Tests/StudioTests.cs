/*
 * Sends programs to the studio's web editor and checks what follows. A sent program is run and the
 * motor readouts must change. A sample picked from the examples must reach the editor as a
 * "loadProgram" command with the same program.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using MelreVan.Core;

namespace MelreVan.App.Tests;

public class StudioTests
{
    [Fact]
    public async Task Studio_runs_the_editors_program_and_the_robot_moves()
    {
        var web = await WebPage.Of(await TestApp.Open("//studio"));
        // The program is a start event with a single move of 20 cm forward.
        await web.Send("""
            {"type":"program","workspace":{},"program":{"scripts":[{"id":"s","op":"event_start","body":[
              {"id":"m","op":"move_move","fields":{"DIRECTION":"forward","UNIT":"cm"},
               "inputs":{"VALUE":{"id":"n","op":"math_number","fields":{"NUM":"20"}}}}]}]}}
            """);
        if ((await TestApp.Screen()).Contains("[الساحة]")) await TestApp.Tap("الساحة");
        var before = Motors(await TestApp.Screen());
        Assert.NotEmpty(before);
        await TestApp.Tap("تشغيل");
        // The motors' readouts turn.
        Assert.NotEqual(before, Motors(await TestApp.ScreenWhen(s => Motors(s) != before)));
    }

    static string Motors(string screen)
        => string.Join(",", Regex.Matches(screen, @"موتور \S+\n\W*(-?\d+)°").Select(m => m.Groups[1].Value));

    [Fact]
    public async Task A_sample_chosen_from_examples_is_sent_to_the_editor()
    {
        var web = await WebPage.Of(await TestApp.Open("//studio"));
        var sample = Samples.All[^1];
        await TestApp.Tap("أمثلة");
        await TestApp.Tap(sample.Title);
        // Opening a sample may first ask for confirmation in a dialog.
        if (TestApp.Host.Dialog?.Title == "فتح مثال") await TestApp.Tap("افتح");
        var sent = (await web.Sent())[^1];
        Assert.Equal("loadProgram", (string?)sent["cmd"]);
        // DeepEquals compares the JSON structure, so formatting and property order cannot fail the
        // test.
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse(sample.Program.ToJson()), sent["program"]));
    }
}
