/*
 * The reading area of the focus view: a panel that keeps the passage at most three lines high
 * below the objective strip, scrolling that follows the typing, and a renderer that draws the
 * passage text onto a window capture, since DrawToBitmap leaves a RichTextBox blank.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

static class ReadingViewport {
    /// <summary>topInset keeps the strip above the passage free for the objective label.</summary>
    public static Panel Wrap(RichTextBox passage, int topInset) {
        Panel panel = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
        panel.Controls.Add(passage);
        EventHandler place = delegate {
            int width = Math.Max(40, Math.Min(panel.ClientSize.Width - 64, 1200)), room = Math.Max(20, panel.ClientSize.Height - topInset - 8);
            int height = Math.Min(room, passage.Font.Height * 3 + 10);
            passage.SetBounds((panel.ClientSize.Width - width) / 2, topInset + Math.Max(0, (room - height) / 2), width, height);
        };
        panel.Resize += place; passage.FontChanged += place; place(panel, EventArgs.Empty);
        return panel;
    }
    /// <summary>Once typing leaves the first two visible lines, its line becomes the top one: scrolling to the end and back up puts it there.</summary>
    public static void Follow(RichTextBox passage, int index) {
        if (!passage.IsHandleCreated) return;
        int line = passage.GetLineFromCharIndex(Math.Max(0, Math.Min(index, passage.TextLength))), top = TopLine(passage);
        if (line >= top && line < top + 2) return;
        passage.Select(passage.TextLength, 0); passage.ScrollToCaret();
        passage.Select(passage.GetFirstCharIndexFromLine(line), 0); passage.ScrollToCaret();
    }
    public static int TopLine(RichTextBox passage) { return passage.GetLineFromCharIndex(passage.GetCharIndexFromPosition(new Point(1, 1))); }
    /// <summary>Draws the visible clusters with their own colours and fills at the passage's place in window coordinates, as SaveSelectionPreview maps them.</summary>
    public static void RenderText(RichTextBox text, Bitmap target, Form form) {
        if (!text.IsHandleCreated || !text.Visible) return;
        Point at = form.PointToClient(text.PointToScreen(Point.Empty));
        int border = (form.Width - form.ClientSize.Width) / 2;
        at.Offset(border, form.Height - form.ClientSize.Height - border);
        FocusPassage focus = text as FocusPassage;
        int start = text.SelectionStart, length = text.SelectionLength;
        using (Graphics g = Graphics.FromImage(target)) {
            g.TranslateTransform(at.X, at.Y);
            g.SetClip(new Rectangle(Point.Empty, text.ClientSize));
            g.Clear(text.BackColor);
            foreach (FocusPassage.Cell cell in FocusPassage.FeedbackCells(text.Text, "")) {
                Point p = text.GetPositionFromCharIndex(cell.Start);
                if (p.Y + text.Font.Height < 0 || p.Y > text.ClientSize.Height || char.IsControl(text.Text, cell.Start)) continue;
                string s = text.Text.Substring(cell.Start, cell.Length);
                text.Select(cell.Start, 1);
                Size size = TextRenderer.MeasureText(g, s, text.Font, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
                Color fill = focus != null ? focus.FillAt(cell.Start) : text.BackColor;
                if (fill != text.BackColor) using (Brush brush = new SolidBrush(fill)) g.FillRectangle(brush, new Rectangle(p, new Size(size.Width, text.Font.Height)));
                TextRenderer.DrawText(g, s, text.Font, p, text.SelectionColor, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
            }
        }
        text.Select(start, length);
    }
}
