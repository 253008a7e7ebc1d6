/*
 * Adds mouse and keyboard selection to a ListBox through an attached Enable flag. Turning the flag
 * on hooks tunnelling press, key and context handlers and bubbling move and release handlers, and
 * each box gets its own BoxState, kept in a weak table. A press on a row's text block records an
 * anchor item and character, and dragging to another row turns that into a range stored as item
 * references, repainted onto whichever rows are realized. A press elsewhere anchors a row drag
 * that rewrites SelectedItems. Ctrl+C, Meta+C and the right-click Copy take, in order, the range,
 * one block's characters or the selected rows, and write the text through CopyAsync.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using J2534RamLogger.Avalonia.Services;

namespace J2534RamLogger.Avalonia.Views;

/// <summary>
/// Mouse selection plus Ctrl+A / Ctrl+C for the log boxes.
///
/// A press on a row's text block starts a character selection, and dragging carries
/// it across rows as a range; Shift+click extends the range from the last anchor.
/// A press outside a text block drags a plain row selection instead.
/// </summary>
public static class LogDragSelect
{
    /// <summary>
    /// Setting this to true on a ListBox wires the handlers; any other value, including a change
    /// back to false, unhooks them through the static constructor's change listener.
    /// </summary>
    public static readonly AttachedProperty<bool> EnableProperty =
        AvaloniaProperty.RegisterAttached<ListBox, bool>("Enable", typeof(LogDragSelect));

    /// <summary>True while the box shows newest first; handed to the copy text joiner.</summary>
    public static readonly AttachedProperty<bool> NewestFirstProperty =
        AvaloniaProperty.RegisterAttached<ListBox, bool>("NewestFirst", typeof(LogDragSelect), defaultValue: true);

    /// <summary>
    /// Every handler reaches this through St, so all events on one box share one instance. Rows are
    /// held as item objects rather than indexes, so a range keeps pointing at the same log lines
    /// when items shift; RowOf turns them back into indexes and gives -1 once an item has left the
    /// list.
    /// </summary>
    private sealed class BoxState
    {
        public SelectableTextBlock? Block;       // the row block holding a character selection, if any
        public string? Text;                     // its text when that selection was made (stale check)
        public string? Saved;                    // chars that were selected when a right-click arrived
        public int SelStart;                     // the selection, restored if the menu reopened it away
        public int SelEnd;
        public object? AnchorItem;                // character-range anchor: the row the press went down on
        public int AnchorChar;                    //                          and the character in it
        public bool Dragging;                     // a character-range drag is in progress
        public bool HasRange;                     // a character range across rows is held
        public object? RangeA;                    // its two ends, as they were pressed, rows plus chars
        public object? RangeB;
        public int CharA;
        public int CharB;
        /// <summary>
        /// Unlike the range ends this is an index; it is set only by an unmodified press outside a
        /// block and reset to -1 on release or when a move finds the left button up.
        /// </summary>
        public int RowAnchor = -1;                // the row a row-range drag started on; -1 when none
    }

    /// <summary>
    /// Weakly keyed, so the state held here does not keep a removed ListBox alive; GetOrCreateValue
    /// makes an empty BoxState on first access, so St never returns null.
    /// </summary>
    private static readonly ConditionalWeakTable<ListBox, BoxState> States = new();
    private static BoxState St(ListBox box) => States.GetOrCreateValue(box);

    public static void SetEnable(ListBox o, bool v) => o.SetValue(EnableProperty, v);
    public static bool GetEnable(ListBox o) => o.GetValue(EnableProperty);
    public static void SetNewestFirst(ListBox o, bool v) => o.SetValue(NewestFirstProperty, v);
    public static bool GetNewestFirst(ListBox o) => o.GetValue(NewestFirstProperty);

    /// <summary>
    /// Registers one class-wide listener on Enable that covers every ListBox.
    /// </summary>
    static LogDragSelect()
    {
        EnableProperty.Changed.AddClassHandler<ListBox>((box, e) =>
        {
            // Only a true value attaches; false or null goes to Detach.
            if (e.NewValue is bool on && on) Attach(box);
            else Detach(box);
        });
    }

    private static void Attach(ListBox box)
    {
        // Detaching first keeps a repeated true from adding each handler twice.
        Detach(box);
        // Press, key and context handlers tunnel so they run before the ListBox and its items
        // react to the same event; move and release bubble.
        box.AddHandler(InputElement.PointerPressedEvent, OnPressed, RoutingStrategies.Tunnel);
        box.AddHandler(InputElement.PointerMovedEvent, OnMoved, RoutingStrategies.Bubble);
        box.AddHandler(InputElement.PointerReleasedEvent, OnReleased, RoutingStrategies.Bubble);
        box.AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        box.AddHandler(InputElement.ContextRequestedEvent, OnContextRequested, RoutingStrategies.Tunnel);
        box.ContainerPrepared += OnContainerPrepared;
    }

    private static void Detach(ListBox box)
    {
        box.RemoveHandler(InputElement.PointerPressedEvent, OnPressed);
        box.RemoveHandler(InputElement.PointerMovedEvent, OnMoved);
        box.RemoveHandler(InputElement.PointerReleasedEvent, OnReleased);
        box.RemoveHandler(InputElement.KeyDownEvent, OnKeyDown);
        box.RemoveHandler(InputElement.ContextRequestedEvent, OnContextRequested);
        box.ContainerPrepared -= OnContainerPrepared;
    }

    // --- Which row and where inside it ---------------------------------------

    /// <summary>The first selectable text block inside a row container.</summary>
    private static SelectableTextBlock? BlockIn(Control? container)
        => container?.GetVisualDescendants().OfType<SelectableTextBlock>().FirstOrDefault();

    /// <summary>
    /// A negative row, as IndexAt returns over empty space, gives null without asking for a
    /// container; a row without a realized container also ends in null through BlockIn.
    /// </summary>
    private static SelectableTextBlock? BlockOf(ListBox box, int row)
        => row >= 0 ? BlockIn(box.ContainerFromIndex(row)) : null;

    /// <summary>The row under the pointer, found by hit-testing and falling back to the
    /// event source; -1 when the pointer is over no row.</summary>
    private static int IndexAt(ListBox box, PointerEventArgs e)
    {
        var pt = e.GetPosition(box);
        // Hit-testing comes first: of the visuals under the point, the first that sits in a
        // ListBoxItem, the item itself included, decides the row.
        var over = box.GetVisualsAt(pt).OfType<Visual>()
            .Select(v => v.FindAncestorOfType<ListBoxItem>(true))
            .FirstOrDefault(x => x is not null);
        // When no hit lands in an item, the item around the event source is used instead.
        over ??= (e.Source as Visual)?.FindAncestorOfType<ListBoxItem>(true);
        return over is null ? -1 : box.IndexFromContainer(over);
    }

    /// <summary>A point in the list mapped onto the character offset it falls at in a row's
    /// block, clamped to its text - so the character where a drag starts or ends.</summary>
    internal static int CharAt(ListBox box, SelectableTextBlock tb, Point inBox)
    {
        // The box point is mapped into the block's own coordinates; null means they share no
        // visual tree, and the offset falls back to 0.
        var p = box.TranslatePoint(inBox, tb);
        if (p is null) return 0;
        var start = new Point(tb.Padding.Left, tb.Padding.Top);
        // Subtracting the padding puts the point in the text layout's coordinates, which begin
        // inside the padding.
        var local = p.Value - start;
        var n = tb.Text?.Length ?? 0;
        try
        {
            // A hit on the trailing half of a character counts as after it: the right half of the
            // third character gives TextPosition 2 plus 1, offset 3. The clamp keeps the result
            // within 0..length, so a point past the end of a 10-character line yields 10.
            var hit = tb.TextLayout.HitTestPoint(local);
            return Math.Max(0, Math.Min(n, hit.TextPosition + (hit.IsTrailing ? 1 : 0)));
        }
        catch
        {
            // Any layout failure gives offset 0 rather than breaking the press or move that asked.
            return 0;
        }
    }

    /// <summary>True when a realized row holds a selectable text block.</summary>
    private static bool IsTextMode(ListBox box)
        => box.GetRealizedContainers().Any(c => BlockIn(c) is not null);

    /// <summary>Where an item sits now, or -1.</summary>
    private static int RowOf(ListBox box, object? item)
        => item is null ? -1 : box.Items!.IndexOf(item);

    /// <summary>The two ends of the range, top-most first: rows, and characters in them.</summary>
    private static bool RangeEnds(ListBox box, out int r1, out int c1, out int r2, out int c2)
    {
        // Outputs are zeroed so callers get defined values even when false is returned.
        r1 = c1 = r2 = c2 = 0;
        var st = St(box);
        if (!st.HasRange) return false;
        var a = RowOf(box, st.RangeA);
        var b = RowOf(box, st.RangeB);
        // An end whose item has left the list means no range is reported, though HasRange stays
        // set.
        if (a < 0 || b < 0) return false;
        // The ends swap when A lies below B, or on the same row with a later character: A at row 5
        // char 2 and B at row 3 char 7 give r1 3, c1 7, r2 5, c2 2.
        var flipped = a > b || (a == b && st.CharA > st.CharB);
        r1 = flipped ? b : a;
        c1 = flipped ? st.CharB : st.CharA;
        r2 = flipped ? a : b;
        c2 = flipped ? st.CharA : st.CharB;
        return true;
    }

    /// <summary>Paints - or clears - each realized row's part of the range: an end row
    /// is cut at its picked character, one between the ends takes its whole text, and
    /// rows outside hold none.</summary>
    private static void ApplyRange(ListBox box)
    {
        var any = RangeEnds(box, out var r1, out var c1, out var r2, out var c2);
        // Only realized rows can be painted; rows realized later are repainted through
        // OnContainerPrepared.
        foreach (var c in box.GetRealizedContainers())
        {
            var tb = BlockIn(c);
            if (tb is null) continue;
            var i = box.IndexFromContainer(c);
            try
            {
                // With no range held, any is false and every realized block is cleared.
                if (!any || i < r1 || i > r2) { tb.ClearSelection(); continue; }
                var n = tb.Text?.Length ?? 0;
                // For a range from row 2 char 4 to row 4 char 3, row 2 selects from 4 to its end,
                // row 3 all its text, row 4 from 0 to 3; a one-row range applies both cuts to the
                // same row.
                var from = i == r1 ? c1 : 0;
                var to = i == r2 ? c2 : n;
                // Clamping keeps a stored character within the block's text even when the stored
                // value exceeds its current length.
                from = Math.Max(0, Math.Min(n, from));
                to = Math.Max(0, Math.Min(n, to));
                tb.SelectionStart = from;
                tb.SelectionEnd = to;
            }
            catch { }
        }
    }

    /// <summary>
    /// Replaces both ends and repaints at once; the anchor and single-block fields are left
    /// untouched.
    /// </summary>
    private static void SetRange(ListBox box, object itemA, int charA, object itemB, int charB)
    {
        var st = St(box);
        st.HasRange = true;
        st.RangeA = itemA;
        st.CharA = charA;
        st.RangeB = itemB;
        st.CharB = charB;
        ApplyRange(box);
    }

    private static void ClearRange(ListBox box)
    {
        var st = St(box);
        var was = st.HasRange;
        st.HasRange = false;
        st.RangeA = st.RangeB = null;
        // Repainting only when a range was held avoids walking the realized rows on presses that
        // had nothing to clear.
        if (was) ApplyRange(box);
    }

    /// <summary>The range as copyable text: each row's text from the first end to the
    /// last, the end rows cut at their characters, joined in the box's order.</summary>
    private static string RangeText(ListBox box)
    {
        if (!RangeEnds(box, out var r1, out var c1, out var r2, out var c2)) return "";
        // Text comes from the items rather than the blocks, so rows scrolled out of view still
        // contribute.
        var parts = new List<string>(r2 - r1 + 1);
        for (int i = r1; i <= r2; i++)
            parts.Add(LogCopyText.TextOf(box.Items![i]!));
        // The end characters are passed as positions in the first and last collected parts, index
        // 0 and Count-1, along with the box's order flag.
        return LogCopyText.JoinRange(parts, 0, c1, parts.Count - 1, c2, GetNewestFirst(box));
    }

    // --- Rows come and go; the range must follow them ------------------------

    /// <summary>Freshly realized rows start with nothing selected; while a range is held
    /// it is repainted once the current pass has run.</summary>
    private static void OnContainerPrepared(object? sender, ContainerPreparedEventArgs e)
    {
        if (sender is not ListBox box) return;
        // A container can be prepared for a different item than it last showed, so its block is
        // cleared first and only range painting can select text in it.
        try { BlockIn(e.Container)?.ClearSelection(); } catch { }
        // The repaint is posted at Background priority so it runs after the current pass rather
        // than while the container is still being prepared.
        if (St(box).HasRange)
            Dispatcher.UIThread.Post(() => ApplyRange(box), DispatcherPriority.Background);
    }

    // --- Character selection inside one row ----------------------------------

    private static string SelectedChars(ListBox box)
    {
        var st = St(box);
        var tb = st.Block;
        // Gives nothing when no block is recorded, the block has left the visual tree, or its text
        // differs from the snapshot, so a container showing another row never supplies the old
        // row's characters.
        if (tb is null || !tb.IsAttachedToVisualTree() || !string.Equals(tb.Text, st.Text, StringComparison.Ordinal))
            return "";
        try { return tb.SelectedText ?? ""; }
        catch { return ""; }
    }

    /// <summary>
    /// Clears the block's visible selection and forgets it; the anchor fields are left alone, which
    /// Shift+click relies on.
    /// </summary>
    private static void ClearChars(ListBox box)
    {
        var st = St(box);
        try { st.Block?.ClearSelection(); } catch { }
        st.Block = null;
        st.Text = null;
    }

    /// <summary>
    /// Called on a right press: the characters and their offsets are kept only when the pressed
    /// block is the one holding the selection.
    /// </summary>
    private static void RememberChars(ListBox box, SelectableTextBlock? pressedOn)
    {
        var st = St(box);
        // Cleared first so an older remembered text never survives a new right press.
        st.Saved = null;
        if (pressedOn is null || st.Block != pressedOn) return;
        var chars = SelectedChars(box);
        if (chars.Length == 0) return;
        st.Saved = chars;
        st.SelStart = pressedOn.SelectionStart;
        st.SelEnd = pressedOn.SelectionEnd;
    }

    /// <summary>Collapse everything selectable - rows and characters - clearing the
    /// list selection as well, so a fresh press starts clean.</summary>
    private static void DropAll(ListBox box)
    {
        // The anchor and RowAnchor are not reset here; OnPressed sets them afterwards where
        // needed.
        var st = St(box);
        ClearRange(box);
        ClearChars(box);
        st.Saved = null;
        box.SelectedItems?.Clear();
    }

    /// <summary>What Ctrl+C would copy right now: the range, else the selected
    /// characters, else the selected rows.</summary>
    public static string CopyText(ListBox box)
    {
        // Each source yields an empty string when it has nothing, so an empty result means nothing
        // is selected anywhere.
        var r = RangeText(box);
        if (r.Length > 0) return r;
        var s = SelectedChars(box);
        return s.Length > 0 ? s : SelectedText(box);
    }

    /// <summary>Ctrl+A selects everything, Ctrl+C copies. Command (Meta) counts as Ctrl,
    /// since on macOS Avalonia reports the chord as Meta+C.</summary>
    private static async void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (sender is not ListBox box) return;
        var mod = e.KeyModifiers;
        if (!mod.HasFlag(KeyModifiers.Control) && !mod.HasFlag(KeyModifiers.Meta)) return;

        if (e.Key == Key.A)
        {
            SelectEverything(box);
            e.Handled = true;
            return;
        }
        if (e.Key != Key.C) return;
        var text = CopyText(box);
        // With nothing to copy the key is left unhandled for other handlers.
        if (text.Length == 0) return;
        e.Handled = true;
        await CopyAsync(box, text);
    }

    /// <summary>Ctrl+A: everything the box holds becomes the range, from the first
    /// item's first character to after the last item's last character.</summary>
    private static void SelectEverything(ListBox box)
    {
        // Text mode is judged from realized rows only; with a template holding no
        // SelectableTextBlock, Ctrl+A uses the ListBox's own SelectAll.
        if (!IsTextMode(box))
        {
            // No text rows: fall back to the list's own selection.
            ClearChars(box);
            box.SelectAll();
            return;
        }
        var items = box.Items;
        if (items is null || items.Count == 0) return;
        // Cleared first so no earlier character selection or row highlight stays beside the new
        // range.
        DropAll(box);
        var first = items[0]!;
        var last = items[items.Count - 1]!;
        // The end character is the length of the last item's copy text, so the last row is taken
        // to its end; ApplyRange clamps it to the block's own length when painting.
        SetRange(box, first, 0, last, LogCopyText.TextOf(last).Length);
    }

    // --- Mouse ---------------------------------------------------------------

    private static void OnPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not ListBox box) return;
        var pp = e.GetCurrentPoint(box).Properties;
        var st = St(box);
        var row = IndexAt(box, e);
        // Row and block are resolved before the button is checked, since both right and left
        // presses use them.
        var tb = BlockOf(box, row);

        if (!pp.IsLeftButtonPressed)
        {
            // Right-click on a row block: remember its selected characters for the
            // menu's Copy, and drop the row highlight the press leaves behind.
            if (pp.IsRightButtonPressed && tb is not null)
            {
                RememberChars(box, tb);
                // Posted at Input priority so it runs after the ListBox's own handling of the
                // press, clearing the row highlight that handling leaves.
                Dispatcher.UIThread.Post(() => box.SelectedItems?.Clear(), DispatcherPriority.Input);
            }
            // Middle presses, and right presses away from a block, change nothing.
            return;
        }

        if (tb is not null && row >= 0)
        {
            // A press on a row block is character selection: Shift+click extends
            // from the anchor, a plain press starts a fresh one that a drag grows.
            // Neither leaves a row highlight behind.
            var pressedItem = box.Items![row]!;
            // The press's character within the block.
            var charOfPress = CharAt(box, tb, e.GetPosition(box));
            // Shift extends only when an anchor exists and its item is still in the list;
            // otherwise the press falls through and starts a fresh selection.
            if (e.KeyModifiers.HasFlag(KeyModifiers.Shift) && st.AnchorItem is not null && RowOf(box, st.AnchorItem) >= 0)
            {
                // Shift+click extends the selection from the current anchor to the
                // point pressed - like dragging from there - rather than starting a
                // new one.
                ClearChars(box);
                box.SelectedItems?.Clear();
                // The anchor itself does not move, so repeated Shift+clicks each span from the
                // same start.
                SetRange(box, st.AnchorItem, st.AnchorChar, pressedItem, charOfPress);
                st.Dragging = false;
                // Handled keeps the ListBox from turning the Shift+click into its own row range.
                e.Handled = true;
                return;
            }

            DropAll(box);
            // Block and Text mark this block as the selection holder; the text snapshot is what
            // SelectedChars and ContextCopyText compare against later.
            st.Block = tb;
            st.Text = tb.Text;
            st.AnchorItem = pressedItem;         // the range grows from here
            st.AnchorChar = charOfPress;
            st.Dragging = true;            // a move turns it into a range or a char drag
            Dispatcher.UIThread.Post(() =>
            {
                // By the time this runs the ListBox has handled the press; the highlight is
                // cleared unless neither a drag from this press is running nor this block still
                // holds the selection.
                if (st.Dragging || ReferenceEquals(st.Block, tb))
                    box.SelectedItems?.Clear();  // the press's visual selection belongs to
            }, DispatcherPriority.Input);     // the press alone, whichever drag follows
            return;
        }

        // Every press outside a block drops all selection, modified presses included.
        DropAll(box);
        // A press outside a row block clears everything; without modifiers it
        // anchors a row-range drag on the row pressed.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift)
            || e.KeyModifiers.HasFlag(KeyModifiers.Control)
            || e.KeyModifiers.HasFlag(KeyModifiers.Meta))
        {
            // Shift, Ctrl and Meta presses here are left unhandled for the ListBox and anchor no
            // drag.
            return;
        }
        // Empty space below the rows anchors nothing.
        if (row < 0)
            return;
        st.RowAnchor = row;
    }

    private static void OnMoved(object? sender, PointerEventArgs e)
    {
        if (sender is not ListBox box) return;
        var st = St(box);
        var pp = e.GetCurrentPoint(box).Properties;

        if (st.Dragging && st.AnchorItem is not null)
        {
            // Character-range drag: from the character the press went down on to
            // the character under the cursor - across rows, or across characters
            // when both are on the same row.
            if (!pp.IsLeftButtonPressed)
            {
                // With the left button up the drag is over, even when no release reached the box.
                st.Dragging = false;
                return;
            }
            var over = IndexAt(box, e);
            // Moves over empty space, while the anchor item is gone, or over a row without a block
            // keep the current selection as it is.
            if (over < 0) return;
            var a = RowOf(box, st.AnchorItem);
            if (a < 0) return;
            var overTb = BlockOf(box, over);
            if (overTb is null) return;
            var overChar = CharAt(box, overTb, e.GetPosition(box));
            if (over == a)
            {
                // Back over the first row: the drag is within one block again.
                if (st.HasRange) ClearRange(box);
                try
                {
                    overTb.SelectionStart = st.AnchorChar;
                    overTb.SelectionEnd = overChar;
                }
                catch { }
            }
            else
            {
                // RangeEnds settles the order itself - whichever way round
                // the two ends are, the copy comes out start-to-end.
                SetRange(box, st.AnchorItem, st.AnchorChar, box.Items![over]!, overChar);
                // Handled keeps the list from changing its own selection.
                e.Handled = true;      // keep the list from changing its own selection
            }
            return;
        }

        if (st.RowAnchor < 0) return;
        if (!pp.IsLeftButtonPressed)
        {
            st.RowAnchor = -1;
            return;
        }
        var row = IndexAt(box, e);
        if (row < 0) return;
        // Anchor 7 with the pointer on row 4 gives rows 4 through 7; the direction of the drag
        // does not matter.
        var first = st.RowAnchor < row ? st.RowAnchor : row;
        var last = st.RowAnchor < row ? row : st.RowAnchor;

        var items = box.Items;
        if (items is null) return;
        var picked = new List<object>();
        // The Count check keeps the loop inside the list if it has shrunk since the anchor was
        // set.
        for (int i = first; i <= last && i < items.Count; i++)
            picked.Add(items[i]!);

        var sel = box.SelectedItems;
        if (sel is null) return;
        // When SelectedItems already holds exactly these items in this order nothing is rewritten,
        // so moves within one row do not clear and re-add the selection on every pointer event.
        if (sel.Count == picked.Count)
        {
            bool same = true;
            for (int i = 0; i < picked.Count; i++)
                if (!Equals(sel[i], picked[i])) { same = false; break; }
            if (same) return;
        }
        // Rebuilt in index order, first to last.
        sel.Clear();
        foreach (var r in picked)
            sel.Add(r);
        e.Handled = true;
    }

    private static void OnReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (sender is not ListBox box) return;
        var st = St(box);
        // Both drag kinds end on release; the range, block selection and anchor are kept, so a
        // later Shift+click can still extend from the anchor.
        st.Dragging = false;
        st.RowAnchor = -1;
        // The selection stays - it may be the copy target - until the next press.
    }

    /// <summary>Opens a Copy menu on a row's text block. The character selection the
    /// right press may have collapsed is put back, now and once more after the press's
    /// own changes have run, and Copy takes what ContextCopyText picks.</summary>
    private static void OnContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (sender is not ListBox box) return;
        // Only requests from inside a selectable text block get this menu; others are left to the
        // ListBox.
        if (e.Source is not Visual v || v.FindAncestorOfType<SelectableTextBlock>(true) is not SelectableTextBlock tb) return;
        e.Handled = true;
        var st = St(box);
        // Whether this block's remembered characters still apply is decided before ContextCopyText
        // consumes Saved.
        bool remembered = ReferenceEquals(st.Block, tb)
            && string.Equals(tb.Text, st.Text, StringComparison.Ordinal)
            && !string.IsNullOrEmpty(st.Saved);
        // Copied into locals so the posted restore uses these offsets even if a later press
        // rewrites the state.
        int selStart = st.SelStart, selEnd = st.SelEnd;

        // The text is fixed when the menu opens, so Copy takes what was selected at that moment
        // even if the selection changes while the menu is open.
        var toCopy = ContextCopyText(box, tb);
        void RestoreSelection()
        {
            try
            {
                // A held range is repainted as a whole instead of restoring single-block offsets.
                if (st.HasRange) { ApplyRange(box); return; }
                // Offsets are put back only when the block shows no selection now, so a selection
                // still in place is not overwritten.
                if (remembered && tb.IsAttachedToVisualTree()
                    && (tb.SelectedText ?? "").Length == 0)
                {
                    tb.SelectionStart = selStart;
                    tb.SelectionEnd = selEnd;
                }
            }
            catch { }
        }
        RestoreSelection();
        // Run once now and again at Background priority, after the pending press handling that can
        // collapse the selection.
        Dispatcher.UIThread.Post(RestoreSelection, DispatcherPriority.Background);

        // Copy is disabled when there is nothing to copy; the gesture only labels the item, and
        // Ctrl+C itself is handled by OnKeyDown.
        var copyItem = new MenuItem { Header = "Copy", InputGesture = new KeyGesture(Key.C, KeyModifiers.Control), IsEnabled = toCopy.Length > 0 };
        copyItem.Click += async (_, _) => await CopyAsync(box, toCopy);
        // A fresh menu is built for every request and opened on the block.
        new ContextMenu { ItemsSource = new List<object> { copyItem } }.Open(tb);
    }

    /// <summary>What a copy should take: the character range if the selection is
    /// still there, else the characters the right-press remembered, else the
    /// clicked row(s) - matching what the context menu offers.</summary>
    internal static string ContextCopyText(ListBox box, SelectableTextBlock tb)
    {
        var st = St(box);
        // Saved counts only if it belongs to this block and the block's text is unchanged since
        // the selection was made.
        string saved = ReferenceEquals(st.Block, tb)
            && string.Equals(tb.Text, st.Text, StringComparison.Ordinal) ? st.Saved ?? "" : "";
        st.Saved = null;      // consumed either way
        var r = RangeText(box);
        if (r.Length > 0) return r;
        var live = SelectedChars(box);
        if (live.Length == 0) live = saved;   // fallback only - live is always fresher
        if (live.Length > 0) return live;
        // Rows are the last choice, and only when SelectedItems is non-empty.
        return (box.SelectedItems?.Count ?? 0) > 0 ? SelectedText(box) : "";
    }

    /// <summary>The selected rows, as written.</summary>
    public static string SelectedText(ListBox box)
    {
        var sel = box.SelectedItems;
        var items = box.Items;
        if (sel is null || sel.Count == 0 || items is null) return "";
        var pairs = new List<(int, string)>();
        foreach (var o in sel)
            pairs.Add((items.IndexOf(o!), LogCopyText.TextOf(o!)));
        return LogCopyText.Join(pairs, GetNewestFirst(box));
    }

    private static async Task CopyAsync(ListBox box, string text)
    {
        try
        {
            // Without a top level or clipboard, as when the box is not in a window, nothing is
            // copied.
            var clip = TopLevel.GetTopLevel(box)?.Clipboard;
            if (clip is not null) await clip.SetTextAsync(text);
        }
        catch
        {
            // Clipboard unavailable (headless, no focus): copying quietly does nothing
        }
    }
}
