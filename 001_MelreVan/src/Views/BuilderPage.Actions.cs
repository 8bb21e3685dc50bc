/*
 * Handles the builder page's user actions: it redraws the toolbar, tray, swatches and selection
 * panel from the page's fields, and runs edits against the current design. Each edit first takes a
 * JSON snapshot of Design. If the edit is accepted, that snapshot goes on the undo stack, the redo
 * stack is cleared and RobotStore.Commit is called before Refresh. Undo and redo move JSON
 * snapshots between the two stacks, replace the stored design and clear the selection. Flash and
 * Notice overwrite the status line briefly, then call RefreshStatus to restore it.
 */
using Microsoft.Maui.Controls;
using MelreVan.Canvas;
using MelreVan.Core;
using MelreVan.Core.Build;
using MelreVan.Simulation;

namespace MelreVan.Views;

public partial class BuilderPage
{
    // ═════════════════════════════════════════ عرض

    private void RefreshChrome()
    {
        // An empty stack leaves its button visible but dimmed to 0.45 opacity.
        UndoButton.Opacity = _undo.Count > 0 ? 1 : 0.45;
        RedoButton.Opacity = _redo.Count > 0 ? 1 : 0.45;

        // The active tool is shown yellow with ink-coloured labels, and every other tool uses the
        // Beam resource with white labels. The cast requires each button's content to be a
        // HorizontalStackLayout.
        foreach (var (tool, btn) in _toolButtons)
        {
            var on = _tool == tool;
            btn.BackgroundColor = on ? LegoPalette.Yellow : Res("Beam");
            foreach (var lbl in ((HorizontalStackLayout)btn.Content).Children.OfType<Label>())
                lbl.TextColor = on ? LegoPalette.Ink : Colors.White;
        }

        // Each tray icon's Selected flag follows the definition being placed, and Invalidate
        // redraws its view with the new flag.
        foreach (var (def, icon, view) in _tray)
        {
            icon.Selected = _placing == def;
            view.Invalidate();
        }

        // A stroke of 3 rings the current colour, and every other swatch gets no ring.
        foreach (var (hex, ring) in _swatches)
            ring.StrokeThickness = hex == _color ? 3 : 0;

        // The `is ... or ...` pattern binds before &&, so the panel needs both a Place or Gear
        // tool and a part in hand.
        PlacingPanel.IsVisible = _tool is Tool.Place or Tool.Gear && _placing != null;
        if (_placing != null)
        {
            var gearInHand = _placing.Kind == PartKind.Gear;
            // A gear in hand shows no angle. Other parts show _rot quarter turns in degrees, so
            // _rot 3 reads 270°.
            PlacingName.Text = (gearInHand ? "في يدك: " : "تضع الآن: ") + _placing.Name
                             + (gearInHand ? "" : $"  ↻ {_rot * 90}°");
            PlacingHint.Text = gearInHand
                ? "اضغط على موتور عليه عجلة لتركيبه"
                : "اضغط اللوح للوضع • جانب أي قطعة لاختيارها";
        }

        var part = _selected is { } id ? Design.Find(id) : null;
        // The selection panel is hidden whenever the placing panel shows, so at most one of them
        // is visible.
        SelectionPanel.IsVisible = part != null && !PlacingPanel.IsVisible;
        if (part == null) return;

        SelectionName.Text = $"{part.Def.Name}  ↻ {part.Rot * 90}°";
        PortRow.IsVisible  = part.Def.NeedsPort;
        foreach (var (port, btn) in _portButtons)
        {
            // A port counts as taken when some part uses it and it is not the selected part's own
            // port. Taken ports get darker backgrounds and muted text.
            var takenByOther = part.Port != port
                               && Design.Parts.Any(p => p.Port == port);
            btn.BackgroundColor = part.Port == port ? LegoPalette.Yellow
                                 : takenByOther     ? Res("BeamDark")
                                 :                   Res("Beam");
            ((Label)btn.Content).TextColor = part.Port == port ? LegoPalette.Ink
                                 : takenByOther     ? Res("TextMuted")
                                 :                   Colors.White;
        }

        var isMotor = part.Def.Kind == PartKind.Motor;
        WheelToggle.IsVisible = isMotor;
        WheelToggle.BackgroundColor = part.Wheel ? Color.FromArgb("#2B2E30") : Res("Beam");
        // There are three labels: no wheel, the small wheel at 24 mm, or any other size shown as
        // 56 mm.
        WheelLabel.Text = !part.Wheel ? "بلا عجلة"
                        : part.WheelSize == Wheels.Small ? "عجلة 24 ملم" : "عجلة 56 ملم";
        WheelLabel.TextColor = Colors.White;

        // The chip appears only for a motor with a drive gear. It shows the drive:driven pair once
        // Geared is set, and otherwise asks for the second gear.
        GearChip.IsVisible  = isMotor && part.DriveGear != null;
        GearLabel.Text = part.Geared
            ? $"تروس {part.DriveGear}:{part.DrivenGear}"
            : $"ترس {part.DriveGear}، أضف الثاني";
    }

    /// <summary>يُظهر خبراً عابراً ثم يعود إلى وصف الحالة الفعلية.</summary>
    private async void Flash(string message)
    {
        StatusTitle.Text      = message;
        StatusTitle.TextColor = LegoPalette.Amber;
        StatusIcon.Text       = "\uF071";
        StatusIcon.TextColor  = LegoPalette.Amber;
        await Task.Delay(1800);
        RefreshStatus();
    }

    /// <summary>
    /// Looks a key up in the application resources and casts the value to Color, so the key must
    /// exist and must hold a Color.
    /// </summary>
    private static Color Res(string key) => (Color)Application.Current!.Resources[key];

    // ═════════════════════════════════════════ أدوات

    private void SetPort(Port port)
    {
        if (_selected is { } id)
            Edit(() => Design.SetPort(id, port));
    }

    private void OnToggleWheel(object? s, TappedEventArgs e)
    {
        // Does nothing unless the selected part is a motor.
        if (_selected is not { } id || Design.Find(id) is not { Def.Kind: PartKind.Motor }) return;
        TryEdit(() => Design.CycleWheel(id));
    }

    /// <summary>
    /// ينفّذ تعديلاً قد ينجح أو يُرجع خبراً يشرح سبب رفضه.
    /// </summary>
    private void TryEdit(Func<string?> change)
    {
        // The snapshot is taken before the change runs. A non-null return is the rejection
        // message: it is flashed, and no undo entry or commit is made.
        var before = Design.ToJson();
        if (change() is { } rejected) { Flash(rejected); Refresh(); return; }
        PushUndo(before);
        RobotStore.Commit();
        Refresh();
    }

    /// <summary>
    /// يُركِّب ترساً على الموتور ثم يعود إلى أداة الاختيار والموتور محدَّد.
    /// </summary>
    private void FitGear(int motorId, int teeth)
    {
        var before = Design.ToJson();
        // On rejection this returns without Refresh, so the tool and the part in hand stay as they
        // were.
        if (Design.AddGear(motorId, teeth) is { } rejected) { Flash(rejected); return; }

        PushUndo(before);
        RobotStore.Commit();

        // Once a gear is fitted, placing ends and the motor becomes the selection. The Notice text
        // depends on whether the motor is now fully geared or has only its first gear.
        _tool = Tool.Select; _placing = null;
        _selected = motorId;
        PushTool(); Refresh();
        var motor = Design.Find(motorId);
        Notice(motor!.Geared
            ? $"تم: ترس {motor.DriveGear} يدير ترس {motor.DrivenGear}، والعجلة على محور الترس الثاني"
            : $"رُكّب ترس {motor.DriveGear} على محور الموتور. اضغط الآن الترس الثاني ليعشّق معه");
    }

    /// <summary>خبر يُثبَت لحظات ثم يعود.</summary>
    private async void Notice(string message)
    {
        StatusTitle.Text      = message;
        StatusTitle.TextColor = LegoPalette.Azure;
        StatusIcon.Text       = "\uF013";
        StatusIcon.TextColor  = LegoPalette.Azure;
        await Task.Delay(3500);
        RefreshStatus();
    }

    /// <summary>ينتقل بين القطع على اللوح بالترتيب.</summary>
    private void Cycle(int dir)
    {
        if (Design.Parts.Count == 0) return;
        // Cycling always switches to the select tool first.
        if (_tool != Tool.Select) SetTool(Tool.Select, null);

        // Parts are visited in Id order. With no selection, or a stale one, +1 starts at the first
        // part and -1 at the last. Otherwise the index wraps: with 3 parts, at 0 and dir -1 gives
        // (0-1+3)%3 = 2.
        var ids = Design.Parts.OrderBy(p => p.Id).ToList();
        var at = _selected is { } id ? ids.FindIndex(p => p.Id == id) : -1;
        at = at < 0 ? (dir > 0 ? 0 : ids.Count - 1)
                    : (at + dir + ids.Count) % ids.Count;

        _selected = ids[at].Id;
        Refresh();
    }

    private void OnNextPart(object? s, TappedEventArgs e) => Cycle(+1);
    private void OnPrevPart(object? s, TappedEventArgs e) => Cycle(-1);

    private void OnDonePlacing  (object? s, TappedEventArgs e) => SetTool(Tool.Select, null);
    private void OnRotatePlacing(object? s, TappedEventArgs e) => RotateTool();

    private void OnClearGears(object? s, TappedEventArgs e)
    {
        if (_selected is { } id) Edit(() => Design.ClearGears(id));
    }

    private void OnRotateSelected(object? s, TappedEventArgs e)
    {
        if (_selected is { } id) TryEdit(() => Design.Rotate(id, 1, true));
    }

    private async void OnDeleteSelected(object? s, TappedEventArgs e)
    {
        if (_selected is not { } id) return;
        await DeleteAsync(id);
    }

    private async Task DeleteAsync(int id)
    {
        // StackOf counts the part itself, so a stack of 3 means 2 parts above it and a prompt for
        // 3 pieces.
        var above = Design.StackOf(id).Count - 1;
        var withAbove = false;
        if (above > 0)
        {
            var all  = $"القطعة وما فوقها ({above + 1} قطع)";
            var pick = await DisplayActionSheetAsync("حذف قطعة عليها قطع أخرى",
                          "إلغاء", null, "هذه القطعة فقط", all);
            // Any pick other than the two delete options, such as cancel or dismissing the sheet,
            // aborts the delete.
            if (pick != "هذه القطعة فقط" && pick != all) return;
            withAbove = pick == all;
        }

        Edit(() =>
        {
            if (withAbove) Design.RemoveStack(id); else Design.Remove(id);
            // The selection is cleared inside the edit because the removed id no longer exists.
            _selected = null;
        });
    }

    private void OnSelectBelow(object? s, TappedEventArgs e)
    {
        if (_selected is not { } id) return;
        if (Design.Below(id) is { } under) { _selected = under.Id; Refresh(); }
        else Flash("لا توجد قطعة تحتها");
    }

    private async void OnTryInArena(object? s, TappedEventArgs e)
    {
        // When the design cannot drive, the first error is shown and the user may go on anyway or
        // stay to keep building. This reads Errors[0], so it needs at least one error whenever
        // CanDrive is false.
        var c = Design.Derive().Check;
        if (!c.CanDrive && !await DisplayAlertAsync("الروبوت لن يتحرك",
                                                     c.Errors[0] + "\nهل تريد تجربته في الساحة مع ذلك؟",
                                                     "نعم", "أكمل البناء"))
            return;

        await Shell.Current.GoToAsync("//studio");
    }

    private async void OnHome(object? s, TappedEventArgs e)
        => await Shell.Current.GoToAsync("//home");

    // ═════════════════════════════════════════ تراجع وإعادة

    private void PushUndo(string before)
    {
        // Any new edit makes the redo history invalid.
        _undo.Push(before);
        _redo.Clear();
    }

    private void OnUndo(object? s, TappedEventArgs e) => Undo();
    private void OnRedo(object? s, TappedEventArgs e) => Redo();

    private void Undo()
    {
        if (_undo.Count == 0) { Flash("لا يوجد ما تتراجع عنه"); return; }

        // The current state goes onto the opposite stack before it is replaced, so Redo can
        // reverse this. The selection is cleared because its id may not exist in the restored
        // design.
        _redo.Push(Design.ToJson());
        RobotStore.Replace(RobotDesign.FromJson(_undo.Pop()));
        _selected = null;
        Refresh();
    }

    private void Redo()
    {
        if (_redo.Count == 0) { Flash("لا يوجد ما تعيده"); return; }

        // The mirror of Undo: the current state is saved for undo before the redo snapshot
        // replaces it.
        _undo.Push(Design.ToJson());
        RobotStore.Replace(RobotDesign.FromJson(_redo.Pop()));
        _selected = null;
        Refresh();
    }

    private async void OnDrivingBase(object? s, TappedEventArgs e)
    {
        if (!await DisplayAlertAsync("الروبوت الأساسي",
                "سيحل روبوت SPIKE الأساسي محل ما بنيته. يمكنك التراجع بعدها.",
                "استبدل", "إلغاء"))
            return;

        // The snapshot is pushed by hand before Replace, so the swap to the starter robot can be
        // undone. The canvas view is then reset.
        PushUndo(Design.ToJson());
        RobotStore.Replace(RobotDesign.DrivingBase());
        _selected = null;
        Refresh();
        Builder.ResetView();
    }

    private async void OnClearAll(object? s, TappedEventArgs e)
    {
        if (!await DisplayAlertAsync("امسح الكل",
                "ستُزال كل القطع من لوح البناء. يمكنك التراجع بعدها.",
                "امسح", "إلغاء"))
            return;

        // Clearing everything is also undoable, because the full design is snapshotted before an
        // empty one replaces it.
        PushUndo(Design.ToJson());
        RobotStore.Replace(new RobotDesign());
        _selected = null;
        Refresh();
    }
}
