/*
 * The on-screen keyboard and hand guide of the focus view. Keyboard lays BengaliKeys.Rows out in
 * the control, with the active course's legend large and the other language small, highlights the
 * key (and Shift) that types Next, marks the pressed key, tints it when the last edit was wrong,
 * and draws two outlined hands whose guide finger points at that key. Keys and hands are drawn
 * independently. FocusHands numbers the fingers 0-9 from the left little finger to the right one,
 * grouping keys as BengaliKeys.Finger does.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// Finger numbers come from each name's position in Names, so the order must stay left little
/// finger to right little finger; a name not in the list gives -1 from Array.IndexOf.
/// </summary>
static class FocusHands {
    static readonly string[] Names = { "বাম কনিষ্ঠা", "বাম অনামিকা", "বাম মধ্যমা", "বাম তর্জনী", "বুড়ো আঙুল", "", "ডান তর্জনী", "ডান মধ্যমা", "ডান অনামিকা", "ডান কনিষ্ঠা" };
    /// <summary>Space gives 4 (a thumb); keys BengaliKeys.Finger does not place on a column give 9.</summary>
    public static int Finger(Keys key) { return Array.IndexOf(Names, BengaliKeys.Finger(key)); }
}

class Keyboard : Control {
    /// <summary>
    /// The face is resolved once for every Keyboard, using the Bengali-capable choice, so both
    /// legend languages draw with glyphs.
    /// </summary>
    static readonly string Face = FocusPalette.TextFont("unicode", 24).Name;
    /// <summary>
    /// Home-row key per finger number; the thumbs (4 and 5) have none, and their centres are placed
    /// from the index fingers after the key loop.
    /// </summary>
    static readonly Keys[] Home = { Keys.A, Keys.S, Keys.D, Keys.F, Keys.None, Keys.None, Keys.J, Keys.K, Keys.L, Keys.OemSemicolon };
    /// <summary>
    /// pulse runs 0 to 3 and widens the target ring by 2 px a step.
    /// </summary>
    char next; bool prefix, wrong, shifted, showKeys = true, showHands = true, unicode; Keys pressed; int pulse;
    readonly Timer motion = new Timer { Interval = 150 };
    public Keyboard() {
        DoubleBuffered = true; ResizeRedraw = true; GuideFinger = -1;
        // The ring around the guide target pulses while motion is on.
        motion.Tick += delegate { pulse = (pulse + 1) % 4; if (!GuideTarget.IsEmpty) Invalidate(Rectangle.Inflate(GuideTarget, 12, 12)); };
    }
    /// <summary>
    /// Each setter repaints at once; PlainFocus is the only one that does not.
    /// </summary>
    public char Next { get { return next; } set { next = value; Invalidate(); } }
    public bool PrefixPending { get { return prefix; } set { prefix = value; Invalidate(); } }
    public bool Wrong { get { return wrong; } set { wrong = value; Invalidate(); } }
    public Keys Pressed { get { return pressed; } set { pressed = value; Invalidate(); } }
    public bool Shifted { get { return shifted; } set { shifted = value; Invalidate(); } }
    public bool ShowKeys { get { return showKeys; } set { showKeys = value; Invalidate(); } }
    public bool ShowHands { get { return showHands; } set { showHands = value; Invalidate(); } }
    public bool PlainFocus { get; set; }
    public bool Unicode { get { return unicode; } set { unicode = value; Invalidate(); } }
    /// <summary>The keyboard is never drawn over a lesson photo in the focus view.</summary>
    public bool OnScene { get { return false; } }
    /// <summary>Set by painting: the finger and key rectangle for Next; -1 and empty when nothing is left to type.</summary>
    public int GuideFinger { get; private set; }
    public Rectangle GuideTarget { get; private set; }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
        // Hands get a 74 px strip under the keys, or, with keys hidden, up to 120 px (never more
        // than Height−10); none when hidden.
        int handHeight = !showHands ? 0 : showKeys ? 74 : Math.Min(Height - 10, 120);
        // Five rows share the height left after the hands and 12 px; a key unit fits 15 units
        // across, capped at 1.45 rows. Example: 624×300 with both shown gives row (300−74−12)/5 =
        // 42.8, unit min(40, 62.1) = 40, left 12.
        float row = Math.Max(10, (Height - handHeight - 12) / 5f), unit = Math.Min((Width - 24) / 15f, row * 1.45f);
        float left = (Width - unit * 15) / 2, top = 4;
        // A '\0' Next means nothing to type, so there is no chord, finger or target.
        var chord = next == '\0' ? null : BengaliKeys.Chord(next, unicode, prefix);
        int finger = chord == null ? -1 : FocusHands.Finger(chord.Item1);
        // Shift is taken on the opposite hand: a left-hand finger (0–4) gets RShiftKey, otherwise
        // ShiftKey.
        Keys shiftKey = chord == null || !chord.Item2.StartsWith("Shift") ? Keys.None : finger < 5 ? Keys.RShiftKey : Keys.ShiftKey;
        Rectangle target = Rectangle.Empty; var centres = new float[10];
        using (Font big = new Font(Face, Math.Max(6, row * .34f)), small = new Font(Face, Math.Max(5, row * .2f)))
        using (Brush ink = new SolidBrush(FocusPalette.KeyInk), minor = new SolidBrush(FocusPalette.MinorInk))
            for (int r = 0; r < BengaliKeys.Rows.Count; r++) {
                float x = left;
                foreach (KeyCap cap in BengaliKeys.Rows[r]) {
                    // Each key is inset 2 px inside its slot; x then advances by the full slot
                    // width.
                    Rectangle key = Rectangle.Round(new RectangleF(x + 2, top + r * row + 2, cap.Units * unit - 4, row - 4));
                    x += cap.Units * unit;
                    if (chord != null && cap.Code == chord.Item1) target = key;
                    for (int f = 0; f < 10; f++) if (Home[f] == cap.Code) centres[f] = key.Left + key.Width / 2f;
                    // Target and finger centres are gathered before this, so hands still line up
                    // when keys are hidden.
                    if (!showKeys) continue;
                    // While Shifted, both Shift keys show as down.
                    bool guide = chord != null && (cap.Code == chord.Item1 || cap.Code == shiftKey), down = cap.Code == pressed || shifted && (cap.Code == Keys.ShiftKey || cap.Code == Keys.RShiftKey);
                    // Down wins over guide: a pressed key is tinted Error when the last edit was
                    // wrong, even if it is also the guide key.
                    Color fill = down ? (wrong ? FocusPalette.Error : Color.FromArgb(226, 232, 240)) : guide ? Color.FromArgb(219, 234, 254) : Color.FromArgb(248, 250, 252);
                    using (Brush b = new SolidBrush(fill)) g.FillRectangle(b, key);
                    using (Pen edge = new Pen(guide ? Color.FromArgb(37, 99, 235) : Color.FromArgb(190, 198, 210), guide ? 2 : 1)) g.DrawRectangle(edge, key);
                    string en = cap.En.Length == 1 ? cap.En.ToUpperInvariant() : cap.En, shift = unicode ? cap.ShiftBn : cap.ShiftEn;
                    // The shifted legend replaces the main one only when it exists; otherwise the
                    // course language's plain legend is shown.
                    string main = shifted && shift.Length > 0 ? shift : unicode ? cap.Bn : en, other = unicode ? en : cap.Bn;
                    g.DrawString(BengaliKeys.Legend(main), cap.Printable ? big : small, ink, key.Left + 3, key.Top + 2);
                    // Corner legends are skipped when they would repeat the main or English
                    // legend.
                    if (cap.Printable && shift.Length > 0 && shift != main && shift != en) g.DrawString(BengaliKeys.Legend(shift), small, minor, key.Right - row * .36f, key.Top + 1);
                    if (cap.Printable && other != main && other.Trim().Length > 0) g.DrawString(BengaliKeys.Legend(other), small, minor, key.Right - row * .36f, key.Bottom - row * .38f);
                }
            }
        // Thumbs sit one unit inside the index fingers.
        centres[4] = centres[3] + unit; centres[5] = centres[6] - unit;
        // These are only refreshed by painting, so readers see the values of the last paint.
        GuideFinger = finger; GuideTarget = target;
        // Hands fill the bottom strip under the keys, or are centred vertically when keys are
        // hidden.
        if (showHands) PaintHands(g, new Rectangle(0, showKeys ? Height - handHeight - 4 : (Height - handHeight) / 2, Width, handHeight), centres, unit * .6f, finger, target);
        if (!target.IsEmpty && showKeys) using (Pen ring = new Pen(Color.FromArgb(140, 37, 99, 235), 2)) g.DrawRectangle(ring, Rectangle.Inflate(target, 3 + pulse * 2, 3 + pulse * 2));
        // The pulse timer stops as soon as motion is off, nothing is left to type or the control
        // is hidden.
        motion.Enabled = Ui.Motion && !target.IsEmpty && Visible;
    }

    void PaintHands(Graphics g, Rectangle area, float[] centres, float width, int finger, Rectangle target) {
        float[] lengths = { .5f, .72f, .82f, .74f, .42f, .42f, .74f, .82f, .72f, .5f };
        // Fingers reach up 62% of the hand area; the palm starts at 90% of that reach, so fingers
        // overlap it.
        float reach = area.Height * .62f, palmTop = area.Top + reach * .9f;
        using (Pen outline = new Pen(FocusPalette.HandOutline, 2))
        using (Brush lit = new SolidBrush(Color.FromArgb(150, 37, 99, 235)), skin = new SolidBrush(Color.FromArgb(246, 240, 232))) {
            for (int hand = 0; hand < 2; hand++) {
                // Hand 0 spans fingers 0–4 and hand 1 spans 5–9, each widened by one finger width
                // per side.
                float from = centres[hand * 5] - width, to = centres[hand * 5 + 4] + width;
                RectangleF palm = new RectangleF(from, palmTop - 6, to - from, area.Bottom - palmTop + 4);
                g.FillEllipse(skin, palm); g.DrawEllipse(outline, palm);
            }
            for (int f = 0; f < 10; f++) {
                // Thumbs start 0.3 reach lower than the other fingers.
                float length = reach * lengths[f], y = palmTop - length + (f == 4 || f == 5 ? reach * .3f : 0);
                // The extra 8 px tucks each finger's base under the palm edge.
                RectangleF tip = new RectangleF(centres[f] - width / 2, y, width, length + 8);
                using (GraphicsPath path = Capsule(tip)) { g.FillPath(f == finger ? lit : skin, path); g.DrawPath(outline, path); }
                if (f == finger && showKeys && !target.IsEmpty) using (Pen line = new Pen(Color.FromArgb(37, 99, 235), 2) { DashStyle = DashStyle.Dot })
                    g.DrawLine(line, centres[f], y, target.Left + target.Width / 2f, target.Bottom);
            }
        }
    }
    /// <summary>
    /// Round top of diameter r.Width, straight sides, flat bottom.
    /// </summary>
    static GraphicsPath Capsule(RectangleF r) {
        GraphicsPath path = new GraphicsPath();
        path.AddArc(r.Left, r.Top, r.Width, r.Width, 180, 180); path.AddLine(r.Right, r.Top + r.Width / 2, r.Right, r.Bottom); path.AddLine(r.Left, r.Bottom, r.Left, r.Top + r.Width / 2);
        path.CloseFigure(); return path;
    }
    protected override void Dispose(bool disposing) { if (disposing) motion.Dispose(); base.Dispose(disposing); }
}
