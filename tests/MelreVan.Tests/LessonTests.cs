/*
 * Checks lessons and samples end to end through LessonRunner, so every run follows the studio's
 * frame stepping. Each catalogue lesson's solution must pass, and the card lesson must pass with
 * both card colours. The samples must run without error or collision, and the buttons sample must
 * react to a button press.
 */
using Xunit;
using MelreVan.Core;
using MelreVan.Core.Build;
using MelreVan.Core.Lessons;

namespace MelreVan.Tests;

public class LessonTests
{
    /// <summary>
    /// Pairs every lesson except if_card with speeds 1 and 4. At speed 4 each 16 ms frame adds
    /// 0.064 s, about six 10 ms engine steps, before each Observe.
    /// </summary>
    public static TheoryData<string, double> Lessons()
    {
        var data = new TheoryData<string, double>();
        // if_card is left out here because its card colour varies between runs; it has its own
        // test below.
        foreach (var l in LessonCatalog.All.Where(l => l.Id != "if_card"))
            foreach (var speed in new[] { 1.0, 4.0 }) data.Add(l.Id, speed);
        return data;
    }

    [Theory, MemberData(nameof(Lessons))]
    public void Solution_passes_its_lesson(string id, double speed)
    {
        var result = LessonRunner.Run(LessonCatalog.All.Single(l => l.Id == id), speed: speed).Result!;
        Assert.True(result.Passed, result.Message);
    }

    [Fact]
    public void Card_lesson_passes_with_both_card_colours()
    {
        var lesson = LessonCatalog.All.Single(l => l.Id == "if_card");
        var colours = new HashSet<string>();
        // The card alternates with every arena built, so a few runs show both colours.
        for (int i = 0; i < 4 && colours.Count < 2; i++)
        {
            var result = LessonRunner.Run(lesson).Result!;
            Assert.True(result.Passed, result.Message);
            // A result message starting with this phrase counts as a red card; any other message
            // counts as green.
            colours.Add(result.Message.StartsWith("أحسنت! البطاقة حمراء") ? "red" : "green");
        }
        // The loop stops after two colours or four runs, so a failure here means all four runs saw
        // the same colour.
        Assert.Equal(2, colours.Count);
    }

    [Theory]
    [InlineData("square"), InlineData("wall"), InlineData("line"), InlineData("red"), InlineData("gyro"), InlineData("hello")]
    public void Sample_runs_without_error_or_collision(string key)
    {
        var engine = LessonRunner.Engine(RobotDesign.DrivingBase(), Samples.TrainingMat());
        engine.Load(Samples.All.Single(s => s.Key == key).Program);
        engine.Run();
        engine.RunFor(20, untilFinished: true);
        Assert.Null(engine.Interpreter.Error);
        Assert.Equal(0, engine.World!.Collisions);
        // Only the hello sample may finish without moving.
        Assert.True(engine.World.Body.TravelledCm > 0 || key == "hello");
        if (key == "square")
        {
            var a = engine.World.Arena;
            // The square sample must end within 6 cm of the arena start, measured as straight-line
            // distance.
            Assert.True(Math.Sqrt(Math.Pow(engine.World.Body.X - a.StartX, 2) + Math.Pow(engine.World.Body.Y - a.StartY, 2)) <= 6);
        }
    }

    [Fact]
    public void Buttons_sample_keeps_running_and_reacts_to_a_press()
    {
        var engine = LessonRunner.Engine(RobotDesign.DrivingBase(), Samples.TrainingMat());
        engine.Load(Samples.All.Single(s => s.Key == "buttons").Program);
        engine.Run();
        engine.RunFor(1);
        // After one second with no press, the sample is still running and has not moved.
        Assert.True(engine.Interpreter.IsRunning);
        Assert.Equal(0, engine.World!.Body.TravelledCm);

        // Held for longer than the move takes: a press starts the script once.
        engine.Hub.RightButton = true;
        engine.RunFor(3);
        Assert.True(engine.Interpreter.IsRunning);
        // A travel of 14 to 16 cm means exactly one move ran, even though the button stayed down
        // for the full 3 s.
        Assert.InRange(engine.World.Body.TravelledCm, 14, 16);
        Assert.Null(engine.Interpreter.Error);
    }
}
