using System.Text.Json.Nodes;
using MelreVan.Core;

namespace MelreVan.App.Tests;

public class StudioTests
{
    [Fact]
    public async Task Studio_runs_the_editors_program_and_the_robot_moves()
    {
        var web = await WebPage.Of(await TestApp.Open("//studio"));
        await web.Send("""
            {"type":"program","workspace":{},"program":{"scripts":[{"id":"s","op":"event_start","body":[
              {"id":"m","op":"move_move","fields":{"DIRECTION":"forward","UNIT":"cm"},
               "inputs":{"VALUE":{"id":"n","op":"math_number","fields":{"NUM":"20"}}}}]}]}}
            """);
        await TestApp.Tap("تشغيل");
        await Task.Delay(1000);
        var screen = await TestApp.Screen();
        // The drive motors' readouts have turned.
        Assert.Matches(@"موتور \S+\n\W*[1-9]\d*°", screen);
    }

    [Fact]
    public async Task A_sample_chosen_from_examples_is_sent_to_the_editor()
    {
        var web = await WebPage.Of(await TestApp.Open("//studio"));
        var sample = Samples.All[^1];
        await TestApp.Tap("أمثلة");
        await TestApp.Tap(sample.Title);
        if (TestApp.Host.Dialog?.Title == "فتح مثال") await TestApp.Tap("افتح");
        var sent = (await web.Sent())[^1];
        Assert.Equal("loadProgram", (string?)sent["cmd"]);
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse(sample.Program.ToJson()), sent["program"]));
    }
}
