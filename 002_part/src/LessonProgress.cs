/*
 * A flat progress bar that fills its left part in proportion to Value over Maximum. Maximum is
 * kept at 1 or more so the division has a nonzero divisor, Value is clamped into 0..Maximum when
 * set, and both setters repaint.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

internal class LessonProgress : Control
{
    private int maximum = 1, value;
    public int Maximum
    {
        get { return maximum; }
        set { maximum = Math.Max(1, value); Invalidate(); }
    }
    public int Value
    {
        get { return value; }
        set { this.value = Math.Max(0, Math.Min(maximum, value)); Invalidate(); }
    }
    public LessonProgress()
    {
        DoubleBuffered = true;
        AccessibleRole = AccessibleRole.ProgressBar;
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        using (var track = new SolidBrush(Color.FromArgb(224, 230, 234)))
            e.Graphics.FillRectangle(track, 0, 0, Width, Height);
        using (var fill = new SolidBrush(Color.FromArgb(39, 139, 199)))
            e.Graphics.FillRectangle(fill, 0, 0, Width * (float)value / maximum, Height);
    }
}

/// <summary>The progress bar of the focused lesson view.</summary>
internal class FocusProgress : LessonProgress {}
