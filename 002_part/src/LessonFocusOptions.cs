/*
 * The learner's lesson-view preferences, kept as lesson-view.json in the data folder. Read gives
 * the defaults when the file is missing or unreadable and never writes; Save replaces the file
 * through a temporary copy.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

class LessonFocusOptions {
    public bool Keyboard = true, Hands = true, Stats, FeedbackMarks;
    /// <summary>20, 24 or 30 for Normal, Roomy and Wide; other stored values are kept as they are.</summary>
    public int LineSpacing = 20;
    public static LessonFocusOptions Read(string dataDir) {
        string file = Path.Combine(dataDir, "lesson-view.json");
        try { if (File.Exists(file)) return new JavaScriptSerializer().Deserialize<LessonFocusOptions>(File.ReadAllText(file)) ?? new LessonFocusOptions(); }
        catch (Exception) { }
        return new LessonFocusOptions();
    }
    public void Save(string dataDir) {
        string file = Path.Combine(dataDir, "lesson-view.json"), temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        Directory.CreateDirectory(dataDir);
        File.WriteAllText(temporary, new JavaScriptSerializer().Serialize(this), new UTF8Encoding(false));
        if (File.Exists(file)) File.Replace(temporary, file, null); else File.Move(temporary, file);
    }
}
