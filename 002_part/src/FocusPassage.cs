/*
 * The read-only lesson text of the focus view. Feedback is kept per grapheme cluster, so a vowel
 * sign or a conjunct is judged and coloured as one cell. The text colours are the RichTextBox's own
 * character colours; the back fills are kept here per character and painted by the passage after
 * each WM_PAINT, together with the underline below the next cell and the optional dashed marks
 * under wrong cells, because a RichTextBox has no OnPaint and Mono does not draw back colours.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

class FocusPassage : RichTextBox {
    /// <summary>One grapheme cluster of the target: its UTF-16 range and how the typed text meets it.</summary>
    public class Cell { public int Start, Length; public bool Attempted, Complete, Correct, Space; public Rectangle Bounds; }
    string typed = "", model = "";
    Color[] fills = new Color[0];
    bool marks, formatting;
    int spacing = 20;

    /// <summary>A half-typed cell is correct while the target starts with what was typed, so "ক" for "কা" is not wrong.</summary>
    public static IEnumerable<Cell> FeedbackCells(string target, string typed) {
        int start = 0; typed = typed ?? "";
        foreach (string g in TypingAssessment.Graphemes(target ?? "")) {
            string got = typed.Length > start ? typed.Substring(start, Math.Min(g.Length, typed.Length - start)) : "";
            yield return new Cell { Start = start, Length = g.Length, Attempted = got.Length > 0, Complete = got.Length == g.Length, Correct = got.Length == g.Length ? got == g : g.StartsWith(got, StringComparison.Ordinal), Space = char.IsWhiteSpace(g, 0) };
            start += g.Length;
        }
    }
    public void SetTypedValue(string typed) { this.typed = typed ?? ""; Invalidate(); }
    public List<Cell> CompletedCells() { return FeedbackCells(Text, typed).Where(c => c.Complete).Select(c => { c.Bounds = CellBounds(c); return c; }).ToList(); }
    public int NextIndex { get { Cell next = FeedbackCells(Text, typed).FirstOrDefault(c => !c.Complete); return next == null ? TextLength : next.Start; } }
    /// <summary>The bar below the whole cell at NextIndex; empty once every cell is typed.</summary>
    public Rectangle UnderlineBounds() {
        Cell next = FeedbackCells(Text, typed).FirstOrDefault(c => !c.Complete);
        if (next == null || !IsHandleCreated) return Rectangle.Empty;
        Rectangle b = CellBounds(next);
        return new Rectangle(b.X, b.Bottom - 1, b.Width, 3);
    }
    public bool FeedbackMarks { get { return marks; } set { marks = value; Invalidate(); } }

    /// <summary>The fill of each selected character is kept here, because Mono keeps one back colour for the whole box.</summary>
    public new Color SelectionBackColor {
        get { return FillAt(SelectionStart); }
        set { for (int i = SelectionStart; i < Math.Min(fills.Length, SelectionStart + Math.Max(1, SelectionLength)); i++) fills[i] = value; Invalidate(); }
    }
    internal Color FillAt(int i) { return i >= 0 && i < fills.Length && !fills[i].IsEmpty ? fills[i] : BackColor; }

    Rectangle CellBounds(Cell c) {
        Point at = GetPositionFromCharIndex(c.Start);
        int end = c.Start + c.Length < TextLength ? GetPositionFromCharIndex(c.Start + c.Length).X : -1;
        int width = end > at.X ? end - at.X : TextRenderer.MeasureText(Text.Substring(c.Start, c.Length), Font, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width;
        return new Rectangle(at.X, at.Y, Math.Max(8, width), Font.Height);
    }

    /// <summary>Draws in client coordinates: the fills asked for, dashed marks under wrong cells when FeedbackMarks is on, and the next-cell underline.</summary>
    public void PaintMarks(Graphics g) {
        if (!IsHandleCreated) return;
        using (Pen dash = new Pen(FocusPalette.Wrong, 2) { DashStyle = DashStyle.Dash })
            foreach (Cell c in FeedbackCells(Text, typed).Where(c => c.Attempted)) {
                Rectangle b = CellBounds(c); Color fill = FillAt(c.Start);
                if (b.Bottom < 0 || b.Top > ClientSize.Height) continue;
                if (fill != BackColor) using (Brush brush = new SolidBrush(Color.FromArgb(96, fill))) g.FillRectangle(brush, b);
                if (marks && !c.Correct) g.DrawLine(dash, b.Left, b.Bottom + 1, b.Right, b.Bottom + 1);
            }
        Rectangle under = UnderlineBounds();
        if (!under.IsEmpty) using (Brush blue = new SolidBrush(Color.FromArgb(37, 99, 235))) g.FillRectangle(blue, under);
    }

    [StructLayout(LayoutKind.Sequential)]
    struct ParaFormat { public int cbSize; public uint dwMask; public short wNumbering, wReserved; public int dxStartIndent, dxRightIndent, dxOffset; public short wAlignment, cTabCount; [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public int[] rgxTabs; public int dySpaceBefore, dySpaceAfter, dyLineSpacing; public short sStyle; public byte bLineSpacingRule, bOutlineLevel; public short wShadingWeight, wShadingStyle, wNumberingStart, wNumberingStyle, wNumberingTab, wBorderSpace, wBorderWidth, wBorders; }
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref ParaFormat lParam);
    /// <summary>20, 24 and 30 twentieths of a line give 1, 1.2 and 1.5 lines (rule 5); other values are clamped. Mono's RichTextBox has no line spacing, so there it does nothing.</summary>
    public void SetLineSpacing(int value) {
        spacing = Math.Max(20, Math.Min(30, value));
        if (!IsHandleCreated || Type.GetType("Mono.Runtime") != null) return;
        ParaFormat format = new ParaFormat { cbSize = Marshal.SizeOf(typeof(ParaFormat)), dwMask = 0x100, dyLineSpacing = spacing, bLineSpacingRule = 5, rgxTabs = new int[32] };
        int start = SelectionStart, length = SelectionLength;
        SelectAll(); SendMessage(Handle, 0x447, IntPtr.Zero, ref format); Select(start, length);
    }

    void MatchLayoutFont() {
        // Same as ScenePassage: the character formatting follows Font, so positions match what is drawn.
        if (!IsHandleCreated || formatting) return;
        formatting = true;
        try { int start = SelectionStart, length = SelectionLength; SelectAll(); SelectionFont = Font; Select(Math.Min(start, TextLength), Math.Min(length, Math.Max(0, TextLength - start))); }
        finally { formatting = false; }
    }
    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); MatchLayoutFont(); SetLineSpacing(spacing); }
    protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); MatchLayoutFont(); Invalidate(); }
    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); if (model != Text) { model = Text; fills = new Color[TextLength]; typed = ""; } MatchLayoutFont(); Invalidate(); }
    protected override void OnVScroll(EventArgs e) { base.OnVScroll(e); Invalidate(); }
    protected override void WndProc(ref Message m) {
        base.WndProc(ref m);
        // WM_PAINT: the marks go over what the box itself drew.
        if (m.Msg == 0x000F && IsHandleCreated) using (Graphics g = CreateGraphics()) PaintMarks(g);
    }
}
