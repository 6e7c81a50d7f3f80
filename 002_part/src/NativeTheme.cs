/*
 * Recolours Windows Forms controls for dark mode by keeping each control's original colours in a
 * weak table and deriving display colours from them. Bind records the originals once and listens
 * for later colour changes. Paint writes the derived colours while a painting flag stops those
 * writes from being recorded as new originals. Dark depends on Ui.Theme and on the system value
 * that ReadSystem stores.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

static class NativeTheme {
    class Appearance { public Color Back, Fore; public Appearance(Control c){ Back=c.BackColor; Fore=c.ForeColor; } }
    static ConditionalWeakTable<Control, Appearance> originals = new ConditionalWeakTable<Control, Appearance>();
    public static bool SystemDark;
    static bool painting;
    public static bool Dark { get { return Ui.Theme == "dark" || (Ui.Theme == "system" && SystemDark); } }
    /// <summary>
    /// An AppsUseLightTheme value of 0 means apps use the dark theme; a missing key or value counts
    /// as light.
    /// </summary>
    public static void ReadSystem(){ try { using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize")) SystemDark = key != null && Convert.ToInt32(key.GetValue("AppsUseLightTheme", 1)) == 0; } catch { SystemDark = false; } }
    /// <summary>
    /// Uses Rec. 709 luminance weights, and only light, fully opaque colours are swapped. White has
    /// luma 1 and becomes the dark slate, while the slate itself has luma about .16 and is kept.
    /// </summary>
    public static Color Background(Color original){ if (!Dark || original.A < 255) return original; double luma = (original.R*.2126 + original.G*.7152 + original.B*.0722) / 255.0; if (luma <= .53) return original; return Color.FromArgb(31,42,53); }
    public static Color Foreground(Color original){
        if (!Dark || original.A < 255) return original;
        // Reddish originals map to pink and greenish ones to mint; for example (200,40,40) passes
        // both red tests. Any other colour with brightness under .65, such as black, becomes
        // near-white.
        if (original.R > original.G*1.3 && original.R > original.B*1.15) return Color.FromArgb(255,136,150);
        if (original.G > original.R*1.15 && original.G > original.B*1.05) return Color.FromArgb(132,225,183);
        if (original.GetBrightness() < .65f) return Color.FromArgb(228,237,246);
        return original;
    }
    public static Color ErrorBackground { get { return Dark ? Color.FromArgb(90,39,51) : Color.FromArgb(255,215,219); } }
    public static Color CursorBackground { get { return Dark ? Color.FromArgb(40,73,96) : Color.FromArgb(215,235,252); } }
    public static Color SourceNeutral { get { return Dark ? Color.FromArgb(175,188,201) : Color.FromArgb(97,107,117); } }
    public static bool IsLessonFocus(Control c){ for(Control x=c;x!=null;x=x.Parent) if(x.Name=="lesson-focus-root" || x.Name=="lesson-focus-container") return true; return false; }
    public static void Bind(Control c){
        Appearance existing; if (originals.TryGetValue(c, out existing)) return;
        originals.Add(c, new Appearance(c));
        // GetValue creates the entry if it is missing. Colours set by other code are recorded as
        // the new original and then repainted.
        c.BackColorChanged += (s,e) => { if (painting) return; originals.GetValue(c, x => new Appearance(x)).Back = c.BackColor; Paint(c); };
        c.ForeColorChanged += (s,e) => { if (painting) return; originals.GetValue(c, x => new Appearance(x)).Fore = c.ForeColor; Paint(c); };
        Paint(c);
    }
    public static void Paint(Control c){
        Appearance a; if (!originals.TryGetValue(c, out a)) return;
        // The previous flag value is restored afterwards, so a nested Paint call doesn't clear the
        // flag early.
        bool was=painting; painting=true;
        try{
            bool lessonFocus=IsLessonFocus(c);
            // Controls under a lesson-focus root stay white and keep their original text colour. A
            // GameInput whose font is 1.5 points or smaller gets text in its background colour.
            c.BackColor = lessonFocus ? Color.White : Background(a.Back);
            c.ForeColor = c is GameInput && c.Font.Size <= 1.5f ? c.BackColor : (c is FocusPassage ? FocusPalette.Ink : (lessonFocus ? a.Fore : (c is RichTextBox && c.Name=="lesson-passage" ? SourceNeutral : Foreground(a.Fore))));
            var button = c as Button; if (button != null) {
                button.FlatAppearance.BorderColor = lessonFocus ? Color.White : (Dark ? Color.FromArgb(86,111,124) : Color.FromArgb(196,213,224));
                // A dark button (the header, a selected mint choice) keeps a dark hover, so its white caption stays readable.
                button.FlatAppearance.MouseOverBackColor = lessonFocus ? Color.FromArgb(244,246,248) : (Dark ? Color.FromArgb(49,73,78) : ((a.Back.R*.2126 + a.Back.G*.7152 + a.Back.B*.0722) / 255.0 <= .53 ? Color.FromArgb(60,78,91) : Color.FromArgb(232,243,252)));
            }
        } finally { painting=was; } c.Invalidate();
    }
    public static void Refresh(Control root){ Paint(root); foreach(Control c in root.Controls) Refresh(c); root.Invalidate(true); }
}
