/*
 * Builds the home dashboard and the lesson catalogue for the current mode, starts timed speed
 * tests, measures the typing in progress and saves finished practice. CoachDashboard and
 * RenderLearningCatalog each rebuild a whole panel from shared state: mode, the History()
 * sessions, course results and the learning checkpoint that ResumeDestination reads. The catalogue
 * keeps its filter choices in catalogQuery, catalogChapter and catalogStatus, so a rebuild
 * restores them. Assessment reads the running entry, stopwatch and counters, and SavePractice
 * turns its metrics and a Result into a PracticeSession. If storing that session fails,
 * SavePractice writes a pending JSON copy instead.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

public partial class Studio : Form {
    /// <summary>
    /// Reads history once and rebuilds the whole dashboard; the mode buttons change mode and call
    /// this method again to redraw.
    /// </summary>
    void CoachDashboard() {
        var history = History();
        // The panel is at least 700 wide, otherwise the client width less 90; a 1200-wide client
        // gives 1110.
        var panel = Stack(); int panelW = Math.Max(700, content.ClientSize.Width - 90); panel.Width = panelW;
        var hero = new HomeHeroPanel { Width = panelW, Height = 360, Margin = new Padding(0, 0, 0, 14) };
        // The text column starts at 61% of the hero and is 37% wide, so a 1000-wide hero puts it
        // at x=610 with width 370. The labels below are capped at that width minus 10 so they
        // wrap.
        var heroContent = new FlowLayoutPanel { Location = new Point((int)(panelW * .61), 14), Width = (int)(panelW * .37), Height = 338, BackColor = Color.Transparent, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        var heroTitle = Label(LX("বাংলা ও ইংরেজি টাইপিং শিখুন, নিজের গতিতে।", "Learn Bengali and English typing, at your pace."), 24, Color.FromArgb(255, 248, 232)); heroTitle.MaximumSize = new Size(heroContent.Width - 10, 0);
        heroContent.Controls.Add(heroTitle);
        var heroNote = Label(LX("ধাপে ধাপে পাঠ, আঙুলের নির্দেশনা ও ছোট পরীক্ষায় নির্ভুলতা বাড়ান।", "Build accuracy through step-by-step lessons, finger guidance and short tests."), 11, Color.FromArgb(255, 248, 232)); heroNote.MaximumSize = new Size(heroContent.Width - 10, 0);
        heroContent.Controls.Add(heroNote);
        // Only eligible sessions of the current mode count here; they drive the tests, weak
        // letters and achievements below.
        var modeHistory = history.Where(s => s.language == mode && PracticeStore.Eligible(s)).ToList();
        // Because && binds tighter than ||, a missing lastByLanguage just leaves started
        // unchanged. Any eligible session, any passed lesson in this course, or a checkpoint for
        // this mode marks the learner as started. ResumeDestination also reports through
        // coursePassed whether the course is finished.
        bool started = modeHistory.Count > 0 || courses[mode].Any(l => results.ContainsKey(l.id) && results[l.id].passed); var learning = ReadLearning(); bool coursePassed; int resume = ResumeDestination(mode, learning, out coursePassed); started = started || learning.lastByLanguage != null && learning.lastByLanguage.ContainsKey(mode);
        // The label is picked in order: finished course gives review, started gives continue,
        // otherwise start.
        heroContent.Controls.Add(Primary(coursePassed ? LX("কোর্সের পাঠ পুনরালোচনা করো", "Review course lessons") : started ? LX("আগের অনুশীলন চালিয়ে যাও →", "Continue learning →") : LX("টাইপিং শেখা শুরু করো →", "Start learning to type →"), BeginLearning, Math.Max(260, heroContent.Width - 16)));
        // resume is zero-based, so index 41 shows as lesson 42.
        if (started && !coursePassed) heroContent.Controls.Add(Label(LX("চালিয়ে যাওয়ার পাঠ ", "Resume at lesson ") + (resume + 1), 11, Color.FromArgb(255, 248, 232)));
        heroContent.Controls.Add(Button(LX("১ মিনিটে গতি যাচাই করো", "Check your speed in 1 minute"), () => StartSpeedTest(60), Math.Max(260, heroContent.Width - 16)));
        hero.Controls.Add(heroContent); panel.Controls.Add(hero);

        var modes = new FlowLayoutPanel { Width = panelW, Height = 52, WrapContents = false };
        modes.Controls.Add(Button((mode == "unicode" ? "✓ " : "") + "বাংলা · বিজয়-ধাঁচের Unicode", () => { mode = "unicode"; CoachDashboard(); }, 300));
        modes.Controls.Add(Button((mode == "english" ? "✓ " : "") + "English · QWERTY", () => { mode = "english"; CoachDashboard(); }, 220));
        modes.Controls.Add(Button(LX("কীবোর্ডের ছোট পরিচিতি", "Keyboard introduction"), LearningIntroduction, 260));
        panel.Controls.Add(modes);
        AddPracticeTools(panel, panelW);

        // Unlike modeHistory, this keeps every session of the mode, eligible or not, for today's
        // minutes and the chart.
        var modeHistorySessions = history.Where(s => s.language == mode).ToList();
        // today goes through the same PracticeStore.Day used on session dates, so both sides of
        // the comparison are derived the same way.
        DateTime now = DateTime.UtcNow, today = PracticeStore.Day(now.ToString("o"));
        // Seconds are summed and shown in whole minutes: 754 active seconds give 12.57, displayed
        // as "12 / 10".
        double minutesToday = modeHistorySessions.Where(s => PracticeStore.Day(s.date) == today).Sum(s => s.activeSeconds) / 60.0;
        var cards = new TableLayoutPanel { Width = panelW, AutoSize = true, ColumnCount = 2, RowCount = 2, Margin = Padding.Empty };
        cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        panel.Controls.Add(cards);
        // Two cards share the row after 22 for margins; a 1000-wide panel gives 489 each.
        int cardW = (panelW - 22) / 2;

        var todayCard = CoachCard(cardW); todayCard.Controls.Add(Label(LX("আজকের অনুশীলন", "Today's practice"), 20, mint));
        todayCard.Controls.Add(Label(Math.Floor(minutesToday) + " / 10 " + LX("সক্রিয় মিনিট", "active minutes"), 15));
        todayCard.Controls.Add(Label(LX("প্রথমে নির্ভুলতা, তারপর গতি। পূর্ণ পাঠ ও যথেষ্ট নমুনার পরীক্ষায় অর্জন হয়।", "Accuracy first, then speed. Complete lessons and sufficiently sampled tests earn achievements."), 11));
        todayCard.Controls.Add(Primary(LX("আজকের পাঠ শুরু →", "Start today's practice →"), BeginDaily, Math.Min(330, cardW - 50))); cards.Controls.Add(todayCard, 0, 0);
        var testsCard = CoachCard(cardW); testsCard.Controls.Add(Label(LX("সময়ভিত্তিক টাইপিং পরীক্ষা", "Timed typing tests"), 20));
        var timed = new FlowLayoutPanel { Width = cardW - 45, Height = 48 };
        // Each button's lambda captures its own seconds, and the label divides by 60, giving 1, 3
        // and 5 min.
        foreach (int duration in new[] { 60, 180, 300 }) { int seconds = duration; timed.Controls.Add(Button((seconds / 60) + LX(" মিনিট", " min"), () => StartSpeedTest(seconds), 110)); }
        testsCard.Controls.Add(timed);
        // Only non-drill tests measured as grapheme-v1 count as full tests, both here and for the
        // 25 WPM achievement.
        var fullTests = modeHistory.Where(s => s.kind == "test" && s.scope != "drill" && PracticeStore.Measurement(s) == TypingAssessment.Version).ToList();
        // With no full test a hint is shown instead. Otherwise the best WPM is taken only over
        // tests whose duration is within one second of the last listed test, so a 60-second run is
        // never ranked against a 180-second one. The duration is shown in minutes, so 180 gives 3.
        if (fullTests.Count == 0) testsCard.Controls.Add(Label(LX("প্রথম সম্পূর্ণ পরীক্ষার পর তুলনা ও গ্রাফ দেখা যাবে।", "Complete a first test to unlock comparisons and a graph."), 11));
        else { var latestTest = fullTests.Last(); var comparable = fullTests.Where(s => Math.Abs(PracticeStore.Duration(s) - PracticeStore.Duration(latestTest)) <= 1).ToList(); testsCard.Controls.Add(Label(LX("একই সময়ের পরীক্ষায় সেরা: ", "Best for this duration: ") + comparable.Max(s => s.wpm) + " WPM", 15, mint)); testsCard.Controls.Add(Label(LX("সময়সীমা ", "Duration ") + (PracticeStore.Duration(latestTest) / 60.0) + LX(" মিনিট", " min"), 11)); }
        cards.Controls.Add(testsCard, 1, 0);

        // The chart receives all sessions of the mode, not only eligible ones; with none, a hint
        // stands in its place rather than an empty graph.
        var chart = CoachCard(cardW); chart.Controls.Add(Label(LX("গত সাত দিনের অগ্রগতি", "Your last seven days"), 19)); if (modeHistorySessions.Count == 0) chart.Controls.Add(Label(LX("প্রথম অনুশীলনের পর তোমার গ্রাফ এখানে দেখা যাবে।", "Your graph appears here after your first practice."), 11)); else chart.Controls.Add(new ProgressChart(modeHistorySessions, Math.Max(280, cardW - 50))); chart.Controls.Add(Label(LX("গতি একই সময়সীমার সম্পূর্ণ পরীক্ষা থেকে।", "Speed uses completed tests of the same duration."), 10)); cards.Controls.Add(chart, 0, 1);
        var weak = CoachCard(cardW); weak.Controls.Add(Label(LX("পরের চর্চা কী হবে?", "What should you practise next?"), 19));
        // Three messages: no eligible history, no weak letters found, or the six letters with the
        // highest counts, each shown through BengaliKeys.Legend.
        var combined = AggregateWeak(modeHistory); weak.Controls.Add(Label(modeHistory.Count == 0 ? LX("দুর্বল অক্ষর চেনার মতো তথ্য এখনো নেই। প্রথম ছোট পাঠ দিয়ে শুরু করো।", "There is not enough data to identify weak letters. Begin with a short lesson.") : combined.Count == 0 ? LX("সাম্প্রতিক যথেষ্ট নমুনায় আলাদা দুর্বল অক্ষর ধরা পড়েনি। এবার আরেকটি পাঠ চেষ্টা করো।", "No specific weak letters were identified in the recent evaluated samples. Try the next lesson.") : LX("আরও চর্চা দরকার: ", "Practise these letters: ") + string.Join("  ", combined.OrderByDescending(x => x.Value).Take(6).Select(x => BengaliKeys.Legend(x.Key)).ToArray()), 12));
        // Setting dailyStage to -1 keeps the drill out of the daily plan; the button stays
        // disabled while no weak letter is known.
        var drill = Button(LX("দুর্বল অক্ষরের ছোট চর্চা", "Short weak-letter practice"), () => { dailyStage = -1; Start(0, AdaptiveLesson(), false, 0); }, Math.Min(340, cardW - 50)); drill.Enabled = combined.Count>0; weak.Controls.Add(drill); cards.Controls.Add(weak, 1, 1);
        var ach = CoachCard(panelW); ach.Controls.Add(Label(LX("তোমার অর্জন", "Your achievements"), 20));
        var items = new FlowLayoutPanel { Width = panelW - 45, Height = 100, WrapContents = false };
        string[] achievements = { LX("প্রথম যথেষ্ট অনুশীলন", "First evaluated practice"), LX("তিন দিনের চর্চা", "Three practice days"), LX("দশ সক্রিয় মিনিট", "Ten active minutes"), LX("৯৮% নির্ভুলতা", "98% accuracy"), LX("২৫ WPM পরীক্ষা", "25 WPM test") };
        // ok must stay index-aligned with achievements. Ten active minutes means at least 600
        // seconds on a single day, and the 25 WPM test also needs at least 95% accuracy on a full
        // test.
        int days = modeHistory.Select(s => PracticeStore.Day(s.date)).Distinct().Count(); bool[] ok = { modeHistory.Count > 0, days >= 3, modeHistory.GroupBy(s => PracticeStore.Day(s.date)).Any(g => g.Sum(s => s.activeSeconds) >= 600), modeHistory.Any(s => s.accuracy >= 98), fullTests.Any(s => s.wpm >= 25 && s.accuracy >= 95) };
        // Five chips share the row: (panelW - 70) / 5 each.
        for (int i = 0; i < achievements.Length; i++) { var chip = new Label { Text = (ok[i] ? "✓ " : "○ ") + achievements[i], Width = (panelW - 70) / 5, Height = 80, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Nirmala UI", 11, FontStyle.Bold), BackColor = ok[i] ? Color.FromArgb(225, 241, 212) : Color.FromArgb(240, 243, 235), ForeColor = ink, Margin = new Padding(3) }; items.Controls.Add(chip); }
        ach.Controls.Add(items); ach.Controls.Add(Label(LX("অর্জনের জন্য অন্তত ২৫টি দৃশ্যমান অক্ষর ও ১০ সেকেন্ডের নমুনা লাগে। পরীক্ষায় নির্বাচিত সময় পূর্ণ করতে হবে।", "Achievements need at least 25 visible characters and 10 seconds. Tests must run for the selected duration."), 10)); panel.Controls.Add(ach); NativeTheme.Refresh(panel);
    }

    /// <summary>
    /// Completed ids come from keys with a non-null record, from lesson-kind history entries, and
    /// from finished checkpoints. Unfinished checkpoints go to started. The final ExceptWith means
    /// a lesson is never reported as both, so a finished one is dropped from started. Null history
    /// items and empty lesson ids are skipped.
    /// </summary>
    static HashSet<string> CompletedLessonIds(Dictionary<string, Result> records, IEnumerable<PracticeSession> history, LearningProfile profile, out HashSet<string> started) {
        var ids = new HashSet<string>(records.Where(p => p.Value != null).Select(p => p.Key));
        started = new HashSet<string>();
        foreach (var item in history) {
            if (item == null || item.kind != "lesson" || string.IsNullOrEmpty(item.lessonId)) continue;
            ids.Add(item.lessonId);
        }
        if (profile != null && profile.lastByLanguage != null) {
            foreach (var checkpoint in profile.lastByLanguage.Values) {
                if (checkpoint == null || string.IsNullOrEmpty(checkpoint.lessonId)) continue;
                (checkpoint.finished ? ids : started).Add(checkpoint.lessonId);
            }
        }
        started.ExceptWith(ids);
        return ids;
    }

    /// <summary>
    /// all selects both 600-lesson courses instead of the current mode's. The filters are seeded
    /// from the stored catalogue fields and write back to them when changed.
    /// </summary>
    void RenderLearningCatalog(bool all) {
        RefreshShared(); var panel = Stack();
        int width = Math.Max(700, content.ClientSize.Width - 90); panel.Width = width; panel.Controls.Add(CatalogButtons(all ? "all" : mode));
        string scope = all ? LX("সব লেসন · বাংলা ৬০০ + English ৬০০", "All lessons · 600 Bengali + 600 English") : mode == "unicode" ? LX("বাংলা শেখার পথ · ৬০০ লেসন", "Bengali learning path · 600 lessons") : LX("ইংরেজি শেখার পথ · ৬০০ লেসন", "English learning path · 600 lessons");
        panel.Controls.Add(Label(scope, 26, mint));
        // passed is filled by ResumeDestination; once the course is finished the continue button
        // is replaced by a review hint.
        var continueBar = new FlowLayoutPanel { Width = width, Height = 52 }; bool passed; int resume = ResumeDestination(mode, ReadLearning(), out passed);
        if (passed) continueBar.Controls.Add(Label(LX("শেষ পাঠে পৌঁছেছ। পুনরালোচনার জন্য একটি পাঠ বেছে নাও।", "You reached the end. Choose a lesson to review."), 12));
        else {
            continueBar.Controls.Add(Primary(LX("পাঠ থেকে চালিয়ে যাও · ", "Continue at lesson ") + (resume + 1), () => ContinueCourse(mode), 320));
        }
        continueBar.Controls.Add(Button(LX("কীবোর্ড ও ইনপুট পরিচিতি", "Keyboard and input guide"), LearningIntroduction, 300));
        panel.Controls.Add(continueBar);
        var searchBar = new FlowLayoutPanel { Width = width, Height = 90, WrapContents = true }; panel.Controls.Add(searchBar);
        searchBar.Controls.Add(Label(LX("খুঁজুন: নম্বর বা বিষয়", "Find: number or topic"), 10));
        var search = new TextBox { Name = "catalog-search", Width = 250, Text = catalogQuery, Font = new Font("Nirmala UI", 12) }; searchBar.Controls.Add(search);
        // Index 0 means all chapters and chapter g sits at index g + 1, labelled from its
        // zero-based start plus one to its end. A stored chapter is clamped to 0–8 before
        // selecting.
        var chapterBox = new ComboBox { Name = "catalog-chapter", Width = 300, DropDownStyle = ComboBoxStyle.DropDownList }; chapterBox.Items.Add(LX("সব অধ্যায়", "All chapters")); for (int g = 0; g < ChapterStarts.Length; g++) chapterBox.Items.Add((ChapterStarts[g]+1)+"–"+ChapterEnds[g]+" · "+(Ui.Language == "en" ? ChapterEn[g] : ChapterBn[g])); chapterBox.SelectedIndex = Math.Max(0, Math.Min(ChapterStarts.Length, catalogChapter)); searchBar.Controls.Add(chapterBox);
        // The status strings map to indices 1–4 with everything else at 0; this mapping must match
        // the handler that writes catalogStatus back.
        var stateBox = new ComboBox { Name = "catalog-status", Width = 170, DropDownStyle = ComboBoxStyle.DropDownList }; stateBox.Items.AddRange(new object[] {LX("সব অবস্থা", "All statuses"), LX("নতুন", "New"), LX("চলছে", "In progress"), LX("সম্পন্ন", "Completed"), LX("বুকমার্ক করা", "Bookmarked")}); stateBox.SelectedIndex = catalogStatus == "new" ? 1 : catalogStatus == "progress" ? 2 : catalogStatus == "passed" ? 3 : catalogStatus == "bookmarks" ? 4 : 0; searchBar.Controls.Add(stateBox);
        var body = new FlowLayoutPanel { Name = "catalog-results", Width = width, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false }; panel.Controls.Add(body);
        // draw hands only the results panel to RenderCatalogContent, so the search box and
        // dropdowns are not rebuilt by a redraw.
        Action draw = null; draw = () => RenderCatalogContent(body, width, all);
        // Each keystroke restarts the 200 ms timer, so the query is stored and results redrawn
        // only after a pause; the dropdowns redraw at once.
        var debounce = new Timer { Interval = 200 }; debounce.Tick += (_, __) => { debounce.Stop(); catalogQuery = search.Text; draw(); };
        search.TextChanged += (_, __) => { debounce.Stop(); debounce.Start(); };
        chapterBox.SelectedIndexChanged += (_, __) => { catalogChapter = chapterBox.SelectedIndex; draw(); };
        stateBox.SelectedIndexChanged += (_, __) => { catalogStatus = stateBox.SelectedIndex == 1 ? "new" : stateBox.SelectedIndex == 2 ? "progress" : stateBox.SelectedIndex == 3 ? "passed" : stateBox.SelectedIndex == 4 ? "bookmarks" : "all"; draw(); };
        // Stopping and disposing the timer with the panel keeps a pending tick from redrawing a
        // discarded catalogue.
        panel.Disposed += (_, __) => { debounce.Stop(); debounce.Dispose(); };
        draw();
        NativeTheme.Refresh(panel);
    }

    /// <summary>
    /// An unplanned test clears dailyStage and uses lesson index 599 of the mode; a planned one
    /// uses dailyLesson. The passage is repeated eight times so the text lasts for the timed run.
    /// Its 25 WPM target and 95% accuracy match the 25 WPM achievement.
    /// </summary>
    void StartSpeedTest(int seconds, bool planned = false) {
        if (!planned) dailyStage = -1; Lesson practice = courses[mode][planned ? dailyLesson : 599];
        Start(0, new Lesson { id = "speed-test", number = 0, title = LX("টাইপিং পরীক্ষা", "Typing test"), text = string.Join(" ", Enumerable.Repeat(practice.text, 8).ToArray()), target = 25, accuracy = 95, source = LX("নিজের গতি যাচাই", "Typing speed check") }, true, seconds);
        // Records which course lesson supplied the test passage.
        assessmentBaseLessonId = practice.id;
        // The clock starts full, so 180 seconds shows "3:00".
        feedback.Text = LX("প্রথম অক্ষর টাইপ করলে সময় শুরু হবে।", "The timer starts on your first input."); time.Text = (seconds / 60) + ":00";
    }

    /// <summary>
    /// Once a run is done its frozen metrics are returned. Without a lesson an empty measurement is
    /// returned.
    /// </summary>
    TypingMetrics Assessment() {
        if (done && completedMetrics != null) return completedMetrics;
        if (current == null) return TypingAssessment.Metrics("", "", 0, 0, 0, null);
        // In a speed test elapsed time is capped at testSeconds: a 60-second test read at 61.3
        // seconds is scored over 60, so a late stop does not lower the rate.
        double elapsed = speedTesting ? Math.Min(testSeconds, watch.Elapsed.TotalSeconds) : watch.Elapsed.TotalSeconds;
        var metrics = TypingAssessment.Metrics(entry.Text, current.text, elapsed, attempts, mistakes, null);
        // The key count comes from the physical key counter, not from the text comparison.
        metrics.keystrokes = physicalKeys;
        // A speed test only counts as a sufficient sample once its full duration has elapsed.
        if (speedTesting && elapsed < testSeconds - .1) metrics.sufficientSample = false;
        return metrics;
    }

    /// <summary>
    /// Nothing is saved in testing mode, during private practice, or when there was no input.
    /// Focused drills and reviews count as review, speed tests as test, and everything else as
    /// lesson. Drill scope covers focused drills and speed tests run as a daily stage. testDuration
    /// is set only for non-drill speed tests, and active time never exceeds the result's seconds.
    /// </summary>
    void SavePractice(Result result) {
        if (testing || PrivatePracticeActive) return;
        var metrics = completedMetrics ?? Assessment(); if (!metrics.hasInput) return;
        var session = new PracticeSession {
            id = practiceSessionId, language = mode,
            kind = IsFocusedDrill || reviewing ? "review" : speedTesting ? "test" : "lesson",
            scope = IsFocusedDrill || (speedTesting && dailyStage >= 0) ? "drill" : "passage",
            wpm = result.wpm, accuracy = result.accuracy, seconds = result.seconds,
            activeSeconds = Math.Min(result.seconds, activePractice), date = DateTime.UtcNow.ToString("o"),
            weak = weakKeys.ToDictionary(k => k.Key.ToString(), k => k.Value), typedCount = metrics.typedCount,
            committedInputs = metrics.committedInputs, uncorrectedErrors = metrics.uncorrectedErrors,
            correctedErrors = metrics.correctedErrors, keystrokes = metrics.keystrokes,
            sufficientSample = metrics.sufficientSample, metricVersion = metrics.metricVersion,
            testDuration = speedTesting && !IsFocusedDrill ? testSeconds : (double?)null,
            attemptHistoryId = practiceSessionId, verificationStatus = "unverified",
            lessonId = result.lessonId, contentVersion = result.contentVersion
        };
        // The session is kept in memory before storing, so it exists even if writing fails.
        lastPracticeSession = session;
        // If appending or requesting sync throws, the session is written as
        // history-pending/<id>.json. A failure there is ignored, so saving itself never throws.
        try { PracticeStore.Append(dataDir, session); RequestCloudSync(); } catch {
            // Keep a pending copy instead of silently discarding the learner's practice data.
            try { Directory.CreateDirectory(Path.Combine(dataDir, "history-pending")); File.WriteAllText(Path.Combine(dataDir, "history-pending", session.id + ".json"), json.Serialize(session)); } catch {}
        }
    }

    /// <summary>
    /// Both flags compare the current lesson's id, so they are false when no lesson is loaded.
    /// </summary>
    bool IsFocusedDrill { get { return current != null && current.id == FocusedDrillId; } }
    bool PrivatePracticeActive { get { return current != null && current.id == PrivatePracticeId; } }
    /// <summary>
    /// A missing file or one over 25000 bytes gives no bookmarks. A null result is treated as
    /// empty, and only ids of lessons in the loaded courses survive, compared ordinally. The caught
    /// I/O, access, argument and invalid-operation errors also give an empty set.
    /// </summary>
    HashSet<string> ReadBookmarks() {
        string path = Path.Combine(dataDir, "lesson-bookmarks.json");
        try {
            if (!File.Exists(path) || new FileInfo(path).Length > 25000) return new HashSet<string>();
            var items = json.Deserialize<string[]>(File.ReadAllText(path, Encoding.UTF8)) ?? new string[0];
            var valid = new HashSet<string>(courses.Values.SelectMany(x=>x).Select(x=>x.id));
            return new HashSet<string>(items.Where(valid.Contains), StringComparer.Ordinal);
        } catch (IOException) { return new HashSet<string>(); } catch (UnauthorizedAccessException) { return new HashSet<string>(); } catch (ArgumentException) { return new HashSet<string>(); } catch (InvalidOperationException) { return new HashSet<string>(); }
    }
}
