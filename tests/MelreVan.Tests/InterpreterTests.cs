/*
 * Tests the interpreter and the light matrix. Each test builds a program from the static B helpers
 * (Op, Program), loads it into an engine set up the way LessonRunner.Engine does (driving base on
 * the training mat) and runs it for simulated seconds. It then checks the error state, variables,
 * timing and distance travelled.
 */
using MelreVan.Core;
using MelreVan.Core.Blocks;
using MelreVan.Core.Build;
using MelreVan.Core.Lessons;
using MelreVan.Core.Runtime;
using Xunit;
using static MelreVan.Core.Blocks.B;

namespace MelreVan.Tests;

public class InterpreterTests
{
    /// <summary>
    /// Loads, starts and advances the engine in the same order LessonRunner.Run uses, then returns
    /// the engine for assertions.
    /// </summary>
    private static PrimeEngine Run(PrimeProgram program, double seconds)
    {
        var engine = LessonRunner.Engine(RobotDesign.DrivingBase(), Samples.TrainingMat());
        engine.Load(program);
        engine.Run();
        engine.RunFor(seconds, untilFinished: true);
        return engine;
    }

    /// <summary>
    /// Wraps the given blocks under an event_start hat. A program with several Start scripts runs
    /// them side by side, which the blocking-move test relies on.
    /// </summary>
    private static Node Start(params Node[] body) => new Node("event_start").With(body);

    [Fact]
    public void Failing_block_stops_the_program_and_reports_its_id()
    {
        // Port A holds a motor, not a colour sensor.
        var bad = Op("color_sensor_is_color", ("PORT", "A"), ("COLOR", "red"));
        // Giving the block a known id lets the test check that the error names this exact block.
        bad.Id = "bad";
        var program = Program(Start(Op("move_start", ("STEERING", 0)), Op("control_wait_until", ("CONDITION", bad))));
        var engine = LessonRunner.Engine(RobotDesign.DrivingBase(), Samples.TrainingMat());
        ProgramError? raised = null;
        engine.Interpreter.ErrorRaised += e => raised = e;
        engine.Load(program);
        engine.Run();
        // The wait evaluates the bad condition, which raises the error. After that no motor may
        // still be turning, even though move_start set them going.
        engine.RunFor(1);

        Assert.False(engine.Interpreter.IsRunning);
        Assert.Equal("bad", engine.Interpreter.Error?.BlockId);
        Assert.Same(engine.Interpreter.Error, raised);
        Assert.All(engine.Hub.Motors, m => Assert.Equal(0, m.Speed));
        // The same program run as a lesson must fail, and the interpreter's error text must appear
        // in the result message.
        var result = LessonRunner.Run(LessonCatalog.All[0], program).Result!;
        Assert.False(result.Passed);
        Assert.Contains(raised!.Message, result.Message);
    }

    [Fact]
    public void Broadcast_and_wait_waits_for_the_receiver()
    {
        // The receiver listens for "GO" while the sender broadcasts "go", so a t value above 0.3
        // also shows that message names match regardless of case. The sender resumes only after
        // the receiver's 0.3 s wait.
        var engine = Run(Program(
            Start(Op("event_broadcast_wait", ("MESSAGE", "go")), Op("data_set", ("VAR", "t"), ("VALUE", Op("sensor_timer")))),
            Op("event_broadcast", ("MESSAGE", "GO")).With(Op("control_wait", ("SECONDS", 0.3)))), 2);

        Assert.Null(engine.Interpreter.Error);
        Assert.False(engine.Interpreter.IsRunning);
        Assert.InRange((double)engine.Interpreter.Variables["t"], 0.3, 0.33);
    }

    [Fact]
    public void Blocking_move_is_released_by_a_later_command_from_another_script()
    {
        // The 100 cm move blocks the first script. At 0.5 s the second script's 0.2 s move
        // replaces it and releases the first script, so t lands near 0.5 and the robot covers far
        // less than 100 cm.
        var engine = Run(Program(
            Start(Op("move_move", ("DIRECTION", "forward"), ("UNIT", "cm"), ("VALUE", 100)),
                  Op("data_set", ("VAR", "t"), ("VALUE", Op("sensor_timer")))),
            Start(Op("control_wait", ("SECONDS", 0.5)),
                  Op("move_move", ("DIRECTION", "forward"), ("UNIT", "seconds"), ("VALUE", 0.2)))), 5);

        Assert.False(engine.Interpreter.IsRunning);
        Assert.InRange((double)engine.Interpreter.Variables["t"], 0.5, 0.53);
        Assert.InRange(engine.World!.Body.TravelledCm, 1, 20);
    }

    [Fact]
    public void Written_text_scrolls_across_the_matrix()
    {
        // 16 steps × 0.12 s = 1.92 s, so IsWriting is true at 1.91 and false at 1.93.
        var matrix = new LightMatrix();
        // Two 5-column glyphs with one blank column between, plus the margins: 16 steps of 0.12 s.
        matrix.Write("HI", 0);
        Assert.True(matrix.IsWriting(1.91));
        Assert.False(matrix.IsWriting(1.93));
        // After 0.61 s the text is mid-scroll, so some pixel must be lit; index i maps to column i
        // % 5 and row i / 5.
        matrix.Update(0.61);
        Assert.Contains(Enumerable.Range(0, 25), i => matrix[i % 5, i / 5] > 0);
        // A non-Latin letter written at time 0 must still light at least one pixel.
        matrix.Write("ب", 0);
        Assert.Contains(Enumerable.Range(0, 25), i => matrix[i % 5, i / 5] > 0);
    }
}
