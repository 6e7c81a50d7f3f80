/*
 * Colours and the lesson font of the white focus view. The colours stay the same in every theme,
 * and none equals a named colour, so a colour read back from the passage compares equal.
 */
using System.Drawing;
using System.Linq;

static class FocusPalette {
    public static readonly Color Ink = Color.FromArgb(24, 28, 34), Correct = Color.FromArgb(18, 120, 58), Wrong = Color.FromArgb(190, 28, 44);
    public static readonly Color CorrectFill = Color.FromArgb(214, 242, 222), Error = Color.FromArgb(255, 215, 219);
    public static readonly Color KeyInk = Color.FromArgb(30, 34, 42), MinorInk = Color.FromArgb(64, 70, 82), HandOutline = Color.FromArgb(200, 80, 96, 120);
    /// <summary>Regular face, never below 24 points; Bengali lessons need a face with Bengali glyphs.</summary>
    public static Font TextFont(string mode, float size) {
        string face = mode == "unicode" ? "Nirmala UI" : "Segoe UI";
        if (!FontFamily.Families.Any(f => f.Name == face)) face = mode == "unicode" ? "Noto Sans Bengali" : "Noto Sans";
        return new Font(face, System.Math.Max(24f, size), FontStyle.Regular);
    }
}
