using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace EVRARO.Shot;

public sealed partial class ShotEditor
{
    private readonly record struct ListItem(string Marker, int Depth, string Text);

    private static List<ListItem> ListItems(string html)
    {
        var start = html.IndexOf("<!--StartFragment-->", StringComparison.OrdinalIgnoreCase);
        var end = html.IndexOf("<!--EndFragment-->", StringComparison.OrdinalIgnoreCase);
        // Cut the HTML down to the part between the fragment markers, but only when both are
        // present and in that order. Otherwise the whole string is read.
        if (start >= 0 && end > start) html = html[(start + "<!--StartFragment-->".Length)..end];
        var items = new List<ListItem>();
        // With no list item tag at all there is nothing to collect, so an empty list comes back
        // before any tag scanning.
        if (html.IndexOf("<li", StringComparison.OrdinalIgnoreCase) < 0) return items;
        var lists = new Stack<(bool Ordered, int Next)>();
        StringBuilder? capture = null;
        var current = (Marker: "", Depth: 0);
        void Finish()
        {
            if (capture is null) return;
            var text = Spaces.Replace(CleanPastedText(WebUtility.HtmlDecode(capture.ToString())), " ").Trim();
            if (text.Length == 0) return;
            items.Add(new(current.Marker, current.Depth, text));
            capture = null;
        }
        string? skip = null;
        var position = 0;
        foreach (System.Text.RegularExpressions.Match tag in Tags.Matches(html))
        {
            // Text between tags counts only while an item is being captured and no skipped element
            // is open. Script and style bodies never reach an item.
            if (skip is null && capture is not null && tag.Index > position)
                capture.Append(html, position, tag.Index - position);
            // The position moves past every tag, comments included, so comment text is never taken
            // as item text.
            position = tag.Index + tag.Length;
            if (tag.Value.StartsWith("<!--", StringComparison.Ordinal)) continue;
            var closing = tag.Groups[1].Value == "/";
            var name = tag.Groups[2].Value.ToLowerInvariant();
            if (skip is not null)
            {
                // A skipped element ends only at its own closing name. Everything inside, tags
                // included, is ignored until then.
                if (closing && name == skip) skip = null;
                continue;
            }
            var attributes = tag.Groups[3].Value;
            if (!closing && name is "script" or "style" or "template") { skip = name; continue; }
            // A block tag ends the item being captured. Text after a nested list opens therefore
            // does not join the outer item.
            if (BlockTags.Contains(name)) Finish();
            switch (name)
            {
                case "ol" when !closing:
                    // An ordered list counts from its start attribute when that parses as an
                    // integer, otherwise from 1. For example, start="3" numbers the items 3., 4.,
                    // 5.
                    lists.Push((true, StartAttr.Match(attributes) is { Success: true } st && int.TryParse(st.Groups[1].Value, out var n) ? n : 1));
                    break;
                case "ol" or "ul" or "menu" when closing:
                    if (lists.Count > 0) lists.Pop();
                    // After a list closes, any open capture is dropped. Text between the list's
                    // end and the next item is not added to any item.
                    capture = null;
                    break;
                case "ul" or "menu":
                    lists.Push((false, 0));
                    break;
                case "li" when !closing:
                    // An item outside any list still gets depth 1 and a bullet.
                    var depth = Math.Max(1, lists.Count);
                    string marker;
                    if (lists.Count > 0 && lists.Peek().Ordered)
                    {
                        // The stack holds value tuples, so the counter moves forward by popping
                        // the list and pushing it back with Next plus one.
                        var list = lists.Pop();
                        marker = list.Next + ".";
                        lists.Push((true, list.Next + 1));
                    }
                    else marker = depth switch { 1 => "•", 2 => "◦", _ => "▪" };
                    current = (marker, depth);
                    capture = new StringBuilder();
                    break;
                case "li":
                    if (closing) capture = null;
                    break;
            }
        }
        // Text after the last tag is still added when an item is open at the end.
        if (capture is not null && skip is null && position < html.Length) capture.Append(html, position, html.Length - position);
        Finish();
        return items;
    }

    /// <summary>The width a pasted text wraps at, or null when it needs none. A line longer than PasteLineChars text elements makes the text wrap at the width of its first PasteLineChars elements, or of its widest shorter line if that is wider. When the text runs past the room it takes the room, but no less than four font sizes. Only the first 500 lines are measured.</summary>
    public static double? PasteWrapWidth(string text, ShotStyle style, double fontSize, double? room)
    {
        double width = 0, wrapWidth = 0;
        var wrapped = false;
        // Lines are split on CRLF only. Only the first 500 lines are measured, which keeps a huge
        // paste from measuring every line.
        foreach (string line in text.Split("\r\n").Take(500))
        {
            var info = new StringInfo(line);
            // Length counts text elements, so a combined emoji or an accented letter counts as one
            // character toward PasteLineChars.
            if (info.LengthInTextElements > PasteLineChars)
            {
                wrapped = true;
                wrapWidth = Math.Max(wrapWidth, ShotPainter.Measure(info.SubstringByTextElements(0, PasteLineChars), style, fontSize).Width);
            }
            else if (line.Length > 0) width = Math.Max(width, ShotPainter.Measure(line, style, fontSize).Width);
        }
        // When any line wraps, a shorter line that measures wider than the wrap width still sets
        // the width.
        var measured = wrapped ? Math.Max(width, wrapWidth) : width;
        // The width is capped by the room but never below four font sizes. With room 300 and font
        // 12 the result is 300. With room 30 it is 48.
        if (room is { } limit && measured > limit) return Math.Max(limit, fontSize * 4);
        // Text whose lines all fit gets no fixed width, even when it is wider than the room
        // allows.
        return wrapped ? Math.Ceiling(measured) : null;
    }

    /// <summary>Where a new text's right edge may fall, in scene units: up to the screen's right edge less a margin, but no narrower than 40% of the screen. null with no measure of the canvas yet.</summary>
    private double? PasteRoom(double sceneX)
    {
        var screenWidth = _canvas.ActualWidth;
        if (screenWidth <= 0 || _canvas.Zoom <= 0) return null;
        var left = _canvas.ToScreen(new Vec2(sceneX, 0)).X;
        // Example: screen 1000 wide, text starting at screen x 900, zoom 2. That gives max(1000 -
        // 900 - 24, 400) / 2 = 200 scene units.
        return Math.Max(screenWidth - left - 24, screenWidth * 0.4) / _canvas.Zoom;
    }

    /// <summary>A paste into the text box inserts the clipboard text itself. When the box edits a free-width text and the pasted lines run long, the text takes a fixed width so the long lines wrap and no text is lost. A drag or drop into the box is left to the box.</summary>
    private void OnTextBoxPasting(object sender, DataObjectPastingEventArgs args)
    {
        if (args.IsDragDrop || sender is not TextBox box || TextIn(args.DataObject) is not { } text) return;
        // The default paste is cancelled and the text is inserted by hand, with the caret placed
        // right after it.
        args.CancelCommand();
        var at = box.SelectionStart;
        box.SelectedText = text;
        box.Select(at + text.Length, 0);
        // Only a free-width text that is being typed and is not bound to a container gets a wrap
        // width.
        if (_typing != box || _typingElement is not { ContainerId: null, FixedWidth: false } element) return;
        if (PasteWrapWidth(box.Text, element.Style, element.FontSize, PasteRoom(element.X)) is not { } width) return;
        // A new centred text keeps its centre. Its left edge moves by half the new width.
        var left = string.IsNullOrEmpty(element.Id) && element.Style.TextAlign == ShotTextAlign.Center ? element.X - width / 2 : element.X;
        // The element as it was before the paste is kept alongside the new one.
        _typingBeforePaste = element;
        _typingElement = element.WithFixedWidth(true) with { X = left, Width = width };
        RepositionText();
    }

    /// <summary>Pasted text on the canvas becomes a text element at the given point, in one history entry. Its size is the screen font size over the zoom, and long lines get a wrap width. The new element is selected, and the tool returns to select unless it is locked.</summary>
    private void PasteText(string text, Vec2 at)
    {
        if (Session is not { } session) return;
        var fontSize = FontSizeScreen / _canvas.Zoom;
        var element = new ShotElement { Kind = ShotKind.Text, Style = NewStyle(), FontSize = fontSize, Seed = Seeds.Next(1, int.MaxValue), Version = 1, X = at.X, Y = at.Y, Text = text };
        if (PasteWrapWidth(text, element.Style, fontSize, PasteRoom(at.X)) is { } width) element = element.WithFixedWidth(true) with { Width = width };
        element = SizedText(element, null);
        string? id = null;
        // The new id is read from inside the edit. If the edit never runs, id stays null and
        // nothing is selected.
        session.Do(scene => { var (next, ids) = AddDrawn(scene, element); id = ids[0]; return next; });
        if (id is null) return;
        if (!ToolLocked) Tool = ShotTool.Select;
        Select([id]);
        _canvas.InvalidateOverlay();
        // The line count in the notice uses the same CRLF split as the wrap measure.
        var lines = text.Split("\r\n").Length;
        Notice?.Invoke($"글자를 붙였습니다 · {lines}줄{(element.FixedWidth ? " · 긴 줄은 폭에 맞춰 꺾음(오른쪽 손잡이로 폭 조절)" : "")} · 두 번 눌러 고치기");
    }

    // ---------------------------------------------------------------
    // Points inside a line (point edit)
    // ---------------------------------------------------------------

    /// <summary>Whether the points of a line are being edited: the vertices show, a midpoint mark shows on each segment that is zoomed open enough, and Delete takes the chosen points out. It ends when the line is no longer the only thing selected.</summary>
    public bool IsEditingPoints => _pointEditId != null;
    public string? PointEditId => _pointEditId;
    public IReadOnlyCollection<int> SelectedPoints => _pointSelection;

    private ShotElement? PointEditElement =>
        _pointEditId is { } id && Session?.Scene.Find(id) is { } element ? element : null;

    /// <summary>Enter point editing on the line now selected, with no vertex chosen and the select tool on. False when not exactly one element is selected, it is locked or has no editable points, or it is an arrow and arrows were not asked for.</summary>
    public bool StartPointEdit(bool arrows = false)
    {
        if (SelectedElements is { Count: 1 } && SelectedElements[0] is { Locked: false } element && ShotPoints.CanEdit(element))
        {
            if (element.Kind == ShotKind.Arrow && !arrows) return false;
            EnterPointEdit(element);
            return true;
        }
        return false;
    }

    /// <summary>Enter point editing on this line: typed text and line drafts finish, the select tool comes on and the line alone is selected.</summary>
    private void EnterPointEdit(ShotElement element)
    {
        CommitText();
        FinishLinear();
        Tool = ShotTool.Select;
        Select([element.Id]);
        _pointEditId = element.Id;
        _pointSelection = ImmutableSortedSet<int>.Empty;
        Notice?.Invoke("점 고치기 · 점을 끌어 옮기기(Shift 15°) · 구간 가운데를 끌면 새 점 · Delete 로 고른 점 지우기 · Esc · Enter 로 나오기");
        _canvas.InvalidateOverlay();
        UpdateCursor();
    }

    public void EndPointEdit()
    {
        if (_pointEditId is null) return;
        _pointEditId = null;
        _pointSelection = ImmutableSortedSet<int>.Empty;
        _canvas.InvalidateOverlay();
        UpdateCursor();
    }

    public void SelectPoints(IEnumerable<int> indices)
    {
        if (PointEditElement is not { } element) return;
        // Indices outside the line's points are dropped, and duplicates collapse in the sorted
        // set.
        _pointSelection = ImmutableSortedSet.CreateRange(indices.Where(i => i >= 0 && i < element.Points.Length));
        _canvas.InvalidateOverlay();
    }

    /// <summary>Leave point editing when the line is gone, can no longer be edited, or is no longer the only thing selected. A chosen vertex that is no longer there leaves the choice.</summary>
    private void SyncPointEdit()
    {
        if (_pointEditId is not { } id) return;
        if (Session is not { } session || session.Scene.Find(id) is not { } element || !ShotPoints.CanEdit(element) || session.Selection.Count != 1 || !session.Selection.Contains(id))
        {
            EndPointEdit();
            return;
        }
        // The set is rebuilt only when some chosen index is past the end of the current points.
        if (_pointSelection.Any(i => i >= element.Points.Length)) _pointSelection = ImmutableSortedSet.CreateRange(_pointSelection.Where(i => i < element.Points.Length));
    }

    /// <summary>Replace the line and lay out its bound text in one history entry.</summary>
    private void ReplacePoints(ShotElement next, ShotCapture capture = ShotCapture.Immediately)
    {
        // The line goes in first, followed by its bound text laid out against it, so one Replace
        // records both.
        var all = new[] { next }.ToList();
        all.AddRange(LayoutBound(all));
        Session!.Do(scene => ShotEdits.Replace(scene, all), capture);
    }

    /// <summary>Move the chosen points by the given offset.</summary>
    public void MoveSelectedPoints(Vec2 by, ShotCapture capture = ShotCapture.Immediately)
    {
        if (PointEditElement is not { } element || _pointSelection.IsEmpty) return;
        ReplacePoints(ShotPoints.MovePoints(element, _pointSelection, by), capture);
    }

    /// <summary>Insert a point on the given segment and make it the chosen one.</summary>
    public bool InsertPoint(int segment)
    {
        if (PointEditElement is not { } element) return false;
        var (next, at) = ShotPoints.InsertPoint(element, segment);
        if (at < 0) return false;
        ReplacePoints(next);
        _pointSelection = ImmutableSortedSet.Create(at);
        _canvas.InvalidateOverlay();
        return true;
    }

    /// <summary>Delete: the chosen points go; nothing chosen, nothing goes. A line keeps at least two points.</summary>
    public void DeleteSelectedPoints()
    {
        if (PointEditElement is not { } element) return;
        if (_pointSelection.IsEmpty)
        {
            Notice?.Invoke("지울 점을 먼저 누르세요 · Shift+클릭으로 여럿");
            return;
        }
        var next = ShotPoints.RemovePoints(element, _pointSelection);
        // When RemovePoints keeps more points than were asked to go, the minimum point count held
        // some back, and the user is told so.
        if (next.Points.Length > element.Points.Length - _pointSelection.Count) Notice?.Invoke("선에는 점이 둘 이상 남아야 합니다");
        _pointSelection = ImmutableSortedSet<int>.Empty;
        // The same instance coming back means nothing changed, so no history entry is made.
        if (!ReferenceEquals(next, element)) ReplacePoints(next);
        _canvas.InvalidateOverlay();
    }

    private int? PointKnobAt(ShotElement element, Point screen)
    {
        int? hit = default;
        // The radius shrinks to each closer hit, so the nearest vertex within 9 pixels wins over
        // the first one found.
        double radius = HandleSize;
        var points = ShotGeometry.WorldPoints(element, true);
        for (var index = 0; index < points.Length; index++)
        {
            var distance = (_canvas.ToScreen(points[index]) - screen).Length;
            if (distance <= radius) { hit = index; radius = distance; }
        }
        return hit;
    }

    /// <summary>A marking on a segment shows where it spans at least 36 pixels on the screen, so the lines of a small drawing stay clean and a zoom brings the place to put a point to hand. Where a click on it counts follows the marking.</summary>
    private bool ShowsMidpoint(Vec2[] points, int segment) => (_canvas.ToScreen(points[segment + 1]) - _canvas.ToScreen(points[segment])).Length >= 36;

    private int? MidpointAt(ShotElement element, Point screen)
    {
        var points = ShotGeometry.WorldPoints(element, true);
        var midpoints = ShotPoints.Midpoints(element);
        for (var segment = 0; segment < midpoints.Length; segment++)
        {
            if (!ShowsMidpoint(points, segment)) continue;
            // A midpoint answers within 7 pixels, and only where its mark is shown.
            if ((_canvas.ToScreen(midpoints[segment]) - screen).Length <= MidpointSize) return segment;
        }
        return null;
    }

    /// <summary>A press on a point mark: a vertex is taken up -- Shift adds it to or removes it from the chosen set, a press on an unchosen one makes it the set -- and moves with the chosen ones; a midpoint inserts a point there. A press elsewhere ends point editing.</summary>
    private bool PressPoints(Vec2 at, Point screen)
    {
        if (PointEditElement is not { } element)
        {
            EndPointEdit();
            return false;
        }
        var add = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        if (PointKnobAt(element, screen) is { } index)
        {
            if (add && _pointSelection.Contains(index))
            {
                _pointSelection = _pointSelection.Remove(index);
                _canvas.InvalidateOverlay();
                return true;
            }
            // A plain press on a vertex that is already chosen keeps the whole set, so all chosen
            // points drag together.
            _pointSelection = add ? _pointSelection.Add(index) : _pointSelection.Contains(index) ? _pointSelection : [index];
            // The gesture takes a copy of the chosen indices and the grabbed vertex as they stand
            // at the press.
            Begin(new PointGesture { From = element, Indices = [.. _pointSelection], Grab = index }, at, screen);
            _canvas.InvalidateOverlay();
            return true;
        }
        if (MidpointAt(element, screen) is { } segment)
        {
            Begin(new PointGesture { From = element, InsertAfter = segment }, at, screen);
            return true;
        }
        EndPointEdit();
        return false;
    }

    private void PaintPointEdit(DrawingContext dc, ShotElement element)
    {
        var points = ShotGeometry.WorldPoints(element, true);
        var midpoints = ShotPoints.Midpoints(element);
        for (var segment = 0; segment < midpoints.Length; segment++)
            if (ShowsMidpoint(points, segment)) dc.DrawEllipse(MidpointFill, ThinPen, _canvas.ToScreen(midpoints[segment]), SnapMark, SnapMark);
        for (var index = 0; index < points.Length; index++)
            dc.DrawEllipse(_pointSelection.Contains(index) ? AccentBrush : Brushes.White, HandlePen, _canvas.ToScreen(points[index]), 4.5, 4.5);
    }

    private Cursor? PointEditCursor(Point screen) =>
        PointEditElement is { } element && (PointKnobAt(element, screen) is not null || MidpointAt(element, screen) is not null) ? Cursors.Cross : null;

    public ImmutableHashSet<string> Selection => Session?.Selection ?? [];

    public IReadOnlyList<ShotElement> SelectedElements
    {
        get
        {
            if (Session is not { } s) return [];
            var selected = new List<ShotElement>();
            // Elements come back in scene order, not in the order they were selected.
            selected.AddRange(s.Scene.Elements.Where(e => s.Selection.Contains(e.Id)));
            return selected;
        }
    }

    private void Select(IEnumerable<string> ids) => Session?.Select(ids);

    /// <summary>Select and remember that the selection is automatic, so that it can be released again later while it still stands. Manual selection never sets this and is never auto-deselected.</summary>
    private void SelectAuto(IEnumerable<string> ids) { Select(ids); _autoSelection = Session?.Selection; }

    private void ReleaseAutoSelection()
    {
        // An automatic selection is cleared only when it still stands unchanged. A selection the
        // user changed is left alone.
        if (_autoSelection is { } auto && Session is { } session && session.Selection.SetEquals(auto)) Select([]);
        _autoSelection = null;
    }

    /// <summary>The freedraw tools keep their just-drawn element selected; JustDrawn is true while that automatic selection still stands.</summary>
    private bool KeepsDrawing => _tool is ShotTool.Freedraw or ShotTool.Highlighter or ShotTool.Brush;
    /// <summary>
    /// True only for the freedraw tools, and only while the selection equals the one recorded
    /// automatically.
    /// </summary>
    private bool JustDrawn => KeepsDrawing && _autoSelection is { } auto && Session?.Selection.SetEquals(auto) == true;

    /// <summary>Call when an auto-selected element should stay selected: the selection is no longer treated as automatic.</summary>
    public void KeepSelection() => _autoSelection = null;

    /// <summary>Expand a hit to the pick target: a bare pick takes the outermost group, and with a group being edited the pick takes the group one level inside it, or the element itself when the edited group is the innermost. deep: the element alone.</summary>
    private IEnumerable<string> Expand(ShotElement e, bool deep = false)
    {
        string? group;
        if (deep || e.GroupIds.IsEmpty || Session is not { } session)
        {
            return [e.Id];
        }
        // GroupIds run from the innermost group to the outermost. Index ^1 is the outermost, and i
        // - 1 is one level inside the edited group.
        var i = _editingGroup is null ? -1 : e.GroupIds.IndexOf(_editingGroup);
        if (i < 0) group = e.GroupIds[^1];
        else group = i > 0 ? e.GroupIds[i - 1] : null;
        // A group pick takes every element in the scene that belongs to that group.
        return group is null ? [e.Id] : session.Scene.Elements.Where(x => x.GroupIds.Contains(group)).Select(x => x.Id);
    }

    private HashSet<string> WithBoundText(IEnumerable<string> ids)
    {
        var all = ids.ToHashSet();
        if (Session is { } session)
        {
            foreach (var e in session.Scene.Elements)
            {
                // Text bound to a container in the set joins it, one level deep.
                if (e.ContainerId is { } container && all.Contains(container)) all.Add(e.Id);
            }
        }
        return all;
    }

    private bool SelectedHitAt(Vec2 at)
    {
        if (Session is not { } session || session.Selection.IsEmpty) return false;
        foreach (var e in session.Scene.Elements)
        {
            if (session.Selection.Contains(e.Id) && ShotGeometry.Hit(e, at, Slack, true)) return true;
        }
        return false;
    }

    /// <summary>A press with the select tool: a handle starts a resize or rotate (with Alt, line endpoints are skipped), Alt over the selection moves a copy, Ctrl without Shift starts a rubber band that may pick deep, a press on empty canvas starts a rubber band (Shift keeps the selection, otherwise it and the edited group are dropped), Shift on an element adds its group or drops it on release when all of it is selected, and a plain press selects the group and moves it.</summary>
    private void PressSelect(Vec2 at, Point screen) => PressSelect(at, screen, Keyboard.Modifiers);

    private void PressSelect(Vec2 at, Point screen, ModifierKeys mods)
    {
        var session = Session!;
        // Any press with the select tool makes the current selection manual.
        _autoSelection = null;
        var shift = mods.HasFlag(ModifierKeys.Shift);
        var alt = mods.HasFlag(ModifierKeys.Alt);
        var cmd = mods.HasFlag(ModifierKeys.Control);
        // With Alt held, line endpoints do not grab, so Alt over a line's point can move a copy
        // instead.
        if (HandleAt(screen) is { } handleHit && (!alt || handleHit.Kind != HandleKind.Endpoint))
        {
            BeginHandle(handleHit, at, screen);
            return;
        }
        if (alt && !cmd && SelectedHitAt(at))
        {
            BeginMove(at, screen, true);
            return;
        }
        // The current selection is passed into the hit test along with the slack.
        var hit = _canvas.HitTop(session.Scene, at, Slack, session.Selection);
        if (cmd && !shift)
        {
            // Ctrl with no Shift always starts a fresh rubber band. The element under the press is
            // offered for a deep pick.
            Begin(new MarqueeGesture { Additive = false, DeepPick = hit?.Id }, at, screen);
            return;
        }
        if (hit is null)
        {
            if (!shift)
            {
                Select([]);
                _editingGroup = null;
            }
            Begin(new MarqueeGesture { Additive = shift, Base = shift ? session.Selection : [] }, at, screen);
            return;
        }
        var members = Expand(hit).ToList();
        string[]? deselectOnRelease = null;
        if (shift)
        {
            // When the whole group is already selected, Shift drops it on release rather than on
            // press, so a Shift drag can still move it.
            if (members.All(session.Selection.Contains)) deselectOnRelease = [.. members];
            else Select(session.Selection.Union(members));
        }
        else if (!session.Selection.Contains(hit.Id)) Select(members);
        BeginMove(at, screen, alt, deselectOnRelease);
    }

    private void BeginMove(Vec2 at, Point screen, bool? alt = null, string[]? deselectOnRelease = null) =>
        Begin(new MoveGesture { Duplicate = alt ?? Keyboard.Modifiers.HasFlag(ModifierKeys.Alt), DeselectOnRelease = deselectOnRelease }, at, screen);

    /// <summary>Alt pressed with a tool that does not use Alt itself moves a copy of the selection when the press is over it. With the select or lasso tool over an area that can be copied, the area is copied instead. Nothing happens while typing, editing points or cropping, or right after a freedraw stroke.</summary>
    private bool PressAltCopy(Vec2 at, Point screen)
    {
        if (_typing is not null || _pointEditId is not null || _cropId is not null) return false;
        if (_tool is ShotTool.Select or ShotTool.Lasso && AreaCopyHit(at))
        {
            Begin(new MoveGesture { AreaCopy = true }, at, screen);
            return true;
        }
        // These tools return false here and move no copy.
        if (_tool is ShotTool.Select or ShotTool.Rectangle or ShotTool.Diamond or ShotTool.Ellipse or ShotTool.Text or ShotTool.Eraser or ShotTool.Mosaic or ShotTool.Crop or ShotTool.Bucket or ShotTool.Eyedropper)
        {
            return false;
        }
        // Right after a freedraw stroke, Alt does not copy the stroke that was just drawn.
        if (JustDrawn || !SelectedHitAt(at)) return false;
        BeginMove(at, screen, true);
        return true;
    }

    private (Box Box, double Angle, ShotElement? Single)? Frame()
    {
        // Text bound to a container is left out of the frame.
        var all = SelectedElements.Where(e => e.ContainerId == null).ToList();
        if (all.Count == 0) return null;
        if (all.Count == 1) return (ShotGeometry.Bounds(all[0]), all[0].Angle, all[0]);
        // Several elements share one unrotated frame around all of them.
        return (ShotGeometry.CommonBounds(all), 0, null);
    }

    /// <summary>Two-point lines and arrows show end knobs only instead of box corners.</summary>
    private static bool UsesEndpoints(ShotElement e) =>
        e.IsLinear && e.Kind is ShotKind.Line or ShotKind.Arrow && e.Points.Length == 2;

    private Point Screen(Vec2 scenePoint, Box box, double angle) => _canvas.ToScreen(scenePoint.Rotate(box.Center, angle));

    private HandleHit? HandleAt(Point screen)
    {
        if (_typing is not null || _pointEditId is not null || Frame() is not { } f) return null;
        var (box, angle, single) = f;
        if (single is { Locked: true }) return null;
        // An editable line answers at its points first.
        if (single is not null && ShotPoints.CanEdit(single))
        {
            var points = ShotGeometry.WorldPoints(single, true);
            for (var index = 0; index < points.Length; index++)
            {
                // An endpoint hit carries the point's index. Its handle value is only a
                // placeholder.
                if ((_canvas.ToScreen(points[index]) - screen).Length <= HandleSize) return new HandleHit(HandleKind.Endpoint, ShotHandle.TopLeft, index);
            }
            // A two-point line or arrow gets no box handles beyond its end knobs.
            if (UsesEndpoints(single)) return null;
        }
        var corners = box.Corners();
        var cornerHandles = new[] { ShotHandle.TopLeft, ShotHandle.TopRight, ShotHandle.BottomRight, ShotHandle.BottomLeft };
        // The rotate knob is tested before the corners, so it wins where the two overlap.
        if ((RotatePoint(box, angle) - screen).Length <= HandleSize) return new HandleHit(HandleKind.Rotate, ShotHandle.TopLeft, 0);
        for (var i = 0; i < 4; i++)
        {
            if ((Screen(corners[i], box, angle) - screen).Length <= HandleSize) return new HandleHit(HandleKind.Corner, cornerHandles[i], 0);
        }
        // Edge handles exist only for a single element and answer within 4 pixels of a rotated
        // edge.
        if (single is not null)
        {
            var edgeHandles = new[] { ShotHandle.Top, ShotHandle.Right, ShotHandle.Bottom, ShotHandle.Left };
            for (var i = 0; i < 4; i++)
            {
                var a = Screen(corners[i], box, angle);
                var b = Screen(corners[(i + 1) % 4], box, angle);
                if (Vec2.DistanceToSegment(new Vec2(screen.X, screen.Y), new Vec2(a.X, a.Y), new Vec2(b.X, b.Y)) <= EdgeGrab)
                {
                    return new HandleHit(HandleKind.Edge, edgeHandles[i], 0);
                }
            }
        }
        return null;
    }
}
