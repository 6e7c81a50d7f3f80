/*
 * Holds the navigation and window event handlers for the main Studio form, along with small
 * predicates and key selectors used in LINQ queries, the chapter and drill tables, and a
 * self-check for cloud profiles. The self-check runs NativeCloudSync against an in-memory
 * CloudVerificationTransport that imitates the server's login, state, sync and logout endpoints.
 * It walks one sequence: save guest progress, link an account, sync, switch profile, sync again,
 * disconnect and switch back. At each step it asserts that guest and account results never cross.
 * Window handlers reload shared settings when the form is activated, save when it closes, and
 * forward system theme changes to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;

public partial class Studio : Form {
    /// <summary>
    /// Builds a fixed passing or failing result record whose only varying field is the speed, so
    /// the assertions can tell uploads apart by lesson key and wpm.
    /// </summary>
    private static Result CloudResult(int speed, bool passed) {
        return new Result { wpm = speed, accuracy = 98, passed = passed, date = "2026-10-26T00:00:00Z", stars = 5, seconds = 60, errors = 0, weak = "" };
    }
    /// <summary>
    /// Fails through CloudAssert if either UI language rewrites the brand word, or if guest and
    /// account progress leak into each other. Every directory and endpoint is synthetic, so the
    /// check runs against a fresh temp folder.
    /// </summary>
    private static void VerifyCloudProfileBoundary() {
        // The language is switched for each loop pass, so the user's choice is restored in finally
        // even if an assertion throws.
        string previousLanguage = Ui.Language;
        try {
            foreach (string language in new string[] { "bn", "en" }) {
                Ui.Language = language;
                CloudAssert(Ui.Text("Google") == "Google", "Google brand was corrupted by a partial-word translation");
            }
        } finally { Ui.Language = previousLanguage; }
        // A GUID suffix gives each run its own folder, so earlier runs cannot leave progress files
        // behind.
        string root = Path.Combine(Path.GetTempPath(), "typovelle-profile-boundary-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        var guest = new Dictionary<string, Result> { { "english-11", CloudResult(27, true) } };
        ProgressStore.Save(Path.Combine(root, "progress.json"), guest);
        // The raw guest file text is kept so that it can later be compared byte for byte after the
        // account sync.
        string guestFile = File.ReadAllText(Path.Combine(root, "progress.json"));
        var transport = new CloudVerificationTransport();
        using (var cloud = new NativeCloudSync(root, transport.Send))
        using (var studio = new Studio(true)) {
            // The transport answers the first poll with 202 pending and the second with the link,
            // so two polls are needed before the account is connected.
            var login = cloud.BeginLoginAsync(System.Threading.CancellationToken.None).GetAwaiter().GetResult();
            cloud.PollLoginAsync(login, System.Threading.CancellationToken.None).GetAwaiter().GetResult();
            cloud.PollLoginAsync(login, System.Threading.CancellationToken.None).GetAwaiter().GetResult();
            // Setting testing to false lets Save and the sync paths act as they would for a real
            // user; the finally block sets it back to true.
            studio.cloud = cloud; studio.cloudRoot = root; studio.dataDir = root; studio.results = guest; studio.testing = false;
            try {
                // Right after linking, this sync must upload nothing, so SyncWrites stays 0 and
                // the guest lesson english-11 never reaches the server.
                studio.SynchronizeCloud().GetAwaiter().GetResult();
                CloudAssert(transport.SyncWrites == 0 && !transport.Results.ContainsKey("english-11"), "Guest result uploaded during new-link transition");
                // Switching profiles must empty the in-memory results and move dataDir to the
                // account folder before any account data is written.
                studio.SwitchCloudProfile();
                CloudAssert(studio.results.Count == 0 && studio.dataDir == cloud.AccountDirectory, "New Gmail reused guest RAM or data folder");
                studio.results["english-2"] = CloudResult(29, true);
                studio.SynchronizeCloud().GetAwaiter().GetResult();
                CloudAssert(transport.Results.ContainsKey("english-2") && !transport.Results.ContainsKey("english-11"), "Selected Gmail did not sync separately");
                CloudAssert(File.ReadAllText(Path.Combine(root, "progress.json")) == guestFile, "Account sync changed guest files");
                cloud.DisconnectAsync(System.Threading.CancellationToken.None).GetAwaiter().GetResult();
                // After disconnecting, the guest profile is reloaded from disk, so english-11
                // comes back and the account's english-2 must be absent.
                studio.SwitchCloudProfile();
                CloudAssert(studio.results.ContainsKey("english-11") && !studio.results.ContainsKey("english-2"), "Logout mixed account and guest results");
            } finally { studio.testing = true; }
        }
    }
    /// <summary>
    /// Any failure, including a failed assertion or network error inside the async command, only
    /// sets the process exit code to 1; nothing is rethrown.
    /// </summary>
    private static void ConnectCloudCommand(string[] args) {
        try { ConnectCloudCommandAsync(args).GetAwaiter().GetResult(); }
        catch { Environment.ExitCode = 1; }
    }
    /// <summary>
    /// Navigation buttons take the header colour and have no border, so only the hover colour marks
    /// the button under the mouse.
    /// </summary>
    private void AddNavigationButton(string caption, Action action, int width) {
        var button = Button(caption, action, width);
        button.BackColor = header.BackColor;
        button.ForeColor = Color.White;
        button.FlatAppearance.BorderSize = 0;
        button.FlatAppearance.MouseOverBackColor = Color.FromArgb(60, 78, 91);
        navigation.Controls.Add(button);
    }
    private void OpenSettings() { Settings(); }
    private void OpenCoachDashboard() { CoachDashboard(); }
    private void OpenAllLibrary() { AllLibrary(); }
    private void OpenEnglishLibrary() { mode = "english"; Library(); }
    private void OpenUnicodeLibrary() { mode = "unicode"; Library(); }
    private void OpenGame() { Game(0); }
    private void OpenMotivation() { Motivation(); }
    /// <summary>
    /// The URL opens through the shell's default handler, and any failure is shown in a message box
    /// instead of propagating.
    /// </summary>
    private static void OpenWebsite() {
        try {
            string siteUrl = "https://typing-studio.example/";
            Process.Start(new ProcessStartInfo(siteUrl) { UseShellExecute = true });
        } catch (Exception exception) { MessageBox.Show(exception.Message); }
    }
    /// <summary>
    /// Each visible JourneyRow gets a depth equal to its centre's offset from the viewport centre,
    /// divided by the viewport height. For a height of 400 with a row at top 300 and height 100,
    /// this gives (350 − 200) / 400 = 0.375. Rows that are off screen are skipped.
    /// </summary>
    private void OnContentScroll(object s, ScrollEventArgs e) {
        foreach (JourneyRow row in Descendants(content).OfType<JourneyRow>()) {
            var rect = content.RectangleToClient(row.RectangleToScreen(row.ClientRectangle));
            if (rect.IntersectsWith(content.ClientRectangle))
                row.UpdateDepth((float)(rect.Top + rect.Height / 2 - content.Height / 2) / Math.Max(1, content.Height));
        }
    }
    private void OnMetricsChanged(object s, EventArgs e) { UpdateMetrics(); }
    /// <summary>
    /// The timer is stopped first so no tick runs during saving. Key samples are always saved, but
    /// progress is saved only outside test mode.
    /// </summary>
    private void OnStudioClosing(object s, FormClosingEventArgs e) {
        timer.Stop();
        SaveNativeKeySamples();
        if (!testing) Save();
    }
    private void OnStudioClosed(object s, FormClosedEventArgs e) {
        // Sound players and their streams are released only after the form has closed, because the
        // closing handler may still play or save.
        timer.Dispose(); click.Dispose(); error.Dispose(); clickStream.Dispose(); errorStream.Dispose();
    }
    /// <summary>
    /// Settings may have been changed elsewhere, so they are reloaded on activation. The old values
    /// are captured first so that only the parts that actually changed are rebuilt: appearance,
    /// audio, the passage font, translated text and an open settings page.
    /// </summary>
    private void OnStudioActivated(object s, EventArgs e) {
        RefreshShared();
        if (!testing) {
            string previousLanguage = Ui.Language;
            double previousVolume = Ui.Volume;
            string previousTheme = Ui.Theme;
            bool previousDark = NativeTheme.Dark;
            Ui.Load();
            if (previousTheme != Ui.Theme || previousDark != NativeTheme.Dark) RefreshAppearance();
            lessonFont = Ui.FontSize;
            if (Ui.Volume != previousVolume) ReloadAudio();
            // The passage font is swapped only while a lesson is running and its control is still
            // alive, which avoids touching a disposed control.
            if (current != null && passage != null && !passage.IsDisposed && passage.Font.Size != lessonFont)
                passage.Font = FocusFont();
            if (previousLanguage != Ui.Language) Ui.Refresh(this);
            if (settingsVisible) Settings();
        }
    }
    /// <summary>
    /// Only the "system" theme follows OS preference changes. This event can arrive off the UI
    /// thread, so the refresh is marshalled with BeginInvoke, and an exception raised when the
    /// handle goes away meanwhile is ignored.
    /// </summary>
    private void OnUserPreferenceChanged(object sender, Microsoft.Win32.UserPreferenceChangedEventArgs args) {
        if (Ui.Theme == "system" && !IsDisposed && IsHandleCreated) {
            try { BeginInvoke(new Action(RefreshAppearance)); } catch (InvalidOperationException) { }
        }
    }
    private void ShowBengaliDashboard() { mode = "unicode"; CoachDashboard(); }
    private void ShowEnglishDashboard() { mode = "english"; CoachDashboard(); }
    private bool IsCurrentLanguage(PracticeSession s) { return s.language == mode; }
    private static double ActiveSeconds(PracticeSession s) { return s.activeSeconds; }
    private static DateTime SessionDay(PracticeSession s) { return PracticeStore.Day(s.date); }
    private static DateTime SameDay(DateTime d) { return d; }
    private static DateTime SessionDayKey(PracticeSession s) { return PracticeStore.Day(s.date); }
    /// <summary>
    /// The threshold of 600 active seconds means a day counts as full at ten minutes of typing,
    /// summed across all of that day's sessions.
    /// </summary>
    private static bool IsFullPracticeDay(IGrouping<DateTime, PracticeSession> group) { return group.Sum(s => s.activeSeconds) >= 600; }
    private static int SessionSpeed(PracticeSession s) { return s.wpm; }
    private static bool IsTest(PracticeSession s) { return s.kind == "test"; }
    private static int KeyCount(KeyValuePair<string, int> k) { return k.Value; }
    /// <summary>
    /// Setting dailyStage to −1 marks the run as outside the daily plan before the adaptive text is
    /// started.
    /// </summary>
    private void StartAdaptiveLesson() { dailyStage = -1; Start(0, AdaptiveLesson(), false, 0); }
    private static bool IsAccurate(PracticeSession s) { return s.accuracy >= 98; }
    /// <summary>
    /// A qualifying test must be a full test, not a drill, at 25 wpm or more with at least 95
    /// accuracy. A 30 wpm test at 94 accuracy fails this check.
    /// </summary>
    private static bool IsQualifyingTest(PracticeSession s) { return s.kind == "test" && s.scope != "drill" && s.wpm >= 25 && s.accuracy >= 95; }
    private bool IsEligibleForMode(PracticeSession s) { return s.language == mode && PracticeStore.Eligible(s); }
    private bool IsLessonPassed(Lesson l) { return results.ContainsKey(l.id) && results[l.id].passed; }
    private void StartOneMinuteTest() { StartSpeedTest(60, false); }
    private void ShowBengaliCoach() { mode = "unicode"; CoachDashboard(); }
    private void ShowEnglishCoach() { mode = "english"; CoachDashboard(); }
    private bool MatchesMode(PracticeSession s) { return s.language == mode; }
    private static double SessionActiveSeconds(PracticeSession s) { return s.activeSeconds; }
    /// <summary>
    /// Only full tests measured as "grapheme-v1" pass this filter, so scores taken with another
    /// measurement are not mixed in.
    /// </summary>
    private static bool IsGraphemeTest(PracticeSession s) { return s.kind == "test" && s.scope != "drill" && PracticeStore.Measurement(s) == TypingAssessment.Version; }
    private static int SessionWpm(PracticeSession s) { return s.wpm; }
    private static int WeakKeyCount(KeyValuePair<string, int> x) { return x.Value; }
    private static string WeakKeyLegend(KeyValuePair<string, int> x) { return BengaliKeys.Legend(x.Key); }
    private void StartAdaptivePractice() { dailyStage = -1; Start(0, AdaptiveLesson(), false, 0); }
    private static DateTime SessionDate(PracticeSession s) { return PracticeStore.Day(s.date); }
    private static DateTime SessionDateKey(PracticeSession s) { return PracticeStore.Day(s.date); }
    private static bool IsTenMinuteDay(IGrouping<DateTime, PracticeSession> g) { return g.Sum(s => s.activeSeconds) >= 600; }
    private static bool IsHighAccuracy(PracticeSession s) { return s.accuracy >= 98; }
    private static bool IsSpeedGoalMet(PracticeSession s) { return s.wpm >= 25 && s.accuracy >= 95; }
    private static IEnumerable<Lesson> LessonsOf(Lesson[] x) { return x; }
    private static string LessonId(Lesson x) { return x.id; }
    private static IEnumerable<KeyCap> KeysOf(KeyCap[] row) { return row; }
    private static bool IsPrintable(KeyCap k) { return k.Printable; }
    private static bool IsNotEmpty(string s) { return s.Length > 0; }
    private static int TextLength(string s) { return s.Length; }
    private static string LessonKey(Lesson lesson) { return lesson.id; }
    /// <summary>
    /// Lesson numbers start at 1 and list indexes start at 0, so index 4 matches lesson number 5.
    /// </summary>
    private static bool IsLessonNumber(Lesson lesson, int index) { return lesson.number == index + 1; }
    private static bool IsTrue(bool value) { return value; }
    /// <summary>
    /// The medium range is 25 to 199 characters; a text of exactly 200 characters falls outside it.
    /// </summary>
    private static bool IsMediumLesson(Lesson lesson) { return lesson.text.Length >= 25 && lesson.text.Length < 200; }
    /// <summary>
    /// These button and label finders match visible English caption text, so they only find
    /// controls while their captions contain those exact words.
    /// </summary>
    private static bool IsStartLearningButton(Button button) { return button.Text.Contains("Start learning"); }
    private static bool IsOneMinuteButton(Button button) { return button.Text.Contains("1 minute"); }
    private static bool IsWeakLetterButton(Button button) { return button.Text.Contains("weak-letter"); }
    private static bool HasLessonScene(LessonScenePanel scene) { return scene.HasScene; }
    private static bool IsLiveStatisticsCheck(CheckBox check) { return check.Text.Contains("live statistics"); }
    private static bool IsCatalogSearch(TextBox box) { return box.Name == "catalog-search"; }
    private static string TileCourse(CourseTile tile) { return (string)tile.Tag; }
    private static string Identity(string value) { return value; }
    private static bool IsSkipIntroductionButton(Button button) { return button.Text.Contains("Skip introduction"); }
    private static bool IsCorrectGreenLabel(Label label) { return label.Text.Contains("Correct. Green"); }
    private static bool IsFocusTitle(Label label) { return label.Name == "focus-title"; }
    private static bool IsFocusNavigationButton(Button button) { return button.Name == "previous" || button.Name == "focus-jump"; }
    private static bool IsTestDashboardButton(Button button) { return button.Name == "test-dashboard"; }
    private static bool HasStar(Label label) { return label.Text.Contains("★"); }
    private static bool IsEvaluationLabel(Label label) { return label.Text.Contains("evaluation"); }
    private static bool IsFiveStarLabel(Label label) { return label.Text.Contains("★★★★★"); }
    /// <summary>
    /// The chapter arrays are parallel: index i gives a start, an end and the Bengali and English
    /// titles. Each end equals the next start, so the eight ranges run from 0 to 600 with no gaps
    /// or overlaps, and the title arrays must keep the same length.
    /// </summary>
    private static readonly int[] ChapterStarts = new int[] { 0, 10, 20, 40, 60, 100, 200, 400 };
    private static readonly int[] ChapterEnds = new int[] { 10, 20, 40, 60, 100, 200, 400, 600 };
    private static readonly string[] ChapterBn = new string[] { "প্রথম কী ও কীবোর্ড পরিচিতি", "আঙুল ও অক্ষরের পরিচিতি", "কারচিহ্ন, অক্ষর ও শব্দ", "শব্দ, বাক্য ও যতিচিহ্ন", "নিজের শিটের অনুচ্ছেদ", "পরিচিত বিষয় ও ছোট অনুচ্ছেদ", "নানা বিষয়ের পাঠ", "নির্ভুলতা ও গতির চর্চা" };
    private static readonly string[] ChapterEn = new string[] { "First keys and keyboard", "Fingers and letters", "Letters and words", "Sentences and punctuation", "Your sheet passages", "Familiar short passages", "Reading across topics", "Accuracy and speed practice" };

    /// <summary>
    /// Each drill pairs a Bengali and an English title with the text that is typed.
    /// </summary>
    private sealed class Drill {
        public readonly string Bn, En, Text;
        public Drill(string bn, string en, string text) { Bn = bn; En = en; Text = text; }
    }
    /// <summary>
    /// Bengali drills cover vowel signs, phala forms, conjuncts, punctuation, Bengali digits,
    /// accuracy and rhythm, while English drills cover punctuation, numbers, capitals, letter
    /// pairs, symbols, accuracy and rhythm; both sets have seven entries.
    /// </summary>
    private static readonly Drill[] BengaliDrills = new Drill[] {
        new Drill("কারচিহ্ন", "Vowel signs", "মালা মেলা মাটি মিঠা ফুল দূর গৃহ নৌকা কৈ মাছ। মাঠে লাল ফুল, নৌকায় পাল।"),
        new Drill("ফলা", "Phala forms", "গ্রাম প্রভাত ত্রাণ শ্রবণ মিত্র ক্রম ব্যয় ব্যাকুল বাক্য ধন্য ন্যায্য। প্রভাতের আলোয় গ্রামের পথ।"),
        new Drill("যুক্তবর্ণ", "Conjuncts", "শক্ত ভক্ত মুক্ত ভক্তি ব্যক্তি বন্ধু অল্প গল্প শিক্ষা লক্ষ্য। বন্ধু মিলে গল্প শুনি।"),
        new Drill("বিরামচিহ্ন", "Punctuation", "সময় কত? সকাল নয়টা। আজ আসবে, নাকি কাল? হ্যাঁ! ধীরে, দেখে, তারপর লেখো।"),
        new Drill("বাংলা সংখ্যা", "Bengali numbers", "১ ২ ৩ ৪ ৫ ৬ ৭ ৮ ৯ ০। আজ ১২ জন, কাল ২৫ জন। মোট ৩৭ জন।"),
        new Drill("নির্ভুল শব্দ", "Accurate words", "আলো বাতাস মাটি নদী সেতু মাঠ গাছ পাতা ছায়া। নদীর ধারে গাছের ছায়া।"),
        new Drill("শব্দের ছন্দ", "Word rhythm", "ভোরের আলো, নরম হাওয়া। ছোট পাখি, সবুজ পাতা। আগে দেখি, পরে লিখি।")
    };
    private static readonly Drill[] EnglishDrills = new Drill[] {
        new Drill("বিরামচিহ্ন", "Punctuation", "Ready? Yes! One, two, three. Stop; check: commas, colons, and periods."),
        new Drill("সংখ্যা", "Numbers", "123 456 789 012 345. The room has 12 chairs, 4 desks and 75 books."),
        new Drill("Shift ও বড় হাতের অক্ষর", "Shift and capitals", "Ada, Leo and Noor meet at Lake Park. Type ABC, XYZ, SHIFT and Home."),
        new Drill("অক্ষরের জোড়া", "Letter pairs", "thin then this that. Shape shine shop shell. Clock click track trick."),
        new Drill("চিহ্ন", "Symbols", "Take (a) or [b]. Try 4 + 6 = 10; check 10% and 5/8."),
        new Drill("নির্ভুল শব্দ", "Accurate words", "A bright green leaf rests on a wet stone. Read each word before you type."),
        new Drill("শব্দের ছন্দ", "Word rhythm", "One calm step, then another. Keep a steady pace from start to finish.")
    };
    /// <summary>
    /// Stands in for the cloud server inside one process. Public flags switch on failure modes for
    /// other checks: Offline throws before any routing, Foreign returns a different account key,
    /// HoldState leaves state requests pending, UnsafeAuthorize returns an authorize URL on another
    /// host, and Revoked answers 401.
    /// </summary>
    private class CloudVerificationTransport {
        /// <summary>
        /// The serializer's limit is raised to 8 MiB so that large result or history payloads still
        /// deserialize.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 8388608 };
        public string Key = new string('A', 43), Email = "synthetic-a@example.test", Token = new string('a', 64), Challenge = "";
        public bool Offline, Foreign, HoldState, UnsafeAuthorize, Revoked;
        public int SyncWrites, Logouts;
        private int poll;
        public Dictionary<string, Result> Results = new Dictionary<string, Result>();
        public List<PracticeSession> History = new List<PracticeSession>();
        public List<int> Batches = new List<int>();
        public List<string> UploadedResultIds = new List<string>();
        /// <summary>
        /// When HoldState is set, each state request replaces this source, and the check completes
        /// it whenever it chooses so it can test late responses.
        /// </summary>
        public System.Threading.Tasks.TaskCompletionSource<CloudTransportResponse> StateGate;
        private CloudTransportResponse Reply(object value, int status = 200) { return new CloudTransportResponse(status, json.Serialize(value)); }
        public CloudTransportResponse StateResponse() {
            return Reply(new CloudState { accountKey = Foreign ? new string('B', 43) : Key, email = Email, expiresAt = NativeCloudSync.UnixNow() + 3600, results = Results, history = History });
        }
        public System.Threading.Tasks.Task<CloudTransportResponse> Send(string method, string path, string bearer, string body, System.Threading.CancellationToken token) {
            if (Offline) throw new System.IO.IOException("Synthetic offline transport");
            // The start call stores the client's challenge and resets the poll counter, so every
            // new login again needs one pending poll before it succeeds.
            if (path == "/api/desktop/auth/start") {
                var start = json.Deserialize<Dictionary<string, object>>(body);
                Challenge = Convert.ToString(start["challenge"]);
                poll = 0;
                string request = new string('b', 64);
                return System.Threading.Tasks.Task.FromResult(Reply(new { requestId = request, authorizeUrl = (UnsafeAuthorize ? "https://untrusted.example" : NativeCloudSync.Origin) + "/desktop-connect?request=" + request, code = "ABCD-1234", expiresAt = NativeCloudSync.UnixNow() + 600, pollInterval = 3 }));
            }
            if (path == "/api/desktop/auth/poll") {
                // The verifier is hashed with SHA-256, base64url-encoded without padding and compared
                // with the stored challenge.
                var pollRequest = json.Deserialize<Dictionary<string, object>>(body);
                string projected;
                using (var sha = SHA256.Create()) projected = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(Convert.ToString(pollRequest["verifier"])))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                CloudAssert(projected == Challenge, "Native poll proof does not match start PKCE");
                if (this.poll++ == 0) return System.Threading.Tasks.Task.FromResult(Reply(new { status = "pending" }, 202));
                return System.Threading.Tasks.Task.FromResult(Reply(new CloudLink { token = Token, email = Email, accountKey = Key, expiresAt = NativeCloudSync.UnixNow() + 3600 }));
            }
            // Every endpoint after the two login calls requires the token issued by the poll; the
            // revoked check runs only after the token matches.
            CloudAssert(bearer == Token, "Missing or wrong scoped bearer");
            if (Revoked) return System.Threading.Tasks.Task.FromResult(Reply(new { error = "Synthetic revoked connection" }, 401));
            if (path == "/api/desktop/state") { if (HoldState) { StateGate = new System.Threading.Tasks.TaskCompletionSource<CloudTransportResponse>(); return StateGate.Task; } return System.Threading.Tasks.Task.FromResult(StateResponse()); }
            if (path == "/api/desktop/sync") {
                var synced = json.Deserialize<Payload>(body);
                SyncWrites++;
                Batches.Add(synced.history.Count);
                foreach (var item in synced.results) {
                    UploadedResultIds.Add(item.Key);
                    Result old;
                    // Keeps the better result per lesson. A passing upload replaces an old failure
                    // or a slower pass, so a 29 wpm pass replaces a 27 wpm pass. A failure
                    // replaces only an older failure, ordered by ordinal date comparison, and
                    // never replaces a pass.
                    if (!Results.TryGetValue(item.Key, out old) || ((item.Value.passed && (!old.passed || item.Value.wpm > old.wpm)) || (!item.Value.passed && !old.passed && String.CompareOrdinal(item.Value.date, old.date) > 0))) Results[item.Key] = item.Value;
                }
                // History rows are deduplicated by id, so an upload that is retried does not add
                // the same session twice.
                foreach (var row in synced.history) if (!History.Any(x => x.id == row.id)) History.Add(row);
                return System.Threading.Tasks.Task.FromResult(StateResponse());
            }
            if (path == "/api/desktop/logout") { Logouts++; return System.Threading.Tasks.Task.FromResult(Reply(new { signedOut = true })); }
            throw new Exception("Unexpected synthetic endpoint " + path);
        }
        private class Payload { public Dictionary<string, Result> results { get; set; } public List<PracticeSession> history { get; set; } }
    }
    /// <summary>
    /// Matches the JSON shape of saved key samples; the property names are the serialized field
    /// names.
    /// </summary>
    private sealed class NativeKeyCounts { public int attempts { get; set; } public int errors { get; set; } public int count { get; set; } public int total { get; set; } }
    /// <summary>
    /// SystemEvents is static, so its handler would keep the form reachable after closing. The
    /// handler stored here is detached in the FormClosed callback.
    /// </summary>
    private sealed class ThemeSubscription {
        public Microsoft.Win32.UserPreferenceChangedEventHandler onTheme;
        public void RemoveThemeHandler(object sender, FormClosedEventArgs args) {
            Microsoft.Win32.SystemEvents.UserPreferenceChanged -= onTheme;
        }
    }
}
