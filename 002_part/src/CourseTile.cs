/*
 * Draws one lesson or bonus-game tile on the course map as a custom-painted button that runs the
 * supplied action when clicked. All display data is fixed at construction. OnPaint first redraws
 * the parent's backdrop under the tile, then draws a shadowed card, a circle holding a number,
 * check or game mark, a five-star row, the caption and, for lessons, an optional symbol line.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

internal class CourseTile : Button
{
    private readonly int number;
    private readonly string caption;
    private readonly string symbol;
    private readonly bool passed;
    private readonly bool game;
    private readonly int stars;

    /// <summary>
    /// Lessons with a symbol get a taller tile (147 rather than 128) to fit the extra line. Even
    /// and odd numbers get opposite top and bottom margins: tile 4 sits 12 pixels down and tile 5
    /// only 2, so a row of tiles zig-zags.
    /// </summary>
    public CourseTile(int n, string name, string mark, bool complete, int rating, Action action, bool bonus = false)
    {
        number = n;
        caption = name;
        symbol = mark;
        passed = complete;
        stars = rating;
        game = bonus;
        Size = new Size(116, (!bonus && !string.IsNullOrEmpty(mark)) ? 147 : 128);
        Margin = new Padding(6, n % 2 == 0 ? 12 : 2, 6, n % 2 == 0 ? 2 : 12);
        FlatStyle = FlatStyle.Flat;
        BackColor = Color.White;
        ForeColor = Color.FromArgb(23, 43, 54);
        Cursor = Cursors.Hand;
        Text = name;
        AccessibleName = (bonus ? "বোনাস গেম " : "লেসন ") + n + " · " + name;
        Click += (s, e) => action();
        // User painting with double buffering lets OnPaint draw every pixel, backdrop included, in
        // place of the standard button look.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        // Clears to the parent colour so the area outside the card matches, using a fixed pale
        // colour when there is no parent.
        g.Clear(Parent == null ? Color.FromArgb(239, 247, 248) : Parent.BackColor);
        JourneyRow row = Parent as JourneyRow;
        if (row != null)
        {
            // Shifting the origin by the tile's own position lets the JourneyRow paint its
            // backdrop in row coordinates, so the slice under this tile lines up with the scenery
            // around it. The state is restored before the card is drawn.
            GraphicsState state = g.Save();
            g.TranslateTransform(-Left, -Top);
            row.PaintBackdrop(g);
            g.Restore(state);
        }
        // The shadow sits a few pixels right of and below the card drawn next.
        using (var shadow = new SolidBrush(Color.FromArgb(100, 35, 65, 44)))
            g.FillRectangle(shadow, 6, 7, Width - 10, Height - 8);
        using (var card = new SolidBrush(game ? Color.FromArgb(255, 231, 185) : Color.FromArgb(255, 252, 237)))
            g.FillRectangle(card, 3, 1, Width - 10, Height - 9);
        // The circle is at most 62 pixels wide and centred. A darker copy drawn 5 pixels lower
        // makes it look raised.
        int diameter = Math.Min(62, Width - 18); int x = (Width - diameter) / 2;
        Rectangle circle = new Rectangle(x, 6, diameter, diameter);
        using (var c = new SolidBrush(Color.FromArgb(196, 216, 195))) g.FillEllipse(c, x, 11, diameter, diameter);
        using (var c = new SolidBrush(passed ? Color.FromArgb(210, 239, 206) : game ? Color.FromArgb(255, 218, 161) : Color.FromArgb(255, 252, 238))) g.FillEllipse(c, circle);
        using (var p = new Pen(passed ? Color.FromArgb(63, 139, 89) : game ? Color.FromArgb(210, 140, 70) : Color.FromArgb(99, 153, 132), 2)) g.DrawEllipse(p, circle);
        // The symbol font grows with tile width up to 21 points.
        using (var font = new Font("Segoe UI", Math.Min(21f, Width * 0.22f), FontStyle.Bold)) TextRenderer.DrawText(g, game ? "◉" : passed ? "✓" : number.ToString(), font, circle, Color.FromArgb(18, 67, 53), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        // The star count is capped at five, with filled stars first.
        using (var star = new Font("Segoe UI", Math.Min(10f, Width * 0.1f), FontStyle.Bold)) TextRenderer.DrawText(g, new string('★', Math.Min(5, stars)) + new string('☆', 5 - Math.Min(5, stars)), star, new Rectangle(4, 73, Width - 8, 18), Color.FromArgb(121, 80, 0), TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
        using (var label = new Font("Nirmala UI", 8f, FontStyle.Bold)) TextRenderer.DrawText(g, Ui.Text(caption), label, new Rectangle(5, 94, Width - 10, 29), ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        if (!game && !string.IsNullOrEmpty(symbol))
            using (var glyph = new Font("Nirmala UI", 8f, FontStyle.Bold)) TextRenderer.DrawText(g, symbol, glyph,
                new Rectangle(4, Height - 23, Width - 10, 17), Color.FromArgb(30, 84, 65), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        // The focus rectangle is drawn here because user painting replaces the standard button
        // look.
        if (Focused) ControlPaint.DrawFocusRectangle(g, new Rectangle(4, 4, Width - 12, Height - 13));
    }
}
