/*
 * Translates on-screen control text between Bangla and English by regex replacement over a word
 * table, and keeps language, font size, volume, motion and theme in settings.json under the user
 * data directory. Load reads and clamps those settings, while Update and Save merge changes into
 * the file through a temporary file. Attach walks a control tree once, keeping each control's
 * untranslated text in a weak table and hooking events so later children and text changes are
 * covered. Apply and Refresh then rewrite text from those stored sources, and the shared writing
 * flag marks those writes as the code's own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// UI-only Bangla/English strings. The typed lesson text stays Bangla.
static class Ui {
    public static string Language = "bn";
    public static int FontSize = 32; public static double Volume = 1;
    public static bool Motion = true; public static string Theme = "light";
    static string data = Studio.UserDataDirectory;
    static bool writing;
    static Source _unused;
    /// <summary>
    /// Used in English mode, this lookup is keyed by column 1 of each row and gives column 0.
    /// GroupBy keeps the first row when a key repeats, so duplicate keys don't make ToDictionary
    /// throw.
    /// </summary>
    static Dictionary<string, string> en = UiWords.Rows.GroupBy(r => r[1]).ToDictionary(g => g.Key, g => g.First()[0]);
    static Dictionary<string, string> bn = UiWords.Rows.GroupBy(r => r[0]).ToDictionary(g => g.Key, g => g.First()[1]);
    static Regex ep = Pattern(en), bp = Pattern(bn);
    class Source { public string Text; public Source(string t){ Text=t; } }
    static ConditionalWeakTable<Control,Source> sources = new ConditionalWeakTable<Control,Source>();
    /// <summary>
    /// Keys are sorted longest first, so a longer phrase wins over a shorter key it starts with.
    /// Escaping makes punctuation in keys match literally.
    /// </summary>
    static Regex Pattern(Dictionary<string,string> d){ return new Regex(string.Join("|", d.Keys.OrderByDescending(s=> s.Length).Select(Regex.Escape).ToArray())); }
    static bool AsciiWord(char c){ return (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_'; }
    public static string Text(string s){
        if(string.IsNullOrEmpty(s)) return s;
        Dictionary<string,string> dict = Language=="en"? en : bn;
        string r = (Language=="en"? ep : bp).Replace(s, m => {
            // ASCII labels such as "Pause" or "No" must not be changed inside longer ASCII words.
            if(m.Value.All(AsciiWord) && ((m.Index>0 && AsciiWord(s[m.Index-1])) || (m.Index+m.Length<s.Length && AsciiWord(s[m.Index+m.Length])))) return m.Value;
            return dict[m.Value];
        });
        // Translate numbers only for chrome; typed lesson text stays untouched.
        if(Language=="en") for(int i=0;i<10;i++) r=r.Replace((char)('০'+i), (char)('0'+i));
        return r;
    }
    public static void Load(){
        try {
            // Values are clamped rather than rejected: a fontSize of 50 loads as 44 and a volume
            // of 0 loads as .15, and a missing or unknown theme becomes light. On any failure,
            // such as a missing file, only Language is reset and the other fields keep their
            // current values.
            var d = new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(Path.Combine(data,"settings.json")));
            Language = d.ContainsKey("language") && (string)d["language"]=="en" ? "en" : "bn";
            FontSize = d.ContainsKey("fontSize")? Math.Max(24,Math.Min(44,Convert.ToInt32(d["fontSize"]))):32;
            Volume = d.ContainsKey("volume")? Math.Max(.15,Math.Min(1,Convert.ToDouble(d["volume"]))):1.0;
            Motion = !d.ContainsKey("motion")||Convert.ToBoolean(d["motion"]); Theme = d.ContainsKey("theme")&&new[]{"light","dark","system"}.Contains(Convert.ToString(d["theme"])) ? Convert.ToString(d["theme"]) : "light"; NativeTheme.ReadSystem();
        } catch { Language = "bn"; }
    }
    public static void Update(Dictionary<string,object> patch){
        Directory.CreateDirectory(data);
        var ser=new JavaScriptSerializer(); var d=new Dictionary<string,object>();
        string file=Path.Combine(data,"settings.json"); if(File.Exists(file)) try{ d=ser.Deserialize<Dictionary<string,object>>(File.ReadAllText(file)); } catch {}
        // Writing to a uniquely named temp file and then swapping it in means a half-written
        // settings.json is never read. An unreadable existing file is treated as empty. Load
        // afterwards applies the same clamping to the merged values.
        foreach(var p in patch) d[p.Key]=p.Value; string temp=file+"."+Guid.NewGuid().ToString("N")+".tmp";
        File.WriteAllText(temp, ser.Serialize(d), new System.Text.UTF8Encoding(false)); if(File.Exists(file)) File.Replace(temp,file,null); else File.Move(temp,file); Load();
    }
    public static void Save(string language) {
        if(language!="bn"&&language!="en") throw new ArgumentException("Invalid language");
        Directory.CreateDirectory(data);
        var ser=new JavaScriptSerializer(); var d=new Dictionary<string,object>();
        string file=Path.Combine(data,"settings.json"); if(File.Exists(file)) try{ d=ser.Deserialize<Dictionary<string,object>>(File.ReadAllText(file)); } catch {}
        // Only the language key changes, and Language is set in memory directly instead of
        // reloading the other settings.
        d["language"]=language;
        string temp=file+"."+Guid.NewGuid().ToString("N")+".tmp";
        File.WriteAllText(temp, ser.Serialize(d), new System.Text.UTF8Encoding(false));
        if(File.Exists(file)) File.Replace(temp,file,null); else File.Move(temp,file);
        Language=language;
    }
    // Controls created later are watched too, so every screen switches live.
    public static void Attach(Control c) {
        NativeTheme.Bind(c);
        // A control that is already attached returns early, so its event handlers are never added
        // twice.
        if (sources.TryGetValue(c, out _unused)) return;
        // The stored source keeps the untranslated text, so each language switch translates from
        // it again rather than from earlier output.
        Source source = new Source(c.Text); sources.Add(c, source);
        c.ControlAdded += (s, e) => Attach(e.Control);
        // The writing flag skips the TextChanged raised by Apply's own write. Text boxes hold user
        // input, so their text is never recorded.
        c.TextChanged += (s, e) => { if (writing || c is TextBoxBase) return; source.Text = c.Text; Apply(c); };
        foreach (Control child in c.Controls) Attach(child);
        Apply(c);
    }
    /// <summary>
    /// The theme is painted for every control, but text boxes and controls tagged no-ui-translation
    /// keep their text.
    /// </summary>
    static void Apply(Control c) { NativeTheme.Paint(c); if (c is TextBoxBase || (c.Tag as string)=="no-ui-translation") return; Source source; if (!sources.TryGetValue(c, out source)) return; writing = true; try { c.Text = Text(source.Text); } finally { writing = false; } c.Invalidate(); }
    /// <summary>
    /// Called after a language or theme change to rewrite the whole tree from the stored sources.
    /// </summary>
    public static void Refresh(Control c) {
        Apply(c);
        foreach (Control child in c.Controls) Refresh(child);
        c.Invalidate(true);
    }
}
