/*
 * Tracks where a learner is in each language course and sends them either to a first-run
 * introduction or back into the course. A learning profile is stored as JSON in the data folder.
 * Each save reads the current profile first and changes only a few fields, so other saved values
 * are kept. ResumeDestination combines the per-language checkpoint with recorded results to choose
 * a lesson index and an end-of-course flag. BeginLearning uses that flag to decide whether the
 * introduction still applies. The introduction saves language and level, then leads to a guided
 * tutorial, a 60-second speed test or the course.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Drawing;
using System.Windows.Forms;

public partial class Studio : Form {
    /// <summary>
    /// A saved lesson id that is found wins: the result is one past it when finished, clamped to
    /// the last index. For example, 10 lessons with a finished checkpoint at index 9 give
    /// Math.Min(10, 9) = 9. Otherwise it returns the first lesson without a passing record, or the
    /// last index when all have passed (0 for an empty array).
    /// </summary>
    public static int ResolveResumeIndex(Lesson[] lessons, Dictionary<string,Result> records, string savedId, bool finished) {
        int found = Array.FindIndex(lessons, l => l.id == savedId);
        if (found >= 0) return Math.Min(found + (finished ? 1 : 0), lessons.Length - 1);
        found = Array.FindIndex(lessons, l => !records.ContainsKey(l.id) || !records[l.id].passed);
        return found >= 0 ? found : Math.Max(0, lessons.Length - 1);
    }
    /// <summary>
    /// A per-language checkpoint takes priority. Without one, the older lastLesson index is used
    /// only if the profile's language matches and the index is in range. In that case, finished
    /// means any result exists for that lesson, passed or not.
    /// </summary>
    int ResumeDestination(string language, LearningProfile profile, out bool atEnd) {
        Lesson[] lessons = courses[language];
        LessonCheckpoint c = null; if (profile.lastByLanguage != null) profile.lastByLanguage.TryGetValue(language, out c);
        string savedId = c != null ? c.lessonId : (profile.language == language && profile.lastLesson >= 0 && profile.lastLesson < lessons.Length) ? lessons[profile.lastLesson].id : null;
        bool finished = c != null ? c.finished : (savedId != null && results.ContainsKey(savedId));
        // && binds tighter than ||, so this is true either when the finished checkpoint is the
        // last lesson, or when every lesson has a passing result.
        atEnd = finished && savedId == lessons[lessons.Length - 1].id || lessons.All(l => results.ContainsKey(l.id) && results[l.id].passed);
        return ResolveResumeIndex(lessons, results, savedId, finished);
    }
    void OpenCourseReview() {
        // Filters are reset to the first chapter and page, an empty query and the "all" status
        // before Library draws the catalog.
        catalogChapter = catalogPage = 0; catalogQuery = ""; catalogStatus = "all";
        Library();
    }
    LearningProfile ReadLearning() {
        // In test mode nothing is read from disk, so tests start from a default profile.
        if (testing) return new LearningProfile();
        try {
            string native = Path.Combine(dataDir, "native-learning-profile.json");
            // Any exception, including a malformed file, falls through to a fresh default profile,
            // so a damaged file behaves like a first run.
            if (File.Exists(native)) return json.Deserialize<LearningProfile>(File.ReadAllText(native)) ?? new LearningProfile();
            string legacy = Path.Combine(dataDir, "learning-profile.json");
            // The legacy file is accepted only when it has a top-level "lastLesson" key; otherwise
            // it is ignored.
            if (File.Exists(legacy)) { string raw = File.ReadAllText(legacy); var objects = json.Deserialize<Dictionary<string, object>>(raw); if (objects != null && objects.ContainsKey("lastLesson")) return json.Deserialize<LearningProfile>(raw) ?? new LearningProfile(); }
        } catch {}
        return new LearningProfile();
    }
    void WriteLearning(LearningProfile value) {
        if (testing) return;
        string path = Path.Combine(dataDir, "native-learning-profile.json");
        // A uniquely named temporary file is written first and then swapped into place, so the
        // profile file is never left half-written.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            File.WriteAllText(temporary, json.Serialize(value), new UTF8Encoding(false));
            // I/O and access errors are swallowed, so a failed save is silent and the previous
            // file stays as it was. The finally block removes a leftover temporary file.
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        } catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        finally { if (File.Exists(temporary)) { try { File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { } } }
    }
    void RememberLesson(int n) {
        // Tests, speed tests and reviews return early so they never move the course checkpoint. n
        // must be a valid index into courses[mode].
        if (testing || speedTesting || reviewing) return;
        LearningProfile p = ReadLearning();
        p.language = mode; p.lastLesson = n;
        if (p.lastByLanguage == null) p.lastByLanguage = new Dictionary<string, LessonCheckpoint>();
        // Starting a lesson stores it as not finished, so ResolveResumeIndex resumes at this same
        // lesson.
        p.lastByLanguage[mode] = new LessonCheckpoint{ lessonId = courses[mode][n].id, finished = false };
        WriteLearning(p);
    }
    void RememberFinishedLesson() {
        if (testing || speedTesting || reviewing || current == null) return;
        LearningProfile p = ReadLearning();
        if (p.lastByLanguage == null) p.lastByLanguage = new Dictionary<string, LessonCheckpoint>();
        // finished = true makes the next resume advance one lesson past this one. The older
        // lastLesson field is also kept in step with index.
        p.lastByLanguage[mode] = new LessonCheckpoint{ lessonId = current.id, finished = true };
        p.language = mode; p.lastLesson = index;
        WriteLearning(p);
    }
    Button Primary(string text, Action action, int width = 310) {
        // A Button variant: 44 pixels tall, white text on the mint colour, with no border.
        Button b = Button(text, action, width); b.Height = 44; b.BackColor = mint; b.ForeColor = Color.White; b.FlatAppearance.BorderSize = 0; return b;
    }
    void BeginLearning() {
        LearningProfile p = ReadLearning();
        // Only the atEnd flag is used here; the computed resume index is discarded.
        bool atEnd; ResumeDestination(mode, p, out atEnd);
        // The introduction appears only for a learner who has not been introduced, is not at the
        // course end, and has no checkpoint or result in this language.
        if (!p.introduced && !atEnd && ((p.lastByLanguage == null || !p.lastByLanguage.ContainsKey(mode)) && !courses[mode].Any(l => results.ContainsKey(l.id))))
            LearningIntroduction();
        else ContinueCourse(mode);
    }
    void LearningIntroduction() {
        var panel = Stack(); int width = Math.Max(700, content.ClientSize.Width - 90); panel.Width = width;
        panel.Controls.Add(Label(LX("নিজের শেখার পথ বেছে নাও", "Choose your learning path"), 27, mint));
        panel.Controls.Add(Label(LX("লগইন ছাড়াই শুরু করা যায়। এটি ল্যাপটপ ও ডেস্কটপের বাস্তব কীবোর্ডের কোর্স।", "Start without signing in. This course uses your laptop or desktop physical keyboard."), 12));
        FlowLayoutPanel choices = new FlowLayoutPanel{ Width = width, Height = 190, WrapContents = false }; panel.Controls.Add(choices);
        GroupBox languageGroup = new GroupBox{ Text = LX("১. শেখার ভাষা", "1. Course language"), Width = 310, Height = 170, Padding = new Padding(12) };
        RadioButton english = new RadioButton{ Text = "English", Location = new Point(20,45), Width = 250, Checked = mode == "english" };
        RadioButton bangla = new RadioButton{ Text = "বাংলা · বিজয়-ধাঁচের Unicode", Location = new Point(20,90), Width = 275, Checked = mode == "unicode" };
        languageGroup.Controls.AddRange(new Control[]{english,bangla}); choices.Controls.Add(languageGroup);
        GroupBox levelGroup = new GroupBox{ Text = LX("২. এখন কতটা পারো?", "2. Your experience"), Width = 330, Height = 170, Padding = new Padding(12) };
        RadioButton newer = new RadioButton{ Text = LX("একেবারে নতুন", "New to typing"), Location = new Point(20,35), Width = 290, Checked = true };
        RadioButton some = new RadioButton{ Text = LX("কিছুটা পারি", "Some experience"), Location = new Point(20,75), Width = 290 };
        RadioButton testOnly = new RadioButton{ Text = LX("শুধু গতি যাচাই করতে চাই", "I want a typing test"), Location = new Point(20,115), Width = 290 };
        levelGroup.Controls.AddRange(new Control[]{newer,some,testOnly}); choices.Controls.Add(levelGroup);
        FlowLayoutPanel guide = CoachCard(width);
        guide.Controls.Add(Label(LX("বাংলা ইনপুট কীভাবে কাজ করে", "How Bengali input works"), 19));
        guide.Controls.Add(Label(LX("এখানে স্থির physical-key Unicode ইনপুট আছে: J → ক, Shift + J → খ, J তারপর F → কা।\nG তারপর D → ই; J, G, K → ক্ত। এটি phonetic Avro নয়।\nঅ্যাপের ভেতরেই বাংলা তৈরি হয়; Windows ইনপুট English রাখো। বাইরে বিজয়/অভ্র চালানোর প্রয়োজন নেই।", "Built-in fixed physical-key Unicode input: J → ক, Shift + J → খ, J then F → কা.\nG then D → ই; J, G, K → ক্ত. This is not phonetic Avro.\nThe app creates Bengali directly. Keep the Windows input language English; an external Bengali IME is not required."), 12));
        panel.Controls.Add(guide);
        // The profile is re-read just before saving, so fields written elsewhere survive. Without
        // the tutorial, both "some" and "test" levels go to the 60-second speed test; only "new"
        // goes straight to the course.
        Action<bool> proceed = delegate(bool tutorial) {
            mode = bangla.Checked ? "unicode" : "english";
            LearningProfile value = ReadLearning(); value.introduced = true; value.language = mode;
            value.level = testOnly.Checked ? "test" : some.Checked ? "some" : "new";
            WriteLearning(value); if (tutorial) { LearningTutorial(); return; }
            if (value.level != "new") { StartSpeedTest(60, false); return; }
            ContinueCourse(mode);
        };
        panel.Controls.Add(Primary(LX("৩০ সেকেন্ডে কী ব্যবহার দেখে নাও →", "Try the 30-second key guide →"), delegate { proceed(true); }, 390));
        panel.Controls.Add(Button(LX("পরিচিতি এড়িয়ে শুরু করো", "Skip introduction and start"), delegate { proceed(false); }, 330));
        NativeTheme.Refresh(panel);
    }
    void LearningTutorial() {
        var panel = Stack(); int width = Math.Max(700, content.ClientSize.Width - 90); panel.Width = width;
        bool banglaTutorial = mode == "unicode";
        string tutorialLetter = banglaTutorial ? "ক" : "j";
        string tutorialBaseline = tutorialLetter + " ";
        // tutorialStep runs from 0 to 4 (letter, space, wrong key, backspace, done).
        // resettingTutorial stops the clearing assignment below from re-entering this handler.
        int tutorialStep = 0; bool resettingTutorial = false;
        panel.Controls.Add(Label(LX("কী, স্পেস ও ভুল সংশোধন", "Keys, Space and correction"), 27, mint));
        panel.Controls.Add(Label(LX("এটি ছোট পরিচিতি—কোনো ফল বা স্টার সেভ হবে না।", "This is a short guide. It does not save results or award stars."), 12));
        Label instruction = Label(LX("১. J চাপো।", "1. Press J."), 22, mint); instruction.Name = "tutorial-instruction"; panel.Controls.Add(instruction);
        Label source = Label(tutorialLetter + " " + tutorialLetter, 36); source.Tag = "no-ui-translation"; panel.Controls.Add(source);
        GameInput input = new GameInput{ BanglaMode = banglaTutorial, Width = 600, Height = 45, Font = new Font("Nirmala UI",22), ShortcutsEnabled = false };
        panel.Controls.Add(input);
        input.TextChanged += delegate {
            // Intermediate states of a multi-key Bengali entry are ignored, so steps react only to
            // finished characters.
            if (resettingTutorial || input.Composing || input.PendingPrefix) return;
            // Normalize (form C) makes composed and decomposed Bengali forms compare equal to the
            // expected strings.
            string typed = input.Text.Normalize();
            // At step 2, any extra text other than the expected letter counts as the error. With
            // English, "j x" is 3 long, longer than "j ", and differs from "j j", so it moves to
            // step 3.
            if (tutorialStep == 0 && typed == tutorialLetter) { tutorialStep = 1; source.ForeColor = mint; instruction.Text = LX("২. এবার Space চাপো।", "2. Now press Space."); }
            else if (tutorialStep == 1 && typed == tutorialBaseline) { tutorialStep = 2; instruction.Text = LX("৩. এবার J ছাড়া অন্য কোনো অক্ষরের কী চাপো—ভুলের সংকেত দেখো।", "3. Press a letter key other than J to see an error."); }
            else if (tutorialStep == 2 && typed.Length > tutorialBaseline.Length && typed != tutorialBaseline + tutorialLetter) { tutorialStep = 3; source.ForeColor = red; error.Play(); instruction.Text = LX("৪. Backspace দিয়ে ভুল অক্ষরটি সরাও।", "4. Remove the wrong character with Backspace."); }
            else if (tutorialStep == 3 && typed == tutorialBaseline) { tutorialStep = 4; source.ForeColor = mint; instruction.Text = LX("✓ ঠিক হয়েছে। সঠিক অংশ সবুজ, ভুল অংশ লাল; Backspace দিয়ে সংশোধন করা যায়।", "✓ Correct. Green means correct, red means an error. Backspace lets you correct it."); input.ReadOnly = true; }
            else if (tutorialStep < 2 && typed.Length > tutorialBaseline.Length) { resettingTutorial = true; input.Text = ""; resettingTutorial = false; tutorialStep = 0; instruction.Text = LX("আবার J দিয়ে শুরু করো।", "Start again with J."); }
        };
        panel.Controls.Add(Primary(LX("এবার নিজের প্রথম লেসন →", "Start your first lesson →"), delegate { ContinueCourse(mode); }, 360));
        panel.Controls.Add(Button(LX("ফিরে যাও", "Back"), LearningIntroduction, 180));
        NativeTheme.Refresh(panel);
        // Focus is queued on the message loop, so it runs after the panel has been added and
        // shown.
        BeginInvoke(new Action(() => input.Focus()));
    }
}
