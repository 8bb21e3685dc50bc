/*
 * Builds the builder page's tool, colour, port and part-tray controls and keeps the current tool
 * state (_tool, _placing, _color, _rot, _selected), which PushTool sends to Builder after each
 * change. Messages coming back from Builder are routed through HandleBuilderMessage, which checks
 * or changes Design, records undo snapshots, commits RobotStore and redraws. Most model changes go
 * through Edit, which takes a JSON snapshot before the change, then commits and refreshes. Refresh
 * reloads the whole design into Builder and then updates the status line, the chrome and the
 * guide.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using MelreVan.Canvas;
using MelreVan.Core;
using MelreVan.Core.Build;
using MelreVan.Simulation;

namespace MelreVan.Views;

/// <summary>
/// الباني: صينية القطع ولوح البناء.
/// </summary>
public partial class BuilderPage : ContentPage
{
    /// <summary>
    /// One button is made per entry in the tuple list. Tapping a button calls SetTool with no part,
    /// so any part being placed is dropped. The rotate button added afterwards is not stored in
    /// _toolButtons.
    /// </summary>
    private void BuildToolRow()
    {
        foreach (var (tool, icon, label) in new[] {
                     (Tool.Select, "\uF245", "اختيار"),
                     (Tool.Paint, "\uF1FC", "تلوين"),
                     (Tool.Delete, "\uF1F8", "حذف") })
        {
            var button = new Microsoft.Maui.Controls.Border
            {
                Style = (Microsoft.Maui.Controls.Style)Microsoft.Maui.Controls.Application.Current!.Resources["BrickButton"],
                HeightRequest = 34,
                Padding = new Thickness(10, 0)
            };
            button.Content = new Microsoft.Maui.Controls.HorizontalStackLayout
            {
                Spacing = 6,
                Children =
                {
                    new Microsoft.Maui.Controls.Label { Text = icon, FontFamily = "FA",
                        FontSize = 13, VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center },
                    new Microsoft.Maui.Controls.Label { Text = label, FontFamily = "TajawalBold",
                        FontSize = 13, VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center }
                }
            };
            // The closure captures the foreach variable, which C# makes fresh on each pass, so
            // each button sets its own tool.
            button.GestureRecognizers.Add(new Microsoft.Maui.Controls.TapGestureRecognizer
            { Command = new Microsoft.Maui.Controls.Command(() => SetTool(tool)) });
            // The dictionary is keyed by tool, so a repeated tool would replace the earlier entry.
            _toolButtons[tool] = button;
            ToolRow.Children.Add(button);
        }
        // أداة تدوير القطعة (R): للوضع والقطعة المختارة.
        var rotate = new Microsoft.Maui.Controls.Border
        {
            Style = (Microsoft.Maui.Controls.Style)Microsoft.Maui.Controls.Application.Current!.Resources["BrickButton"],
            HeightRequest = 34,
            Padding = new Thickness(10, 0),
            BackgroundColor = Res("Beam"),
            Content = new Microsoft.Maui.Controls.Label
            {
                Text = "\uF01E", FontFamily = "FA", FontSize = 13,
                TextColor = Microsoft.Maui.Graphics.Colors.White,
                VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center
            }
        };
        Microsoft.Maui.Controls.ToolTipProperties.SetText(rotate, "تدوير (R)");
        rotate.GestureRecognizers.Add(new Microsoft.Maui.Controls.TapGestureRecognizer
        { Command = new Microsoft.Maui.Controls.Command(RotateTool) });
        ToolRow.Children.Add(rotate);
    }

    /// <summary>
    /// In Place mode this only advances the pending rotation through 0 to 3, so a rotation of 3
    /// becomes (3+1)%4 = 0. It then pushes the new rotation and redraws the chrome without
    /// reloading the design. In any other mode it rotates the selected part instead.
    /// </summary>
    private void RotateTool()
    {
        if (_tool == Tool.Place)
        { _rot = (_rot + 1) % 4; PushTool(); RefreshChrome(); return; }
        OnRotateSelected(null, null);
    }

    private void BuildColorRow()
    {
        foreach (var (hex, name) in PartCatalog.Colors)
        {
            var chip = new Microsoft.Maui.Controls.Border
            {
                WidthRequest = 30, HeightRequest = 30, Margin = new Thickness(0, 0, 6, 6),
                StrokeShape = new Microsoft.Maui.Controls.Shapes.Ellipse(),
                BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb(hex),
                Stroke = LegoPalette.Yellow
            };
            Microsoft.Maui.Controls.ToolTipProperties.SetText(chip, name);
            chip.GestureRecognizers.Add(new Microsoft.Maui.Controls.TapGestureRecognizer
            {
                Command = new Microsoft.Maui.Controls.Command(() =>
                {
                    // Picking a colour while in Select or Delete mode switches to Place if a part
                    // is being placed, and otherwise to Paint, so the chosen colour can be used at
                    // once.
                    _color = hex;
                    if (_tool is Tool.Select or Tool.Delete) _tool = _placing != null ? Tool.Place : Tool.Paint;
                    // Only colorable tray icons follow the chosen colour; the others keep the
                    // catalog colour set when the tray was built. Every icon is then invalidated
                    // so it redraws.
                    foreach (var (def, drawable, _) in _tray)
                        if (def.Colorable) drawable.Color = hex;
                    foreach (var (_, _, view) in _tray) view.Invalidate();
                    PushTool();
                    RefreshChrome();
                })
            });
            // Each swatch is kept with its hex value.
            _swatches.Add((hex, chip));
            ColorRow.Children.Add(chip);
        }
    }

    // الترسانة: مشتريات الموقع أولاً (الإلكترونيات والإطارات)، ثم ليجو إضافية.
    private void BuildTray()
    {
        // Each section filter runs on its own over the non-hidden catalog. A part that passes
        // several filters shows up in each of those sections, and a part that passes none is not
        // shown in the tray.
        var sections = new (string Title, string Tag, System.Func<PartDef, bool> Filter)[]
        {
            ("الإلكترونيات", "SPIKE", d => d.IsDevice || d.Kind == PartKind.Caster),
            ("الإطارات", "FRAMES", d => d.Prime && d.Kind == PartKind.Frame),
            ("العوارض", "BEAMS", d => d.Prime && d.Kind == PartKind.Beam),
            ("طوب وبلاطات الطقم", "BRICKS", d => d.Prime && d.Paintable),
            ("الوصلات والمحاور: في ثقب أعلى عارضة", "PINS", d => d.Prime && d.IsConnector),
            ("التروس: اختر موتوراً ثم ترسين", "GEARS", d => d.Prime && d.Kind == PartKind.Gear),
            ("قطع ليجو إضافية (ليست في طقم برايم)", "EXTRA", d => !d.Prime)
        };
        foreach (var (title, tag, include) in sections)
        {
            // The header has two columns: the title takes the remaining width (star) and the tag
            // sits in column 1, sized to its content.
            var header = new Microsoft.Maui.Controls.Grid();
            header.ColumnDefinitions.Add(new Microsoft.Maui.Controls.ColumnDefinition(Microsoft.Maui.GridLength.Star));
            header.ColumnDefinitions.Add(new Microsoft.Maui.Controls.ColumnDefinition(Microsoft.Maui.GridLength.Auto));
            header.Add(new Microsoft.Maui.Controls.Label { Text = title, FontFamily = "TajawalBold",
                                                       FontSize = 16, TextColor = Res("TextOnPlate") });
            var tagLabel = new Microsoft.Maui.Controls.Label { Text = tag, Style = (Microsoft.Maui.Controls.Style)Microsoft.Maui.Controls.Application.Current!.Resources["Mono"], VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center };
            Microsoft.Maui.Controls.GridExtensions.Add(header, tagLabel, 1, 0);
            Tray.Children.Add(header);
            var flex = new Microsoft.Maui.Controls.FlexLayout { Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap, AlignItems = Microsoft.Maui.Layouts.FlexAlignItems.End };
            foreach (var def in PartCatalog.All.Where(d => !d.Hidden).Where(include))
            {
                // Colorable icons start in the current colour; the rest keep the colour defined in
                // the catalog.
                var drawable = new PartIconDrawable(def) { Color = def.Colorable ? _color : def.Color };
                var (w, h) = PartIconDrawable.SizeOf(def);
                // The icon's flow direction is pinned to left-to-right whatever it would inherit
                // from its parent layouts.
                var gv = new GraphicsView { Drawable = drawable, WidthRequest = w, HeightRequest = h,
                                            HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
                                            FlowDirection = Microsoft.Maui.FlowDirection.LeftToRight };
                var cell = new Microsoft.Maui.Controls.VerticalStackLayout
                {
                    Spacing = 2, Margin = new Thickness(0, 0, 10, 10),
                    Children =
                    {
                        gv,
                        new Microsoft.Maui.Controls.Label { Text = ShortName(def), FontSize = 11,
                                                     TextColor = Res("TextMuted"),
                                                     HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.Center }
                    }
                };
                cell.GestureRecognizers.Add(new Microsoft.Maui.Controls.TapGestureRecognizer
                {
                    Command = new Microsoft.Maui.Controls.Command(() =>
                    {
                        // For any part other than a gear, a tap toggles: tapping the part that is
                        // already being placed goes back to Select, and any other part starts
                        // Place mode with that part.
                        if (def.Kind != PartKind.Gear)
                        {
                            SetTool(_tool == Tool.Place && _placing == def ? Tool.Select : Tool.Place, def);
                            return;
                        }
                        // اختيار موتور ثم رسم ترسين: قطعة مختارة على موتور؟ جرّب تركيب الترس.
                        // وإلا فوضع الترس.
                        if (_selected is int sid && Design.Find(sid)?.Def is { Kind: PartKind.Motor })
                        { FitGear(sid, def.Teeth); return; }
                        // When no motor is selected, a gear tap toggles Gear mode in the same way.
                        // The motor is then chosen on the board, which sends "gearOn".
                        SetTool(_tool == Tool.Gear && _placing == def ? Tool.Select : Tool.Gear, def);
                    })
                });
                // _tray is what the colour chips go through to recolour and redraw the icons.
                _tray.Add((def, drawable, gv));
                flex.Children.Add(cell);
            }
            Tray.Children.Add(flex);
        }
    }

    /// <summary>
    /// Sizes are written smaller×larger, so a 4-wide, 2-deep brick and its turned twin both read
    /// "2×4". A straight beam shows only its longer side, so W=1, D=7 gives "7". Kinds with no case
    /// here fall back to the full name.
    /// </summary>
    private static string ShortName(PartDef d) => d.Kind switch
    {
        PartKind.Brick or PartKind.Plate =>
            d.Look == "round" ? "دائرية" :
            d.Look == "holes" ? $"{Math.Min(d.W, d.D)}×{Math.Max(d.W, d.D)} ثقوب" :
            $"{Math.Min(d.W, d.D)}×{Math.Max(d.W, d.D)}",
        PartKind.Frame => $"{Math.Min(d.W, d.D)}×{Math.Max(d.W, d.D)}",
        PartKind.Beam => d.Key == "tb3x3" ? "T" :
            d.Shape != null ? $"زاوية {Math.Min(d.W, d.D)}×{Math.Max(d.W, d.D)}" : $"{Math.Max(d.W, d.D)}",
        PartKind.Gear => $"{d.Teeth} سنّة",
        PartKind.Pin => d.Look == "axle" ? "وصلة محور" : d.Len == 3 ? "وصلة 3" : "وصلة",
        PartKind.Axle => $"محور {d.Len}",
        _ => d.Name
    };

    /// <summary>
    /// One button is made per Port value, labelled with the enum name, and each button's tap
    /// selects that port.
    /// </summary>
    private void BuildPortRow()
    {
        foreach (var port in Enum.GetValues<Port>())
        {
            var button = new Microsoft.Maui.Controls.Border
            {
                WidthRequest = 28, HeightRequest = 28, StrokeThickness = 0,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 5 },
                Content = new Microsoft.Maui.Controls.Label { Text = port.ToString(), FontFamily = "Mono",
                    FontSize = 13, HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.Center, VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center }
            };
            button.GestureRecognizers.Add(new Microsoft.Maui.Controls.TapGestureRecognizer
            { Command = new Microsoft.Maui.Controls.Command(() => SetPort(port)) });
            _portButtons[port] = button;
            PortRow.Children.Add(button);
        }
    }

    /// <summary>
    /// A part stays in _placing only in Place or Gear mode. Selection survives only when switching
    /// to Select.
    /// </summary>
    private void SetTool(Tool tool, PartDef? def = null)
    {
        _tool = tool;
        _placing = tool is Tool.Place or Tool.Gear ? def : null;
        if (tool != Tool.Select) _selected = null;
        PushTool();
        Refresh();
    }

    private void PushTool()
    {
        // Any tool without a case here, including Select, is sent as "select".
        string name = _tool switch
        { Tool.Place => "place", Tool.Delete => "delete", Tool.Paint => "paint", Tool.Gear => "gear", _ => "select" };
        // When nothing is being placed, the key sent is null.
        Builder.SetTool(name, _placing?.Key, _color, _rot);
    }

    /// <summary>
    /// رسالة من الباني. فشل قراءة (حمولة ناقصة أو لا تطابق الرسالة) يُبلغ عنه بدل إغلاق الصفحة.
    /// </summary>
    private void OnBuilderMessage(string type, System.Text.Json.Nodes.JsonNode msg)
    {
        // Every exception type is caught, so a throw from Design, RobotStore or Refresh also ends
        // in this same generic flash instead of propagating.
        try { HandleBuilderMessage(type, msg); }
        catch (Exception) { Flash("حدث خطأ في الباني"); }
    }

    private void HandleBuilderMessage(string type, System.Text.Json.Nodes.JsonNode msg)
    {
        // A message type with no case here is ignored.
        switch (type)
        {
            case "place":
                // All four fields are required. If one is absent, the cast throws and
                // OnBuilderMessage catches it.
                string key = (string)msg["key"]!; int x = (int)msg["x"]!, z = (int)msg["z"]!, rot = (int)msg["rot"]!;
                // CannotPlace returns a reason or null. A rejected placement only flashes that
                // reason and leaves the undo stack untouched.
                var why = Design.CannotPlace(key, x, z, rot);
                if (why != null) { Flash(why); break; }
                Edit(() => Design.Place(key, x, z, rot));
                break;
            case "pick":
                // An absent or null id clears the selection.
                _selected = (int?)msg["id"];
                Refresh();
                break;
            case "remove":
                // The returned task is discarded, so the handler returns before the deletion
                // finishes.
                _ = DeleteAsync((int)msg["id"]!);
                break;
            case "move":
            {
                // نقل قطعة وفوقها. الفشل لا يفسد النموذج: تُعرض الرسالة وتبقى القطعة
                // في مكانها. النجاح يُسجَّل في التراجع بحالة ما قبل السحب.
                int id = (int)msg["id"]!;
                // When absent, turns defaults to 0 (no rotation) and withAbove defaults to true.
                int turns = (int?)msg["turns"] ?? 0;
                // One snapshot serves both for rolling back a failure and as the undo entry on
                // success.
                string before = Design.ToJson();
                string? err = Design.Move(id, (int)msg["dx"]!, (int)msg["dz"]!, (bool?)msg["withAbove"] ?? true);
                // Rotation is tried only after the move succeeds, and only when turns is non-zero.
                if (err == null && turns != 0) err = Design.Rotate(id, turns, (bool?)msg["withAbove"] ?? true);
                if (err != null)
                {
                    // The design is restored from the pre-drag snapshot, so anything Move or
                    // Rotate changed before failing is discarded, and no undo entry is pushed.
                    RobotStore.Replace(RobotDesign.FromJson(before));
                    Flash(err);
                    Refresh();
                    break;
                }
                // Pushing the pre-drag snapshot lets one undo revert the move and the rotation
                // together. The moved part then becomes the selection.
                PushUndo(before);
                _selected = id;
                RobotStore.Commit();
                Refresh();
                break;
            }
            case "paint":
                // التلوين مسموح للطوب والبلاطات فحسب.
                if (Design.Find((int)msg["id"]!) is { } painted)
                {
                    // An id that no longer exists is ignored without a message.
                    if (painted.Def.Paintable)
                        Edit(() => painted.Color = _color);
                    else Flash("قطع التكنيك والإلكترونيات تأتي بلونها في الطقم؛ الألوان للطوب والبلاطات");
                }
                break;
            case "rotate":
                OnRotateSelected(null, null);
                break;
            // Builder reports a rotation it has already applied, so only the chrome is refreshed
            // and nothing is pushed back.
            case "rotated":
                _rot = (int)msg["rot"]!;
                RefreshChrome();
                break;
            case "outside":
                Flash("خارج لوح البناء");
                break;
            // Escape first leaves any non-Select tool; once already in Select, it clears the
            // selection.
            case "escape":
                if (_tool != Tool.Select) SetTool(Tool.Select);
                else { _selected = null; Refresh(); }
                break;
            case "undo":
                Undo();
                break;
            case "redo":
                Redo();
                break;
            case "trash":
            {
                int id = (int)msg["id"]!;
                bool withAbove = (bool?)msg["withAbove"] ?? true;
                // The count is taken before removal. The notice treats it as including the part
                // itself, so a stack of 3 reads as the part and 2 pieces above it.
                int n = withAbove ? Design.StackOf(id).Count : 1;
                // If the id is not found, the name falls back to an empty string.
                string name = Design.Find(id)?.Def.Name ?? "";
                Edit(() => { if (withAbove) Design.RemoveStack(id); else Design.Remove(id); });
                Notice(n > 1 ? $"حُذفت {name} و{n - 1} قطع فوقها — «تراجع» يعيدها" : $"حُذفت {name} — «تراجع» يعيدها");
                break;
            }
            case "gearOn":
            {
                // وضع الترس: اختير الموتور في اللوح.
                if (_placing is not { Kind: PartKind.Gear } gear) break;
                // The picked id must name a motor; otherwise the user is told to tap a motor and
                // nothing changes.
                if (!((int?)msg["id"] is int mid && Design.Find(mid)?.Def is { Kind: PartKind.Motor }))
                { Flash("الترس يُركّب على موتور: اضغط على موتور عليه عجلة"); break; }
                FitGear(mid, gear.Teeth);
                break;
            }
            case "pickFromPlace":
                SetTool(Tool.Select);
                // The selection is set after SetTool has run, and the second Refresh then draws
                // it.
                _selected = (int?)msg["id"];
                Refresh();
                break;
            case "cycle":
                // When dir is absent, it defaults to 1.
                Cycle((int?)msg["dir"] ?? 1);
                break;
        }
    }

    /// <summary>
    /// The snapshot is taken before the change runs, so undo returns to the state before the edit.
    /// The result is committed to the store before the view is redrawn.
    /// </summary>
    private void Edit(Action change)
    {
        PushUndo(Design.ToJson());
        change();
        RobotStore.Commit();
        Refresh();
    }

    private void Refresh()
    {
        // The whole design and the current selection are reloaded into Builder on every refresh.
        Builder.Load(Design, _selected);
        RefreshStatus();
        RefreshChrome();
        UpdateGuide();
    }

    private void RefreshStatus()
    {
        // The code expects Errors to hold at least one entry whenever CanDrive is false, since the
        // first error becomes the headline.
        var check = Design.Derive().Check;
        StatusIcon.Text = check.CanDrive ? "\uF00C" : "\uF071";
        StatusIcon.TextColor = check.CanDrive ? Microsoft.Maui.Graphics.Color.FromArgb("#4B9F4A") : LegoPalette.Amber;
        StatusTitle.Text = check.CanDrive ? "الروبوت جاهز للقيادة" : check.Errors[0];
        StatusTitle.TextColor = check.CanDrive ? Res("TextOnPlate") : LegoPalette.Amber;
        // When the robot can't drive, the remaining errors come before the notes. For example,
        // errors [A, B] and notes [N] give the title A and the detail "B • N". The detail line is
        // hidden when the joined text is empty.
        IEnumerable<string> notes = check.CanDrive ? check.Notes : check.Errors.Skip(1).Concat(check.Notes);
        StatusDetail.Text = string.Join(" • ", notes);
        StatusDetail.IsVisible = StatusDetail.Text.Length > 0;
    }
}
