/*
 * Shows the outcome of one lesson or timed test as a stack of labels in a scrolling panel. When
 * the window closes, Choice holds the key of the button pressed ("retry", "next", "review" or
 * "back"), or "back" if the window was closed any other way. The constructor builds everything
 * once and keeps the labels whose figures ApplyServerResult may later replace. A message filter is
 * registered in OnShown and removed on close or dispose; it turns a fresh Enter press-and-release
 * into the "next" choice and swallows Space. The static Stars, Weak and Review helpers grade a
 * result, rank mistaken characters and build remedial text, and Verify checks them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal class LessonResultView : Form, IMessageFilter
{
    public string Choice = "back";
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);
    /// <summary>
    /// True while Enter is known to be down, so a press that began before this window appeared, or
    /// an auto-repeat, cannot advance.
    /// </summary>
    private bool resultEnterHeld;
    /// <summary>
    /// Set only by a fresh, unmodified Enter key-down; the matching key-up acts on it.
    /// </summary>
    private bool resultEnterAdvance;
    /// <summary>
    /// Records whether the filter is registered, so removal happens once even though both
    /// OnFormClosed and Dispose ask for it.
    /// </summary>
    private bool resultEnterFilter;
    private Label resultMetricLabel;
    private Label resultTimeLabel;
    private Label resultStarsLabel;
    private Label resultGoalLabel;
    private Label resultComparisonLabel;
    /// <summary>
    /// Kept from the constructor so Comparison can be rerun with server figures.
    /// </summary>
    private int? resultPriorWpm;
    private int? resultPriorAccuracy;
    private bool resultSpeedTest;
    /// <summary>
    /// Builds the line comparing this attempt with the earlier one. It reads resultPriorWpm.Value
    /// without a check, so it is only called when a prior WPM exists. A WPM gain gets an explicit
    /// plus, e.g. 32 against 28 gives "+4 WPM", while no change gives "0 WPM". The accuracy part is
    /// added only when a prior accuracy exists and uses &gt;= 0, so no change shows "+0".
    /// </summary>
    private string Comparison(int wpm, int accuracy)
    {
        bool english = Ui.Language == "en";
        string label = resultSpeedTest
            ? (english ? "Previous test of the same duration" : "একই সময়সীমার আগের পরীক্ষা")
            : (english ? "Previous best for this lesson" : "এই পাঠে পূর্বের সেরা");
        int wpmChange = wpm - resultPriorWpm.Value;
        string text = label + ": " + resultPriorWpm.Value + " WPM · " + (wpmChange > 0 ? "+" : "") + wpmChange + " WPM";
        if (!resultPriorAccuracy.HasValue) return text;
        int accuracyChange = accuracy - resultPriorAccuracy.Value;
        return text + (english ? " · Previous accuracy " : " · আগের নির্ভুলতা ")
            + resultPriorAccuracy.Value + "% · "
            + (accuracyChange >= 0 ? "+" : "") + accuracyChange
            + (english ? " pp" : " শতাংশ পয়েন্ট");
    }

    /// <summary>
    /// Labels are added top to bottom in display order, so each line that reads
    /// panel.Controls[Count - 1] must come straight after the add it refers to. A null assessment
    /// counts as evaluable. Stars are clamped to 0–5, and forced to 0 when the sample is too small.
    /// </summary>
    public LessonResultView(int wpm, int accuracy, int stars, int errors, double seconds, string weak, bool review, bool planned = false, bool speedTest = false, int? previousWpm = null, int completed = 0, int total = 600, int goal = 25, bool passed = false, TypingMetrics assessment = null, bool partialTest = false, int? previousAccuracy = null, string[] weakClusters = null, bool privatePractice = false, bool focusedDrill = false)
    {
        Text = Ui.Text("অনুশীলনের ফলাফল"); Size = new Size(710, 640); MinimumSize = new Size(600, 500);
        StartPosition = FormStartPosition.CenterParent; BackColor = Color.White; ForeColor = Color.FromArgb(48, 62, 75);
        Font = new Font("Nirmala UI", 12);
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(25), AutoScroll = true };
        Controls.Add(panel);
        // Captions pass through Ui.Text, and width is capped at 590 pixels so long texts wrap
        // instead of widening the panel.
        Action<string, int, Color> add = (caption, size, color) =>
            panel.Controls.Add(new Label { Text = Ui.Text(caption), Font = new Font("Nirmala UI", size, FontStyle.Bold), ForeColor = color, AutoSize = true, MaximumSize = new Size(590, 0), Margin = new Padding(5, 8, 5, 8) });
        Func<string, string, string> bilingual = (bn, en) => Ui.Language == "en" ? en : bn;
        bool evaluable = assessment == null || assessment.sufficientSample;
        stars = evaluable ? Math.Max(0, Math.Min(5, stars)) : 0;
        add(!evaluable ? bilingual("মূল্যায়নের জন্য আরও টাইপ করা দরকার", "More typing is needed for an evaluation")
            : (speedTest && !focusedDrill) ? bilingual("সময়ভিত্তিক পরীক্ষা শেষ", "Timed test finished") : bilingual("অনুশীলন শেষ", "Practice finished"), 23, ForeColor);
        if (privatePractice)
            add(bilingual("নিজের লেখা ও ফল শুধু এই সেশনে দেখা যাবে।", "Your text and results are available only in this session."), 11, ForeColor);
        if (evaluable)
        {
            // For example, 3 stars gives ★★★☆☆.
            add(new string('★', stars) + new string('☆', 5 - stars), 26, Color.FromArgb(121, 80, 0));
            resultStarsLabel = panel.Controls[panel.Controls.Count - 1] as Label;
        }
        // A dash replaces the percentage when the assessment reports no input at all.
        string resultAccuracy = assessment != null && !assessment.hasInput ? "—" : accuracy + "%";
        add(wpm + " WPM    " + resultAccuracy + bilingual(" সঠিক    ", " accuracy    ") + errors + bilingual(" ভুল", " errors"), 19, Color.FromArgb(27, 129, 82));
        resultMetricLabel = panel.Controls[panel.Controls.Count - 1] as Label;
        // Negative durations show as 00:00. The mm:ss format drops whole hours, so 3725 seconds
        // shows 02:05.
        add(bilingual("সময় ", "Time ") + TimeSpan.FromSeconds(Math.Max(0, seconds)).ToString(@"mm\:ss") + (evaluable ? "" : bilingual(" · প্রাথমিক হিসাব", " · preliminary estimate")), 11, Color.FromArgb(53, 70, 81));
        resultTimeLabel = panel.Controls[panel.Controls.Count - 1] as Label;
        // Stored for ApplyServerResult, which reuses Comparison with new figures.
        resultPriorWpm = previousWpm;
        resultPriorAccuracy = previousAccuracy;
        resultSpeedTest = speedTest;
        if (assessment != null)
        {
            add(bilingual("দৃশ্যমান অক্ষর: ", "Visible characters: ") + assessment.typedCount + bilingual(" · সংশোধিত ভুল: ", " · corrected errors: ") + assessment.correctedErrors
                + bilingual(" · বাকি ভুল: ", " · remaining errors: ") + assessment.uncorrectedErrors, 11, ForeColor);
            add(bilingual("WPM = সঠিক দৃশ্যমান অক্ষর ÷ ৫ ÷ মিনিট। কী চাপ ও অক্ষর এক জিনিস নয়।",
                "WPM = correct visible characters ÷ 5 ÷ minutes. Key presses and visible characters are different."), 10, ForeColor);
        }
        if (!evaluable)
        {
            add(partialTest
                ? bilingual("নির্বাচিত সময় পূর্ণ হওয়ার আগে পরীক্ষা শেষ করেছ। এটি স্টার, অর্জন বা সেরা গতির হিসাবে যোগ হয়নি।",
                    "The test ended before the selected duration. It does not earn stars, achievements or a personal best.")
                : bilingual("অন্তত ২৫টি দৃশ্যমান অক্ষর ও ১০ সেকেন্ডের নমুনা দরকার। এই চেষ্টা থেকে স্টার বা দক্ষতার দাবি করা হচ্ছে না।",
                    "An evaluation needs at least 25 visible characters and 10 seconds. This attempt earns no stars or mastery claim."),
                12, Color.FromArgb(144, 72, 20));
        }
        else
        {
            // The comparison label is only kept on this path, so ApplyServerResult updates it only
            // when an earlier result existed.
            if (previousWpm.HasValue)
            {
                add(Comparison(wpm, accuracy), 12, Color.FromArgb(28, 98, 95));
                resultComparisonLabel = panel.Controls[panel.Controls.Count - 1] as Label;
            }
            else if (!review && !focusedDrill)
                add(speedTest ? bilingual("এখনো একই ভাষা, সময়সীমা ও মাপের তুলনাযোগ্য আগের পরীক্ষা নেই।", "There is no comparable earlier test in this language, duration and measurement version.") : bilingual("এই লেখার সংস্করণে তুলনাযোগ্য আগের ফল নেই।", "There is no comparable previous result for this version of the passage."), 11, ForeColor);
            add(passed ? bilingual("এই চেষ্টায় লক্ষ্য পূরণ হয়েছে।", "This attempt met the goal.")
                 : bilingual("লেখা শেষ হয়েছে। লক্ষ্য পূরণ করতে আবার চর্চা করো বা পরের পাঠে যাও।",
                    "Passage finished. Practise again to meet the goal, or continue to the next lesson."), 12, ForeColor);
            resultGoalLabel = panel.Controls[panel.Controls.Count - 1] as Label;
        }
        // Timed tests show no course progress. The bar's Maximum is at least 1 and its Value is
        // capped at total, so 610 completed of 600 shows a full bar.
        if (!speedTest)
        {
            add(bilingual("লক্ষ্য পূরণ হয়েছে", "Lessons meeting the goal") + ": " + completed + " / " + total, 14, Color.FromArgb(28, 98, 95));
            panel.Controls.Add(new ProgressBar { Width = 590, Height = 15, Minimum = 0, Maximum = Math.Max(1, total), Value = Math.Min(completed, total), Margin = new Padding(5, 0, 5, 8) });
        }
        // Explicit weakClusters take precedence over splitting the weak string into graphemes.
        // Blanks and repeats are dropped, and at most three entries are shown, each passed through
        // BengaliKeys.Legend. An unevaluable attempt with nothing to practise shows no line here.
        string[] remedial = (weakClusters ?? TypingAssessment.Graphemes(weak ?? "")).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().Take(3).ToArray();
        if (evaluable || remedial.Length > 0)
            add(remedial.Length > 0
                ? bilingual("আরও চর্চা দরকার: ", "Practise these letters: ") + string.Join("  ", remedial.Select(BengaliKeys.Legend))
                : bilingual("এই নমুনায় নির্দিষ্ট দুর্বল অক্ষর ধরা পড়েনি। পরের অনুশীলন চালিয়ে যাও।", "No specific weak letters were identified in this sample. Continue practising."), 13, Color.FromArgb(44, 118, 176));
        // Two equal columns hold the retry and next buttons side by side.
        var grid = new TableLayoutPanel { Width = 590, Height = 58, ColumnCount = 2, RowCount = 1, Margin = new Padding(0, 6, 0, 0) };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        panel.Controls.Add(grid);
        // Each button stores its key in Choice and closes the form.
        Func<string, string, Button> makeButton = (caption, key) =>
        {
            var button = new Button { Name = "result-" + key, Text = Ui.Text(caption), Width = 180, Height = 46, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(250, 251, 252), Margin = new Padding(5) };
            button.Click += (s, e) => { Choice = key; Close(); };
            return button;
        };
        var retry = makeButton(Ui.Language == "en" ? "Try Again" : "আবার চেষ্টা করো", "retry"); retry.Dock = DockStyle.Fill; grid.Controls.Add(retry, 0, 0);
        // The caption is chosen in the order planned, speed test, review, then ordinary lesson,
        // but the button always reports "next".
        var next = makeButton(planned ? "পরের ধাপ →" : speedTest ? "ড্যাশবোর্ডে ফিরুন" : review ? "লেসনের তালিকা" : (Ui.Language == "en" ? "Next Lesson" : "পরের লেসন →"), "next"); next.Dock = DockStyle.Fill; grid.Controls.Add(next, 1, 0);
        var actions = new FlowLayoutPanel { AutoSize = true, MaximumSize = new Size(610, 0) }; panel.Controls.Add(actions);
        // The remedial practice button appears only in ordinary sessions that found letters to
        // practise.
        if (!privatePractice && !focusedDrill && remedial.Length > 0) actions.Controls.Add(makeButton(bilingual("২ মিনিটের অনুশীলন", "2-minute practice"), "review"));
        actions.Controls.Add(makeButton(speedTest ? bilingual("ড্যাশবোর্ডে ফিরুন", "Dashboard") : "লেসনের তালিকা", "back")); Ui.Attach(this);
    }
    /// <summary>
    /// Samples Enter's current state (high bit set means down) before installing the filter. An
    /// Enter still held from the previous screen therefore counts as held, and its release does not
    /// choose next.
    /// </summary>
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        resultEnterHeld = (GetAsyncKeyState(13) & 0x8000) != 0;
        Application.AddMessageFilter(this);
        resultEnterFilter = true;
    }

    /// <summary>
    /// Sees every message in the application's queue, so it ignores everything unless this form is
    /// active or holds focus. Only key-down and key-up messages (0x100, 0x101) are examined. Space
    /// is always swallowed, other keys pass through, and Enter is swallowed as well. Enter with any
    /// modifier held cancels a pending advance.
    /// </summary>
    public bool PreFilterMessage(ref Message message)
    {
        if (IsDisposed || (!ContainsFocus && Form.ActiveForm != this)) return false;
        if (message.Msg != 0x100 && message.Msg != 0x101) return false;
        if (message.WParam.ToInt32() == 0x20) return true;
        if (message.WParam.ToInt32() != 0x0D) return false;
        if (ModifierKeys != Keys.None)
        {
            resultEnterAdvance = false;
            return true;
        }
        // A key-down arms the advance only when Enter was not already held and bit 30 of LParam,
        // the previous-key-state flag, is clear. Auto-repeats and a carried-over press are thus
        // ignored.
        if (message.Msg == 0x100)
        {
            bool held = (message.LParam.ToInt64() & (1 << 30)) != 0;
            if (!resultEnterHeld && !held) resultEnterAdvance = true;
            resultEnterHeld = true;
            return true;
        }
        // The key-up consumes the armed flag and clears both flags before acting, so one
        // press-release pair advances at most once.
        bool advance = resultEnterAdvance;
        resultEnterHeld = resultEnterAdvance = false;
        if (advance)
        {
            Choice = "next";
            Close();
        }
        return true;
    }
    /// <summary>
    /// Losing activation clears the Enter state, so a press begun elsewhere cannot complete here.
    /// </summary>
    protected override void OnDeactivate(EventArgs e)
    {
        resultEnterAdvance = false;
        resultEnterHeld = false;
        base.OnDeactivate(e);
    }
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        RemoveResultEnterFilter();
        base.OnFormClosed(e);
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing) RemoveResultEnterFilter();
        base.Dispose(disposing);
    }
    private void RemoveResultEnterFilter()
    {
        if (!resultEnterFilter) return;
        Application.RemoveMessageFilter(this);
        resultEnterFilter = false;
    }
    /// <summary>
    /// Overwrites the shown figures with a server result. Each label is touched only if the
    /// constructor created it, so an unevaluable view gains no stars or goal line. Stars are
    /// clamped to 0–5 again.
    /// </summary>
    public void ApplyServerResult(Result result)
    {
        if (IsDisposed || result == null) return;
        bool english = Ui.Language == "en";
        if (resultMetricLabel != null)
            resultMetricLabel.Text = result.wpm + " WPM    " + result.accuracy + (english ? "% accuracy    " : "% সঠিক    ") + result.errors + (english ? " errors" : " ভুল");
        if (resultTimeLabel != null)
            resultTimeLabel.Text = (english ? "Time " : "সময় ") + TimeSpan.FromSeconds(Math.Max(0, result.seconds)).ToString(@"mm\:ss") + (english ? " · server-recomputed" : " · সার্ভারে পুনর্গণিত");
        if (resultStarsLabel != null)
            resultStarsLabel.Text = new string('★', Math.Max(0, Math.Min(5, result.stars))) + new string('☆', 5 - Math.Max(0, Math.Min(5, result.stars)));
        if (resultGoalLabel != null)
            resultGoalLabel.Text = result.passed ? (english ? "This attempt met the goal." : "এই চেষ্টায় লক্ষ্য পূরণ হয়েছে।") : (english ? "Build accuracy first, then increase speed gradually." : "আগে নির্ভুলতা বাড়াও, তারপর ধীরে ধীরে গতি বাড়াও।");
        if (resultComparisonLabel != null && resultPriorWpm.HasValue)
            resultComparisonLabel.Text = Comparison(result.wpm, result.accuracy);
    }

    /// <summary>
    /// Below 95% accuracy, accuracy alone sets the grade; the top two grades also need the target
    /// WPM. For example, 99% at 24 WPM with target 25 gives 3, because missing the target falls
    /// through to the accuracy-only tiers.
    /// </summary>
    public static int Stars(int wpm, int accuracy, int target)
    {
        if (accuracy >= 98 && wpm >= target) return 5;
        if (accuracy >= 95 && wpm >= target) return 4;
        if (accuracy >= 90) return 3;
        if (accuracy >= 80) return 2;
        return 1;
    }
    /// <summary>
    /// Orders mistaken characters by count, breaks ties by character order and keeps the six worst;
    /// {ক:5, ম:2} gives "কম".
    /// </summary>
    public static string Weak(Dictionary<char, int> mistakes) =>
        new string(mistakes.OrderByDescending(k => k.Value).ThenBy(k => k.Key).Take(6).Select(k => k.Key).ToArray());
    /// <summary>
    /// Picks up to 24 distinct words longer than one character that contain any weak character. If
    /// none match, it uses the first 16 space-separated words instead. The words are repeated,
    /// space-joined, until the text reaches at least 400 characters. An empty pick returns the
    /// original text.
    /// </summary>
    public static string Review(string text, string weak)
    {
        var matched = text.Split(new[] { ' ', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.Length > 1 && w.Any(c => weak.Contains(c))).Distinct().Take(24).ToArray();
        if (matched.Length == 0)
            matched = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Take(16).ToArray();
        string one = string.Join(" ", matched);
        if (one.Length == 0) return text;
        string review = one;
        while (review.Length < 400) review += " " + one;
        return review;
    }
    /// <summary>
    /// Throws on the first mismatch in star grading, weak-key ranking or remedial word choice.
    /// </summary>
    public static void Verify()
    {
        if (Stars(25, 98, 25) != 5 || Stars(24, 99, 25) != 3 || Stars(25, 95, 25) != 4) throw new Exception("Result stars");
        var k = new Dictionary<char, int> { { 'ক', 5 }, { 'ম', 2 } };
        if (Weak(k) != "কম") throw new Exception("Weak-key ranking");
        if (!Review("কমল ভালো মানুষ", "ক").Contains("কমল")) throw new Exception("Remedial words");
    }
}
