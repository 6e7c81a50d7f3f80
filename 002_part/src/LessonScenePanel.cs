/*
 * Draws a per-lesson illustration behind a panel, shifting and tilting it slightly with the mouse,
 * and paints passage text on top with each typed character tinted right or wrong. LessonScenePanel
 * loads its image once from an index file and falls back to a plain background when none is found.
 * Track feeds cursor positions into the camera values that OnPaintBackground reads. ScenePassage
 * keeps its character formatting in step with its Font, so RichTextBox positions match what
 * TextRenderer draws, and Feedback supplies the typed text it compares against.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// Illustrated lesson background with a light parallax that follows the mouse.
class LessonScenePanel : Panel {
    Image scene;
    float cameraX, cameraY;
    public bool HasScene { get { return scene != null; } }
    public LessonScenePanel() : this(null, 0) {}
    public LessonScenePanel(string language, int number) {
        DoubleBuffered = true;
        SetStyle(ControlStyles.SupportsTransparentBackColor, true);
        Dock = DockStyle.Fill;
        BackColor = Color.FromArgb(240,248,239);
        // With no language, as in the parameterless constructor, no scene is loaded and only the
        // plain background colour is drawn.
        if (language == null) return;
        string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LessonScenes");
        // If that folder is missing, a sibling folder one level above the program directory is
        // used instead.
        if (!Directory.Exists(folder)) folder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "Zenberel-Lesson-Scenes"));
        try {
            var ser = new JavaScriptSerializer { MaxJsonLength = 20000000 };
            var index = ser.Deserialize<Dictionary<string,object>>(File.ReadAllText(Path.Combine(folder, "index.json")));
            var images = (Dictionary<string,object>)index["images"];
            object entry;
            // Keys join the language and a zero-padded three-digit number, so bn with lesson 7
            // looks up bn-007. A missing key leaves the panel with no scene.
            if (images.TryGetValue(language + "-" + number.ToString("000"), out entry)) {
                string file = Convert.ToString(((Dictionary<string,object>)entry)["file"]);
                // A file name with any directory part is rejected, so only files directly inside
                // the scene folder are opened.
                if (Path.GetFileName(file) != file) throw new Exception("Invalid scene filename");
                // Copying into a new Bitmap lets the file be released when loaded is disposed. Any
                // failure in this block leaves scene null.
                using (Image loaded = Image.FromFile(Path.Combine(folder, file))) scene = new Bitmap(loaded);
            }
        } catch {}
    }
    /// <summary>
    /// Hooks only the control and the children it has now; controls added later are not tracked.
    /// </summary>
    public void Track(Control control) {
        control.MouseMove += (s, e) => {
            Point p = PointToClient(Cursor.Position);
            // Maps the cursor to the range -1 to 1 across the panel: at x 600 on an 800-wide
            // panel, 600/800*2-1 gives .5. Math.Max avoids dividing by zero before layout.
            float x = Ui.Motion ? (float)p.X / Math.Max(1, Width) * 2f - 1f : 0f;
            float y = Ui.Motion ? (float)p.Y / Math.Max(1, Height) * 2f - 1f : 0f;
            // Moves whose combined change is under .018 are ignored, so tiny jitter doesn't cause
            // a repaint.
            if (Math.Abs(x - cameraX) + Math.Abs(y - cameraY) < 0.018f) return;
            cameraX = x; cameraY = y;
            if (scene != null) Invalidate(true);
        };
        foreach (Control child in control.Controls) Track(child);
    }
    protected override void OnPaintBackground(PaintEventArgs e) {
        if (scene == null) { base.OnPaintBackground(e); return; }
        Graphics g = e.Graphics;
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        float cx = Ui.Motion ? cameraX : 0f, cy = Ui.Motion ? cameraY : 0f;
        int margin = 50;
        // The target overhangs the panel by 50 pixels on every side, more than the largest shift
        // of 14 by 11 pixels, so the image edges never show.
        Rectangle target = new Rectangle(-margin - (int)(cx * 14f), -margin - (int)(cy * 11f), Width + margin * 2, Height + margin * 2);
        // Cover scaling uses the larger ratio so both sides are filled, and the excess is cropped
        // evenly. For a 900 by 700 target and an 1800 by 1000 image, scale is max(.5,.7)=.7, so
        // the source is about 1286 by 1000 and starts near x 257.
        float scale = Math.Max((float)target.Width / scene.Width, (float)target.Height / scene.Height);
        float w = target.Width / scale, h = target.Height / scale;
        RectangleF source = new RectangleF((scene.Width - w) / 2f, (scene.Height - h) / 2f, w, h);
        // DrawImage with three points maps the source onto a parallelogram through the upper-left,
        // upper-right and lower-left corners. The oppositely signed offsets tilt and skew it
        // slightly with the camera.
        PointF[] corners = {
            new PointF(target.Left + cy * 4f, target.Top - cx * 8f),
            new PointF(target.Right - cy * 4f, target.Top + cx * 8f),
            new PointF(target.Left - cy * 4f, target.Bottom - cx * 8f)
        };
        g.DrawImage(scene, corners, source, GraphicsUnit.Pixel);
        using (var glow = new SolidBrush(Color.FromArgb(80,255,250,220))) {
            // The glow dots move further than the image for the same camera shift, which adds a
            // sense of depth.
            g.FillEllipse(glow, Width * 0.83f - cx * 27f, Height * 0.12f - cy * 15f, 7f, 7f);
            g.FillEllipse(glow, Width * 0.1f - cx * 38f, Height * 0.72f - cy * 24f, 5f, 5f);
        }
    }
    protected override void Dispose(bool disposing) {
        // The panel owns its copied bitmap, so the bitmap is disposed along with the panel.
        if (disposing && scene != null) scene.Dispose();
        base.Dispose(disposing);
    }
}

// Passage drawn over a scene: haloed text, typed characters tinted right or wrong, and a caret bar.
class ScenePassage : RichTextBox {
    bool formatting;
    string typed = "";
    string modelText = "";
    public ScenePassage() {
        // User painting hands text drawing to OnPaint, and the transparent back colour lets the
        // scene behind show through.
        SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Color.Transparent;
    }
    public void Feedback(string value) { typed = value ?? ""; Invalidate(); }
    void MatchLayoutFont() {
        // Changing character formatting needs a handle. The formatting flag stops nested calls
        // while the selection is being changed.
        if (!IsHandleCreated || formatting) return;
        formatting = true;
        try {
            int start = SelectionStart, length = SelectionLength;
            SelectAll();
            SelectionFont = Font;
            // The old selection is restored but clamped to the current length, since the text may
            // have become shorter.
            Select(Math.Min(start, TextLength), Math.Min(length, Math.Max(0, TextLength - start)));
        } finally { formatting = false; }
    }
    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); MatchLayoutFont(); }
    protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); MatchLayoutFont(); Invalidate(); }
    protected override void OnTextChanged(EventArgs e) {
        base.OnTextChanged(e);
        // Only new text resets typing progress; setting the same text again keeps it.
        if (modelText != Text) { modelText = Text; typed = ""; MatchLayoutFont(); }
        Invalidate();
    }
    protected override void OnVScroll(EventArgs e) { base.OnVScroll(e); Invalidate(); }
    protected override void OnPaint(PaintEventArgs e) {
        string text = Text;
        if (text.Length == 0 || !IsHandleCreated) return;
        // The character nearest the top-left corner gives the first visible line. At most eight
        // lines are drawn from there, stopping once a line starts below the control.
        int firstLine = GetLineFromCharIndex(GetCharIndexFromPosition(new Point(1, 1)));
        var flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding;
        for (int line = firstLine; line < firstLine + 8; line++) {
            int start = GetFirstCharIndexFromLine(line);
            if (start < 0) break;
            if (start >= text.Length) return;
            Point origin = GetPositionFromCharIndex(start);
            if (origin.Y >= Height) return;
            int next = GetFirstCharIndexFromLine(line + 1);
            int end = next < 0 ? text.Length : next;
            string lineText = text.Substring(start, end - start).TrimEnd('\r', '\n');
            if (lineText.Length == 0) continue;
            Rectangle bounds = new Rectangle(origin.X, origin.Y, Math.Max(1, Width - origin.X), Font.Height + 6);
            // Each pass draws a cream halo at offsets (-1,-1) and (1,2), then draws the text in
            // the given colour on top.
            Action<Color> draw = color => {
                Color halo = Color.FromArgb(255,248,231);
                Rectangle r = bounds; r.Offset(-1, -1);
                TextRenderer.DrawText(e.Graphics, lineText, Font, r, halo, flags);
                r = bounds; r.Offset(1, 2);
                TextRenderer.DrawText(e.Graphics, lineText, Font, r, halo, flags);
                TextRenderer.DrawText(e.Graphics, lineText, Font, bounds, color, flags);
            };
            draw(ForeColor);
            // Typed characters are compared by index, up to the shorter of typed and text and no
            // further than this line's end.
            int limit = Math.Min(Math.Min(typed.Length, text.Length), end);
            // Consecutive characters with the same result form one run. For text abcd typed as
            // abx, the run [0,2) is redrawn green and [2,3) red, each clipped to its span with a
            // pixel of padding.
            for (int i = start, j; i < limit; i = j) {
                bool right = typed[i] == text[i];
                j = i + 1;
                while (j < limit && (typed[j] == text[j]) == right) j++;
                Point from = GetPositionFromCharIndex(i);
                // A run that reaches the line end is clipped up to the control's right edge.
                Point to = j < end ? GetPositionFromCharIndex(j) : new Point(Width, from.Y);
                GraphicsState state = e.Graphics.Save();
                e.Graphics.SetClip(new Rectangle(Math.Max(0, from.X - 1), bounds.Y, Math.Max(1, to.X - from.X + 2), bounds.Height), CombineMode.Intersect);
                draw(right ? Color.FromArgb(0,100,44) : Color.FromArgb(176,8,32));
                e.Graphics.Restore(state);
            }
            // The caret is an underline under the next character to type. It is drawn only on the
            // line containing that index and is at least 8 pixels wide.
            if (typed.Length >= start && typed.Length < end) {
                Point caret = GetPositionFromCharIndex(typed.Length);
                using (var pen = new Pen(Color.FromArgb(0,106,105), 3f))
                    e.Graphics.DrawLine(pen, caret.X, caret.Y + Font.Height - 2, caret.X + Math.Max(8, Font.Height / 3), caret.Y + Font.Height - 2);
            }
        }
    }
}
