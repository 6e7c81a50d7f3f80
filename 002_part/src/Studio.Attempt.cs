/*
 * Runs the end-to-end flow of a typing attempt on the main form: live metrics, finishing into a
 * stored result, the result dialog and lesson navigation. A timer-driven UpdateMetrics queues
 * Finish when a timed test runs out. Finish builds a Result, merges and saves course progress,
 * then queues ShowResult, and the dialog's choice goes through ApplyResultChoice to NextLesson,
 * RestartLesson or the dashboard or library. The queued calls capture practiceSessionId and
 * compare it again before running, so a restart in between cancels them. Static helpers diff text
 * edits and synthesise key-click WAV sounds, and the rest builds the help, reader, source-sheet
 * and game screens.
 */
#pragma warning disable 0618
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Diagnostics;
#pragma warning restore 0618

public partial class Studio : Form {
    /// <summary>
    /// Repaints the passage only while a lesson is loaded and its passage control is still alive,
    /// so a theme change on another screen does not touch a disposed control.
    /// </summary>
    void RefreshAppearance() {
        NativeTheme.ReadSystem();
        NativeTheme.Refresh(this);
        if (current != null && passage != null && !passage.IsDisposed) PaintSource(previous);
    }

    /// <summary>
    /// Counts the typed text's code points, never below 1, passes that count as the attempts with no
    /// mistakes and keeps only the wpm field.
    /// </summary>
    public static int CalculateWpm(string typed, string target, double seconds) {
        return TypingAssessment.Metrics(typed, target, seconds, Math.Max(1, TypingAssessment.CodePoints(typed).Length), 0).wpm;
    }
    /// <summary>
    /// Wpm and Acc each call Assessment again, so one UpdateMetrics tick computes the assessment
    /// twice.
    /// </summary>
    int Wpm() { return Assessment().wpm; }
    int Acc() { return Assessment().accuracy; }
    void UpdateMetrics() {
        if (current == null) return;
        speed.Text = Wpm() + " WPM";
        // Shows a dash until at least one attempt exists, instead of an accuracy with nothing
        // behind it.
        accuracy.Text = attempts > 0 ? Acc() + "% " + LX("সঠিক", "correct") : "—";
        errors.Text = mistakes + " ভুল";
        // Speed tests count down, others count up: with a 60 s test at 75.4 s elapsed the
        // remainder clamps to 0 and shows "0:00", while a lesson at 125.7 s shows "2:05".
        double clockSeconds = speedTesting ? Math.Max(0, testSeconds - watch.Elapsed.TotalSeconds) : watch.Elapsed.TotalSeconds;
        time.Text = ((int)clockSeconds / 60) + ":" + ((int)clockSeconds % 60).ToString("00");
        // finishingTest lets only one Finish be queued even though later ticks still see the
        // expired clock. The captured session id makes the queued call do nothing if a restart
        // changed practiceSessionId in the meantime.
        if (speedTesting && watch.IsRunning && watch.Elapsed.TotalSeconds >= testSeconds && !done && !finishingTest) {
            finishingTest = true;
            string session = practiceSessionId;
            BeginInvoke(new Action(() => { if (!done && practiceSessionId == session) Finish(); }));
        }
    }
    void Finish() {
        // The done guard makes repeat calls harmless. The stopwatch stops before Assessment runs,
        // so the elapsed time used for speed stays fixed.
        if (done || current == null) return;
        RememberFinishedLesson();
        watch.Stop();
        timer.Stop();
        SaveNativeKeySamples();
        done = true;
        entry.ReadOnly = true;
        var metrics = Assessment();
        completedMetrics = metrics;
        int wpm = metrics.wpm, acc = metrics.accuracy;
        // Every condition must hold: with target 25 and accuracy 95, 26 WPM at 94% fails, and so
        // does any attempt with too small a sample.
        bool passed = metrics.sufficientSample && metrics.correctCount > 0 && wpm >= current.target && acc >= current.accuracy;
        // The recorded seconds are capped at the test length because a timer tick can fire after
        // the limit. lessonId and contentVersion are set only for ordinary lessons, not for speed
        // tests or reviews.
        var r = new Result{wpm=wpm,accuracy=acc,passed=passed,date=DateTime.UtcNow.ToString("o"),stars=TypingAssessment.Stars(metrics, current.target),seconds=speedTesting ? Math.Min(testSeconds, watch.Elapsed.TotalSeconds) : watch.Elapsed.TotalSeconds,errors=mistakes,weak=LessonResultView.Weak(weakKeys),typedCount=metrics.typedCount,keystrokes=metrics.keystrokes,committedInputs=metrics.committedInputs,uncorrectedErrors=metrics.uncorrectedErrors,correctedErrors=metrics.correctedErrors,sufficientSample=metrics.sufficientSample,metricVersion=metrics.metricVersion,testDuration=speedTesting ? (double?)testSeconds : null,attemptHistoryId=practiceSessionId,verificationStatus="unverified",lessonId=!speedTesting && !reviewing ? current.id : null,contentVersion=!speedTesting && !reviewing ? current.contentVersion : null};
        completedAttempt = r;
        // Course progress is stored only for ordinary lessons with a sufficient sample. It is
        // merged into the existing results rather than replacing them.
        if (!testing && !reviewing && !speedTesting && metrics.sufficientSample) { results = ProgressStore.Merge(results, new Dictionary<string, Result>{{current.id,r}}); Save(); }
        SavePractice(r);
        VerifyNativeAssessment(r);
        // The checks run in order: an insufficient sample first, then a pass, otherwise the retry
        // message.
        feedback.Text = !metrics.sufficientSample ? LX("মূল্যায়নের জন্য যথেষ্ট টাইপ করা হয়নি।", "Not enough typing for an evaluation.") : passed ? "✓ " + wpm + " WPM · " + acc + "%" : LX("শেষ হয়েছে। নির্ভুলতা বাড়িয়ে আবার চেষ্টা করো।", "Finished. Build accuracy and try again.");
        feedback.ForeColor = passed ? mint : teal;
        // done is already true here, so the refresh shows the final numbers and cannot queue
        // another Finish.
        UpdateMetrics();
        // Finds the "next" button by name anywhere under content and highlights it when present.
        Control[] controls = content.Controls.Find("next", true);
        if (controls.Length > 0) {
            Control b = controls[0]; b.Enabled = true; b.BackColor = teal; b.ForeColor = Color.White;
        }
        // The dialog is queued so Finish returns first. Testing mode never shows it, and a restart
        // that changed the session id drops it.
        if (!testing) { string session = practiceSessionId; BeginInvoke(new Action(() => { if (done && current != null && practiceSessionId == session) ShowResult(r); })); }
    }
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
        // While a lesson is loaded, F5 and Escape are handled here and consumed by returning true.
        // Escape goes to the dashboard from a speed test and to the library otherwise.
        if (current != null && keyData == Keys.F5) { RestartLesson(); return true; }
        if (current != null && keyData == Keys.Escape) { if (speedTesting) CoachDashboard(); else Library(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
    void UpdateKeyHint(int length) {
        if (keyboard == null || current == null) return;
        // Uses the character at the typed length, or '\0' once the whole text is typed, which
        // selects the finished message below.
        keyboard.Next = length < current.text.Length ? current.text[length] : '\0';
        keyboard.PrefixPending = entry.PendingPrefix;
        string keyName = keyboard.Next == ' ' ? LX("স্পেস", "Space") : BengaliKeys.Legend(keyboard.Next.ToString());
        // Describe is given the layout mode and the pending prefix, so the hint follows a two-key
        // sequence that is already started.
        keyHint.Text = keyboard.Next != '\0' ? LX("পরের অক্ষর: ", "Next character: ") + keyName + "  ·  " + LX("চাপুন: ", "Press: ") + Ui.Text(BengaliKeys.Describe(keyboard.Next, mode == "unicode", entry.PendingPrefix)) : LX("লেখা শেষ হয়েছে।", "The passage is finished.");
        keyboard.Invalidate();
    }
    /// <summary>
    /// Finds the changed span by skipping the shared prefix and suffix, then counts the target
    /// character at each wrong position. With target "cat", going from "ca" to "cab" compares 'b'
    /// with 't' and adds one to 't'. Whitespace targets are never counted.
    /// </summary>
    void TrackWeak(string before, string after) {
        int start = 0; while (start < before.Length && start < after.Length && before[start] == after[start]) start++;
        // The suffix is bounded by each length minus start so the prefix and suffix never overlap.
        int suffix = 0; while (suffix < before.Length - start && suffix < after.Length - start && before[before.Length - 1 - suffix] == after[after.Length - 1 - suffix]) suffix++;
        for (int i = start; i < after.Length - suffix && i < current.text.Length; i++) {
            if (after[i] != current.text[i] && !char.IsWhiteSpace(current.text[i])) {
                var expected = current.text[i]; if (!weakKeys.ContainsKey(expected)) weakKeys[expected] = 0; weakKeys[expected]++;
            }
        }
    }
    void RestartLesson() {
        // A focused drill takes priority. A speed test restarts with the same duration and daily
        // flag, a review reuses the same lesson object, and anything else reloads the lesson by
        // index.
        if (RestartFocusedDrill()) return;
        if (speedTesting) { StartSpeedTest(testSeconds, dailyStage >= 0); return; }
        Lesson replacement = reviewing ? current : null;
        Start(index, replacement);
    }
    void NavigateLesson(int target) {
        // Out-of-range targets are ignored. Direct navigation leaves the daily flow by resetting
        // dailyStage.
        if (target < 0 || target >= courses[mode].Length) return;
        dailyStage = -1;
        Start(target);
    }
    void NextLesson() {
        // Order matters: daily flow, then speed test, then review, then the end of the course,
        // which opens the course review.
        if (dailyStage >= 0) { AdvanceDaily(); return; }
        if (speedTesting) { CoachDashboard(); return; }
        if (reviewing) { Library(); return; }
        if (index >= courses[mode].Length - 1) { OpenCourseReview(); return; }
        // After every fifth lesson the game runs modally before the next lesson starts: at index
        // 4, Game(5) runs and then Start(5).
        if ((index + 1) % 5 == 0) Game(index + 1);
        Start(index + 1);
    }
    void ShowResult(Result r) {
        if (IsDisposed || current == null) return;
        // Speed tests compare against an earlier comparable practice session, while lessons use
        // ComparableLessonSpeed.
        var comparison = speedTesting && lastPracticeSession != null ? PracticeStore.Comparable(History(), lastPracticeSession) : null;
        int? comparableSpeed = speedTesting ? comparison == null ? (int?)null : comparison.wpm : ComparableLessonSpeed(r);
        // Also passes the course's count of passed lessons and an early-end flag, true when a test
        // stopped more than 0.1 s short. The previous accuracy comes from previousBest only when a
        // comparable speed exists.
        using (var dialog = new LessonResultView(r.wpm, r.accuracy, r.stars, r.errors, r.seconds, r.weak ?? "", reviewing, dailyStage >= 0, speedTesting, comparableSpeed,
            courses[mode].Count(l => results.ContainsKey(l.id) && results[l.id].passed), courses[mode].Length, current.target, r.passed, completedMetrics, speedTesting && r.seconds < testSeconds - 0.1, speedTesting ? comparison == null ? (int?)null : comparison.accuracy : (!comparableSpeed.HasValue || previousBest == null ? (int?)null : previousBest.accuracy),
            NativeTopWeakClusters(), PrivatePracticeActive, IsFocusedDrill)) {
            if (testing) dialog.Text = LX("পরীক্ষামূলক প্রিভিউ — মূল অগ্রগতি অপরিবর্তিত", "Verification preview — real progress unchanged");
            dialog.ShowDialog(this);
            // Runs inside the using block, after the dialog closes but before it is disposed.
            ApplyResultChoice(dialog.Choice, r);
        }
    }
    void ApplyResultChoice(string choice, Result r) {
        if (current == null) return;
        if (choice == "next") { NextLesson(); return; }
        if (choice == "retry") { RestartLesson(); return; }
        // "review" is honoured only outside private practice and focused drills. Otherwise it, and
        // any other choice, falls through to the dashboard or library.
        if (choice == "review" && !PrivatePracticeActive && !IsFocusedDrill) { StartNativeWeakPractice(r); return; }
        if (speedTesting) CoachDashboard(); else Library();
    }
    void ContinueCourse(string language) {
        // Merges stored progress first so the resume point reflects other sessions. A completed
        // course opens the review instead of a lesson.
        RefreshShared(); mode = language; bool completed; int lesson = ResumeDestination(mode, ReadLearning(), out completed);
        if (completed) OpenCourseReview(); else Start(lesson);
    }
    void Home() { CoachDashboard(); }
    /// <summary>
    /// Skipped in testing. Load failures are swallowed, which leaves the in-memory results as they
    /// were.
    /// </summary>
    void RefreshShared() { if (testing) return; RetryPractice(); try { string ignored; results = ProgressStore.Merge(results, ProgressStore.Load(Path.Combine(dataDir, "progress.json"), out ignored)); } catch {} }
    /// <summary>
    /// Cloud sync is requested only outside testing, and save errors are shown to the user.
    /// </summary>
    void Save() { try { ProgressStore.SaveShared(Path.Combine(dataDir, "progress.json"), results); if (!testing) RequestCloudSync(); } catch (Exception e) { MessageBox.Show(Ui.Text("অগ্রগতি সংরক্ষণ করা যায়নি: ") + e.Message); } }
    /// <summary>
    /// Uses the same prefix and suffix diff. Every character in the changed span counts as added,
    /// and it counts as bad if it lies past the target or differs from it: with target "cat", going
    /// from "c" to "cxt" gives added 2 and bad 1. Pure deletions give 0 and 0.
    /// </summary>
    public static void CountEdit(string before, string after, string target, out int added, out int bad) { int i = 0; while (i < before.Length && i < after.Length && before[i] == after[i]) i++; int suffix = 0; while (suffix < before.Length - i && suffix < after.Length - i && before[before.Length - 1 - suffix] == after[after.Length - 1 - suffix]) suffix++; added = bad = 0; for (int ni = i; ni < after.Length - suffix; ni++) { added++; if (ni >= target.Length || after[ni] != target[ni]) bad++; } }

    void Help() {
        var p = Stack();
        p.Controls.Add(Label("নিজের ছন্দে শিখো।", 25, mint));
        p.Controls.Add(Label("১. বাংলা বা English কোর্স খোলো।\n২. প্রথম লেসন থেকে ক্রমানুসারে অনুশীলন করো।\n৩. পুরো লেখা ঠিকভাবে শেষ করো।\n৪. ভুল হলে লাল হবে ও সতর্কতার শব্দ হবে।\n৫. শেষ পর্যায়ে ২৫ WPM ও ৯৫% নির্ভুলতার চেষ্টা করো।\n\nবাংলা লেসনে অ্যাপের নিজস্ব স্থির Unicode লেআউট চালু হয়। J=ক, F=া, Shift+F=অ। স্বাধীন স্বরবর্ণে G-এর পরে কারের কী: G,D=ই; G,F=আ। ইংরেজি লেসনে সরাসরি English চলে।\nWPM = সঠিক অক্ষর ÷ ৫ ÷ মিনিট।\nপ্রথমে গতি নয়, নির্ভুলতা অর্জন করো।\n২৫ WPM অর্জন নিয়মিত অনুশীলনের ওপর নির্ভর করে।\n\nসাউন্ড এই অ্যাপের ভেতরে কী চাপলে বাজবে।\nসিস্টেমের অন্য অ্যাপের কী চাপা পর্যবেক্ষণ করা হয় না।", 12, muted));
        p.Controls.Add(Button("অগ্রগতির ব্যাকআপ", () => { using (var d = new SaveFileDialog { Filter = "JSON|*.json", FileName = "Typovelle-progress.json" }) if (d.ShowDialog() == DialogResult.OK) File.WriteAllText(d.FileName, json.Serialize(results), Encoding.UTF8); }, 240));
        // Restore replaces results outright instead of merging, then saves. Any read failure asks
        // the user to pick a valid file.
        p.Controls.Add(Button("ব্যাকআপ ফিরিয়ে আনো", () => { using (var d = new OpenFileDialog { Filter = "JSON|*.json" }) if (d.ShowDialog() == DialogResult.OK) { try { results = ProgressStore.Read(d.FileName); Save(); MessageBox.Show(Ui.Text("ব্যাকআপ ফিরিয়ে আনা হয়েছে।")); } catch { MessageBox.Show(Ui.Text("সঠিক ব্যাকআপ ফাইল নির্বাচন করো।")); } } }, 240));
    }
    public static MemoryStream Wave(bool bad) {
        // Writes a 16-bit mono PCM WAV header and then samples. The
        // sample count is 2866 for the error sound and 1212 for a normal key. The fixed seed makes
        // every call produce the same noise.
        const int rate=22050; int samples=(int)(rate*(bad?.13:.055)); var ms=new MemoryStream(); var bw=new BinaryWriter(ms); bw.Write(Encoding.ASCII.GetBytes("RIFF")); bw.Write(36+samples*2); bw.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); bw.Write(16); bw.Write((short)1); bw.Write((short)1); bw.Write(rate); bw.Write(rate*2); bw.Write((short)2); bw.Write((short)16); bw.Write(Encoding.ASCII.GetBytes("data")); bw.Write(samples*2); var rnd=new Random(21); double state=0;
        // state is a one-pole low-pass, so noise-state keeps the high frequencies. A wrong key
        // gives decaying 220 and 330 Hz tones, and a normal key gives a sharp noise click with a
        // second burst after 22 ms. Samples are scaled and clamped to short, and the position is
        // reset so callers read from the start.
        for(int n=0;n<samples;n++){ double t=(double)n/rate; double noise=rnd.NextDouble()*2-1; state += .22*(noise-state); double sample = bad ? (Math.Sin(2*Math.PI*220*t)+.3*Math.Sin(2*Math.PI*330*t))*Math.Exp(-t*24) : (.74*(noise-state)+.20*Math.Sin(2*Math.PI*680*t))*Math.Exp(-t*175)+(t<.022?0:.22*(noise-state)*Math.Exp(-(t-.022)*220)); bw.Write((short)Math.Max(-32768,Math.Min(32767,sample*14500)));} ms.Position=0;return ms; }
    void ReadLesson() {
        // KeyPreview lets the form see Escape before the text box does.
        if(current==null)return; using(var reader=new Form{Text=current.title+" · "+current.source,WindowState=FormWindowState.Maximized,BackColor=bg,ForeColor=ink,KeyPreview=true}){
        var back=Button("← অনুশীলনে ফিরুন",()=>reader.Close(),220); back.Dock=DockStyle.Top;
        var box=new RichTextBox{Dock=DockStyle.Fill,Text=current.text,ReadOnly=true,BackColor=surface,ForeColor=ink,Font=new Font("Nirmala UI",lessonFont,FontStyle.Bold),BorderStyle=BorderStyle.None};
        reader.Controls.Add(box); reader.Controls.Add(back);
        reader.KeyDown+=delegate(object o,KeyEventArgs e){ if(e.KeyCode==Keys.Escape)reader.Close(); };
        reader.ShowDialog(this); }
    }
    void Sources() {var p=Stack();
        // Without access only the account prompt is shown. If the manifest is missing, only the
        // headings appear.
        if(!CanReadPrivateSheets()) { p.Controls.Add(Label("ব্যক্তিগত শিট লাইব্রেরি", 25, mint)); p.Controls.Add(Label("এই শিটগুলো শুধু মালিকের জন্য। মালিকের Google অ্যাকাউন্টে লগইন করো।", 12, muted)); p.Controls.Add(Button("অ্যাকাউন্ট", () => { settingsSection = "account"; Settings(); }, 220)); return; }
        p.Controls.Add(Label("তোমার শিট লাইব্রেরি", 25, mint)); p.Controls.Add(Label("মূল PDF অফলাইনে রাখা আছে। লেসন ৬১–১০০-এ দুই শিটের সম্পাদিত অনুশীলন।",11,muted));
        // Entries without a local file are skipped. Opening prefers a Previews folder named after
        // the file without its extension and shows it in SheetReader, otherwise the file opens
        // through the shell. Any error is shown as a message.
        string dir=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Sources"); string manifest=Path.Combine(dir,"manifest.json"); if(!File.Exists(manifest))return; foreach(var item in json.Deserialize<List<Source>>(File.ReadAllText(manifest,Encoding.UTF8))){ if(!string.IsNullOrEmpty(item.local)){ string file=Path.Combine(dir,item.local); p.Controls.Add(Label(item.name+" · "+item.pages+" পৃষ্ঠা",12,teal)); p.Controls.Add(Button("মূল শিট খুলুন",delegate{try{string preview=Path.Combine(dir,"Previews",Path.GetFileNameWithoutExtension(item.local)); if(Directory.Exists(preview)){using(var reader=new SheetReader(item.name,preview))reader.ShowDialog(this);}else Process.Start(new ProcessStartInfo(file){UseShellExecute=true});}catch(Exception err){MessageBox.Show(err.Message);}},180)); }}
        p.Controls.Add(Label("অনুশীলনে সংবাদ/উদাহরণের ভাষা সম্পাদিত হয়েছে। এগুলো বর্তমান ঘটনার যাচাইকৃত খবর নয়।",11,muted)); }
    /// <summary>
    /// With no checkpoint given, the 1-based position of the last lesson that has a result is
    /// rounded up to a multiple of 5, kept between 5 and the course length: 7 gives 10. The game
    /// text joins the up to five lessons that end at the checkpoint, so 10 gives lessons 6 to 10.
    /// </summary>
    void Game(int checkpoint = 0) {Lesson[] source=courses[mode]; if(checkpoint==0){int reached=0;for(int i=0;i<source.Length;i++)if(results.ContainsKey(source[i].id))reached=i+1;checkpoint=Math.Max(5,Math.Min(source.Length,((reached+4)/5)*5));}checkpoint=Math.Max(1,Math.Min(source.Length,checkpoint));string text=String.Concat(source.Skip(Math.Max(0,checkpoint-5)).Take(Math.Min(5,checkpoint)).Select(l=>l.text)); using(var game=new BalloonGame(mode=="unicode",text,checkpoint)) game.ShowDialog(this); }
}
