/*
 * Drives the student screen: the run, stop, reset and speed controls, the per-frame redraw and
 * sensor readouts, the touch-driven hub face and dragging the robot in the arena. Every handler
 * works through the shared `_host`, which holds the engine, hub and world. `OnRun` loads the
 * lesson arena or resets the robot before running, then starts the optional lesson session on the
 * engine. Hub touches form a down, drag and up sequence: `_hubPress` records the part hit on
 * press, and release acts only if the finger ends over that same part. In compact mode `ShowArena`
 * keeps exactly one pane visible.
 */
using MelreVan.Canvas;
using MelreVan.Core.Blocks;
using MelreVan.Core.Lessons;
using MelreVan.Simulation;
using MelreVan.Core;

namespace MelreVan.Views;

/// <summary>
/// The student-facing screen: block editor, simulated arena and hub controls.
/// In compact (phone) mode it switches between editor and arena.
/// </summary>
public partial class StudioPage : ContentPage
{
    /// <summary>
    /// Builds padding from the left and right safe-edge insets only, leaving top and bottom at
    /// zero.
    /// </summary>
    static Thickness Cutout()
    {
        var (l, r) = SafeEdges.Cutout();
        return new Thickness(l, 0, r, 0);
    }

    /// <summary>The phone shows one pane at a time with a switch button.</summary>
    void ShowArena(bool arena)
    {
        _showArena = arena;
        // Outside compact mode both panes stay visible whatever `arena` is; compact mode shows the
        // editor when `arena` is false and the arena pane when it is true.
        Editor.IsVisible = !_compact || !arena;
        ArenaPane.IsVisible = !_compact || arena;
        // The toggle shows where it leads.
        ViewToggleLabel.Text = arena ? "البرمجة" : "الساحة";
        ViewToggleIcon.Text = arena ? "\uf121" : "\uf1b9";
    }

    void OnToggleView(object? s, TappedEventArgs e) => ShowArena(!_showArena);

    void OnRun(object? s, TappedEventArgs e)
    {
        HideBanner();
        Editor.ClearError();
        var program = Editor.Program;
        var hasStart = program.Scripts.Any(n => n.Op == "event_start");
        if (!hasStart && program.Scripts.Count == 0)
        {
            ShowBanner("ابدأ برنامجك ببلوك «عند بدء البرنامج» من الأحداث");
            return;
        }
        // A level owns its arena and its start pose.
        if (_lesson is not null) _host.UseArena(_lesson.Arena());
        else _host.ResetRobot();
        ResultBanner.IsVisible = false;
        _host.Run(program);
        // `_session` is null outside a lesson, so free play runs with no result tracking.
        _session?.Begin(_host.Engine);
        if (_compact)
            ShowArena(true);
    }

    void OnStop(object? s, TappedEventArgs e) => _host.StopProgram();

    void OnReset(object? s, TappedEventArgs e)
    {
        HideBanner();
        Editor.ClearError();
        _host.ResetRobot();
    }

    void OnSpeed(object? s, TappedEventArgs e)
    {
        // Cycles through `Speeds` and wraps: with three entries the index goes 0, 1, 2, 0; the
        // invariant culture prints a factor such as 1.5 as "×1.5" whatever the device locale.
        _speedIndex = (_speedIndex + 1) % Speeds.Length;
        _host.SpeedFactor = Speeds[_speedIndex];
        SpeedLabel.Text = "×" + Speeds[_speedIndex].ToString(
            System.Globalization.CultureInfo.InvariantCulture);
    }

    void ShowBanner(string text)
    {
        ErrorLabel.Text = text;
        ErrorBanner.IsVisible = true;
    }

    void HideBanner() => ErrorBanner.IsVisible = false;

    // ---- Per-frame update: canvases, lesson result, highlighting ---------

    void OnFrame()
    {
        ArenaView.Invalidate();
        HubFace.Invalidate();

        var result = _session?.Observe();
        if (result is not null)
            ShowLessonResult(result);

        var running = _host.IsRunning;
        // `_frame` is incremented only here, so highlighting refreshes on frames 3, 6, 9 and
        // readouts on frames 6, 12. A run-state change forces a refresh at once, and an empty id
        // list clears highlights when stopped.
        if (++_frame % 3 == 0 || running != _wasRunning)
            Editor.Highlight(running ? _host.Engine.Interpreter.ActiveBlockIds : []);

        if (_frame % 6 == 0)
            RefreshReadouts();

        // `_wasRunning` is updated only at the end, so the highlight check above and this block
        // both see the same transition.
        if (running != _wasRunning)
        {
            StatusLabel.Text = running ? "يعمل" : "متوقف";
            StatusDot.Fill = running
                ? Color.FromArgb("#4B9F4A") : LegoPalette.LightGray;
            _wasRunning = running;
        }
    }

    void RefreshReadouts()
    {
        var hub = _host.Engine.Hub;
        // Each port fills the readout slot at its enum's integer value; slots 6 and 7 are then set
        // to yaw and the timer.
        foreach (MelreVan.Core.Port p in Enum.GetValues<MelreVan.Core.Port>())
        {
            var r = _readouts[(int)p];
            var d = hub[p];
            // An empty port gets a fixed dark colour and the "empty" label, and a negative
            // distance shows "--".
            r.Color = d is null
                ? Color.FromArgb("#2E3338") : HubFaceDrawable.DeviceColor(d);
            (r.Name, r.Value) = d switch
            {
                Motor m => (
                    m.Type == MotorType.Large ? "موتور كبير" : "موتور متوسط",
                    $"{Math.Round(m.Position)}°"),
                ColorSensor s => ("لون · " + ColorName(s.Color), $"{s.Reflection}%"),
                DistanceSensor u => ("مسافة",
                    u.DistanceCm < 0 ? "--" : $"{u.DistanceCm:0.0} cm"),
                ForceSensor f => ("قوة", $"{f.Newtons:0.0} N"),
                _ => ("فارغ", ""),
            };
        }
        var yaw = _readouts[6];
        yaw.Name = "الانعطاف";
        yaw.Value = $"{Math.Round(hub.Imu.Yaw)}°";
        var tm = _readouts[7];
        tm.Name = "المؤقت";
        // The timer reads "--" whenever no program is running.
        tm.Value = _host.IsRunning
            ? $"{_host.Engine.Interpreter.Timer:0.0} s" : "--";
    }

    /// <summary>
    /// Any colour not listed, including no colour, falls to the default "none" label.
    /// </summary>
    static string ColorName(LegoColor c) => c switch
    {
        LegoColor.Black => "أسود", LegoColor.White => "أبيض",
        LegoColor.Red => "أحمر", LegoColor.Green => "أخضر",
        LegoColor.Blue => "أزرق", LegoColor.Yellow => "أصفر",
        LegoColor.Azure => "سماوي", LegoColor.Orange => "برتقالي",
        LegoColor.Magenta => "أرجواني", LegoColor.Purple => "بنفسجي",
        LegoColor.Turquoise => "فيروزي", _ => "لا شيء",
    };

    // ---- Hub face: press/held channel, center = run/stop -----------------

    void OnHubDown(object? s, TouchEventArgs e)
    {
        if (e.Touches.Length == 0) return;
        var hub = _host.Engine.Hub;
        // The hit part is kept so that drag and release can test against where the press began.
        _hubPress = _hubFace.HitTest(e.Touches[0]);
        switch (_hubPress)
        {
            case MelreVan.Canvas.HubPart.Left: hub.LeftButton = true; break;
            case MelreVan.Canvas.HubPart.Right: hub.RightButton = true; break;
            // A press on the body stores its start point, and later drags measure tilt from that
            // point.
            case MelreVan.Canvas.HubPart.Body: _tiltStart = e.Touches[0]; break;
        }
        HubFace.Invalidate();
    }

    // Body drag tilts the virtual hub.
    void OnHubDrag(object? s, TouchEventArgs e)
    {
        if (_hubPress != MelreVan.Canvas.HubPart.Body || e.Touches.Length == 0)
            return;
        // Tilt is 0.9 degrees per design unit: with `DesignScale` 2, a 100-pixel drag right gives
        // 45° roll. Both axes clamp to ±90, and the Y delta is negated so dragging up gives
        // positive pitch.
        var k = 0.9f / _hubFace.DesignScale;
        var imu = _host.Engine.Hub.Imu;
        imu.Roll = Math.Clamp((e.Touches[0].X - _tiltStart.X) * k, -90f, 90f);
        imu.Pitch = Math.Clamp(-(e.Touches[0].Y - _tiltStart.Y) * k, -90f, 90f);
    }

    /// <summary>Releasing on a port opens its panel — but only when the finger
    /// actually came back over that port. A drag that started on a port cancels.</summary>
    async void OnHubUp(object? s, TouchEventArgs e)
    {
        // `pressed` is read before `ReleaseHub` resets `_hubPress` to None.
        var pressed = _hubPress;
        ReleaseHub();
        // With no touch point, or a release over a different part, nothing happens, so a press on
        // a port that is dragged away never opens the panel.
        if (e.Touches.Length == 0 || _hubFace.HitTest(e.Touches[0]) != pressed)
            return;
        if (pressed == MelreVan.Canvas.HubPart.Center)
        {
            if (_host.IsRunning) OnStop(null, null!);
            else OnRun(null, null!);
        }
        else if (pressed >= MelreVan.Canvas.HubPart.PortA)
            await ChoosePortDevice((Port)(pressed - MelreVan.Canvas.HubPart.PortA));
    }

    void OnHubCancel(object? s, EventArgs e) => ReleaseHub();   // pointer left the face

    void ReleaseHub()
    {
        var hub = _host.Engine.Hub;
        hub.LeftButton = hub.RightButton = false;
        // Any release or cancel clears both buttons and levels the tilt, whichever part was
        // pressed.
        hub.Imu.Pitch = hub.Imu.Roll = 0;
        _hubPress = MelreVan.Canvas.HubPart.None;
        HubFace.Invalidate();
    }

    // The face highlights the port under the pointer.
    void OnHubHover(object? s, TouchEventArgs e)
    {
        if (e.Touches.Length == 0) return;
        var under = _hubFace.HitTest(e.Touches[0]);
        Port? port = under >= MelreVan.Canvas.HubPart.PortA
            ? (Port)(under - MelreVan.Canvas.HubPart.PortA) : null;
        // An unchanged hover port returns early, so moving within one port does not redraw the
        // face.
        if (port == _hubFace.Hover) return;
        _hubFace.Hover = port;
        HubFace.Invalidate();
    }

    void OnHubHoverEnd(object? s, EventArgs e)
    {
        _hubFace.Hover = null;
        HubFace.Invalidate();
    }

    // ---- Port panel: show what is plugged in, or open the builder --------

    async Task ChoosePortDevice(Port port)
    {
        var d = _host.Engine.Hub[port];
        // The sheet title names the device currently in the port.
        var now = d switch
        {
            Motor m => m.Type == MotorType.Large ? "موتور كبير" : "موتور متوسط",
            ColorSensor => "حساس لون",
            DistanceSensor => "حساس مسافة",
            ForceSensor => "حساس قوة",
            _ => "لا شيء موصّل",
        };
        var pick = await DisplayActionSheetAsync(
            $"المنفذ {port}: {now}", "إغلاق", null, "افتح الباني");
        // Only the builder choice acts; closing or dismissing the sheet does nothing.
        if (pick == "افتح الباني")
            await OpenBuilder();
    }

    async Task OpenBuilder()
    {
        try
        {
            // On failure the message appears in the error banner, and the full exception text is
            // written to last_error.txt in app data, replacing any earlier one.
            await Shell.Current.GoToAsync("builder");
        }
        catch (System.Exception ex)
        {
            ShowBanner("تعذّر فتح الباني: " + ex.Message);
            System.IO.File.WriteAllText(
                System.IO.Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory,
                    "last_error.txt"), ex.ToString());
        }
    }

    // ---- Arena ------------------------------------------------------------

    void OnZoomIn(object? s, TappedEventArgs e) => StepZoom(+1);
    void OnZoomOut(object? s, TappedEventArgs e) => StepZoom(-1);

    void StepZoom(int dir)
    {
        // If the current zoom is not in `Zooms`, index 2 is the base, so zooming in from an
        // unknown value lands on `Zooms[3]`; clamping keeps extra taps at the first or last entry.
        var i = Array.IndexOf(Zooms, _arena.Zoom);
        _arena.Zoom = Zooms[Math.Clamp((i < 0 ? 2 : i) + dir, 0, Zooms.Length - 1)];
        ZoomLabel.Text = "×" + _arena.Zoom.ToString(
            System.Globalization.CultureInfo.InvariantCulture);
        ArenaView.Invalidate();
    }

    /// <summary>
    /// Each tap turns the start pose by -15 here or +15 on the right button.
    /// </summary>
    void OnRotateLeft(object? s, TappedEventArgs e) => _host.RotateStart(-15);
    void OnRotateRight(object? s, TappedEventArgs e) => _host.RotateStart(15);

    // Drag the robot body by pressing it in the arena (only while stopped).

    void OnArenaDown(object? s, TouchEventArgs e)
    {
        // The robot can be grabbed only while no program is running.
        if (_host.IsRunning || e.Touches.Length == 0) return;
        var p = _arena.ToArena(e.Touches[0]);
        var rb = _host.World.Body;
        // A press grabs the robot only within 12 arena units of its body centre; a press 5 right
        // and 9 down lies about 10.3 away and grabs it.
        _dragging = Math.Sqrt((p.X - rb.X) * (p.X - rb.X) + (p.Y - rb.Y) * (p.Y - rb.Y)) < 12;
        // Storing the offset keeps the grabbed point under the finger, so the robot's centre does
        // not jump to the touch.
        _dragOffset = new PointF((float)rb.X - p.X, (float)rb.Y - p.Y);
    }

    void OnArenaDrag(object? s, TouchEventArgs e)
    {
        if (!_dragging || e.Touches.Length == 0) return;
        var p = _arena.ToArena(e.Touches[0]);
        _host.PlaceRobot(p.X + _dragOffset.X, p.Y + _dragOffset.Y);
    }
}
