/*
 * Static self-checks and focus-view helpers for the Studio typing form. The verification methods
 * build a Studio in its test mode (constructor argument true). They drive it through Start, the
 * entry control and result choices, then write PASS text or the exception to a verification file,
 * setting a nonzero exit code on failure. DemoTypingResult runs the same test-mode form on a live
 * message loop to show a failed attempt's result. The instance helpers size and fill the focus
 * view from the shared focusOptions, and they persist changes through SaveReadingOptions, which
 * does nothing while testing is set.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

public partial class Studio : Form {
    /// <summary>
    /// Checks lesson navigation on a test-mode form. Previous must be disabled on the first lesson,
    /// and Next must advance without recording a result. The jump box must map lesson number 600 to
    /// zero-based index 599, and Previous must then step to 598. The method also checks Shift+J in
    /// unicode mode, completion by assigning the whole text, and what the result view shows for
    /// progress and the best-speed comparison.
    /// </summary>
    static void VerifyNavigationUI() {
        string progressDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TypeMasterBD", "Data");
        string reportFile = Path.Combine(progressDir, "lesson-navigation-verification.txt");
        Directory.CreateDirectory(progressDir);
        try {
            using (Studio form = new Studio(true)) {
                form.Show();
                form.Start(0);
                // DoEvents lets pending layout and messages run before the buttons are read.
                Application.DoEvents();
                if (Descendants(form.content).OfType<Button>().Single(b => b.Name == "previous").Enabled)
                    throw new Exception("Previous enabled at lesson1");
                // Single throws when no button, or more than one, has this name, so a missing
                // control fails through the catch below.
                Descendants(form.content).OfType<Button>().Single(b => b.Name == "next").PerformClick();
                if (form.index != 1 || form.results.Count != 0)
                    throw new Exception("Unfinished next changed progress or failed");
                Descendants(form.content).OfType<Button>().Single(b => b.Name == "focus-jump").PerformClick();
                Application.DoEvents();
                // The jump popup is hosted as the second item of focusMenu, and its hosted control
                // contains the number box and the go button.
                Control pop = ((ToolStripControlHost)form.focusMenu.Items[1]).Control;
                Descendants(pop).OfType<NumericUpDown>().Single(b => b.Name == "lesson-jump").Value = 600;
                Descendants(pop).OfType<Button>().Single(b => b.Text == Ui.Text("যাও")).PerformClick();
                if (form.index != 599) throw new Exception("Direct lesson600 jump");
                Descendants(form.content).OfType<Button>().Single(b => b.Name == "previous").PerformClick();
                if (form.index != 598) throw new Exception("Previous navigation");
                form.mode = "unicode";
                form.Start(0);
                form.entry.TypePhysical(Keys.J | Keys.Shift);
                if (form.entry.Text != "খ") throw new Exception("Bengali shift input regression");
                form.Start(0);
                // Assigning the full lesson text in one step must be enough to mark the attempt
                // done.
                form.entry.Text = form.current.text;
                if (!form.done) throw new Exception("Completion did not finish");
                // The test expects these arguments to give a progress bar at 12 of 600 and a label
                // containing +4 WPM. The rendered view is also saved as an image in progressDir.
                using (var comparison = new LessonResultView(24,97,3,2,80.0,"ক",false,false,false,20,12,600,25,false,null,false,null,null,false,false)) {
                    comparison.Show(); Application.DoEvents();
                    if (!Descendants(comparison).OfType<ProgressBar>().Any(p=>p.Value==12 && p.Maximum==600))
                        throw new Exception("Course progress missing");
                    if (!Descendants(comparison).OfType<Label>().Any(l=>l.Text.Contains("+4 WPM")))
                        throw new Exception("Best comparison missing");
                    using (Bitmap image=new Bitmap(comparison.Width,comparison.Height)) {
                        comparison.DrawToBitmap(image,new Rectangle(Point.Empty,image.Size));
                        image.Save(Path.Combine(progressDir,"lesson-result-comparison.png"));
                    }
                    comparison.Close();
                }
            }
            // Both outcomes overwrite the same result file. A failure stores the full exception
            // text and sets exit code 1 so a caller can detect it.
            File.WriteAllText(reportFile, "PASS: unfinished next/previous and direct600 jump; no false completion; first boundary; Bengali Shift+J; source completion; result WPM comparison +4;12/600 course progress. Isolated test progress only.");
        } catch (Exception ex) {
            File.WriteAllText(reportFile, ex.ToString()); Environment.ExitCode = 1;
        }
    }
    /// <summary>
    /// Opens a live test-mode window that types one correct character, then after 1.1 seconds fills
    /// the rest with a deliberate first-character mistake and shows the resulting result view.
    /// </summary>
    static void DemoTypingResult() {
        using (Studio form = new Studio(true)) {
            form.Text = "পরীক্ষামূলক প্রিভিউ — মূল অগ্রগতি অপরিবর্তিত";
            form.Shown += (s, e) => { form.Start(0);
                // Typing one character starts the attempt, so the later full-length text completes
                // with an elapsed time of about 1.1 seconds.
                form.entry.Text = form.current.text.Substring(0, 1);
                System.Windows.Forms.Timer preview = new System.Windows.Forms.Timer { Interval = 1100 };
                preview.Tick += (sender, args) => {
                    // The timer fires once: it stops and disposes itself, and the IsDisposed check
                    // skips the work if the window was closed during the wait.
                    preview.Stop(); preview.Dispose();
                    if (form.IsDisposed) return;
                    char[] wrong = form.current.text.ToCharArray();
                    // Forcing the first character to 'x', or to 'q' when it already is 'x',
                    // guarantees at least one mistake whatever the lesson text is.
                    wrong[0] = wrong[0] == 'x' ? 'q' : 'x';
                    form.entry.Text = new string(wrong);
                    // The result is shown only if the full-length input actually produced a
                    // completed attempt.
                    if (form.completedAttempt != null) form.ShowResult(form.completedAttempt);
                };
                preview.Start(); };
            Application.Run(form);
        }
    }
    // Isolated WinForms proof for result metrics, black-normal/green/red source coloring, deterministic 10-second completion, freeze/reset, and Retry/Next. No lesson progress is saved.
    static void VerifyTypingUI() {
        string reportFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "typing-experience-verification.txt");
        // The current theme is kept so the finally block can restore it even when a check throws
        // partway through the colour loop.
        string savedTheme = Ui.Theme;
        try {
            using (Studio form = new Studio(true)) {
            form.Show();
            form.Start(0);
            Application.DoEvents();
            string anyText = form.current.text;
            form.entry.Text = anyText.Substring(0,1);
            // The clock must start on the first committed character, not on Start.
            if (!form.watch.IsRunning) throw new Exception("First committed character did not start the clock");
            // Deterministic elapsed-time gate: 10.05s, independent of machine speed.
            System.Threading.Thread.Sleep(10050);
            form.entry.Text = anyText;
            if (!form.done || form.watch.IsRunning || form.timer.Enabled || !form.entry.ReadOnly || form.completedAttempt == null)
                throw new Exception("Correct attempt did not finish and freeze");
            if (form.completedAttempt.accuracy != 100 || form.completedAttempt.errors != 0 || form.completedAttempt.stars < 1)
                throw new Exception("Correct result metrics missing");
            // Elapsed time and WPM are captured, then after 80 ms and a metrics refresh they must
            // be identical, which shows the stopwatch stopped at the last keystroke.
            double frozenSeconds = form.watch.Elapsed.TotalSeconds;
            int frozenWpm = form.Wpm();
            System.Threading.Thread.Sleep(80); Application.DoEvents(); form.UpdateMetrics();
            if (form.watch.Elapsed.TotalSeconds != frozenSeconds || form.Wpm() != frozenWpm) throw new Exception("Clock or WPM moved after completion: "+frozenSeconds+" -> "+form.watch.Elapsed.TotalSeconds+", WPM "+frozenWpm+" -> "+form.Wpm()+", done="+form.done);
            Result success = form.completedAttempt;
            // Retry must keep lesson index 0 while clearing the text, clock, done flag and
            // completedAttempt.
            form.ApplyResultChoice("retry", success);
            if (form.done || form.watch.IsRunning || form.entry.Text.Length != 0 || form.index != 0 || form.completedAttempt != null)
                throw new Exception("Retry did not reset the same lesson");

            form.entry.Text = "x";
            System.Threading.Thread.Sleep(1050);
            // A run of 'x' as long as the target completes the attempt by length even though the
            // characters are wrong; the earlier one-second wait makes the recorded seconds exceed
            // 1.0.
            form.entry.Text = new string('x', form.current.text.Length);
            if (!form.done || form.watch.IsRunning || form.timer.Enabled || form.completedAttempt == null || form.completedAttempt.passed)
                throw new Exception("An attempt with mistakes did not finish independently of passing");
            Result failure = form.completedAttempt;
            if (failure.accuracy != 0 || failure.errors < anyText.Length || failure.wpm != 0 || failure.seconds <= 1.0)
                throw new Exception("Failed attempt result metrics missing");
            double failedSeconds = form.watch.Elapsed.TotalSeconds;
            System.Threading.Thread.Sleep(80); form.UpdateMetrics();
            if (form.watch.Elapsed.TotalSeconds != failedSeconds) throw new Exception("Failed attempt timer kept running");
            // The view for the failed attempt must place Retry left of Next and show 0 WPM without
            // any star character. The attempt itself must have zero stars and be marked as an
            // insufficient sample.
            using (var failedResult = new LessonResultView(failure.wpm, failure.accuracy, failure.stars, failure.errors, failure.seconds, failure.weak ?? "", false,false,false, null, 0,600,25,false,form.completedMetrics,false, null,null,false,false)) {
                failedResult.Show(); Application.DoEvents();
                Button retry=Descendants(failedResult).OfType<Button>().Single(b=>b.Name=="result-retry"),
                       next=Descendants(failedResult).OfType<Button>().Single(b=>b.Name=="result-next");
                if (retry.PointToScreen(Point.Empty).X>=next.PointToScreen(Point.Empty).X) throw new Exception("Retry must be left of Next Lesson");
                if (!Descendants(failedResult).OfType<Label>().Any(l=>l.Text.Contains("0 WPM")) || Descendants(failedResult).OfType<Label>().Any(l=>l.Text.Contains("★")) || failure.stars!=0 || failure.sufficientSample!=false)
                    throw new Exception("Insufficient failed sample earned stars or lost its WPM display");
                retry.PerformClick();
                if (failedResult.Choice!="retry") throw new Exception("Retry result action missing");
            }
            form.ApplyResultChoice("retry", failure);
            if (form.index != 0 || form.done) throw new Exception("Failed result retry changed lesson");
            using (var next = new LessonResultView(0,0,1,10,2,"",false,false,false,null,0,600,25,false,null,false,null,null,false,false)) {
                next.Show(); Application.DoEvents();
                Descendants(next).OfType<Button>().Single(b=>b.Name=="result-next").PerformClick();
                if (next.Choice!="next") throw new Exception("Next result action missing");
                // Choosing next after a failed attempt must move to index 1 without adding
                // anything to results.
                form.ApplyResultChoice(next.Choice, failure);
            }
            if (form.index!=1 || form.done || form.results.Count!=0) throw new Exception("Next lesson did not move forward without false pass");

            form.Start(0);
            // Input "jx" is compared against lesson 0. Cell 0 is expected correct and cell 1
            // wrong, and cell 3, never typed, must use the plain ink colour in both themes.
            form.entry.Text = "jx";
            // Regression: source color is selected character cells, not clock/stroke state.
            foreach (string theme in new[] {"light", "dark"}) {
                Ui.Theme = theme;
                form.RefreshAppearance();
                form.passage.Select(0, 1);
                Color correct = form.passage.SelectionColor;
                if (correct != FocusPalette.Correct) throw new Exception("Correct source color missing in " + theme);
                form.passage.Select(1, 1);
                if (form.passage.SelectionColor != FocusPalette.Wrong) throw new Exception("Wrong source color missing in " + theme);
                form.passage.Select(3, 1);
                if (form.passage.SelectionColor != FocusPalette.Ink || form.passage.SelectionColor == correct) throw new Exception("Untyped source must be distinct black in " + theme);
            }
            Ui.Theme = savedTheme;
            form.RefreshAppearance();
            // Provisional Bengali feedback and completed IME compositions.
            form.mode = "unicode";
            // A one-character lesson with target 0 and accuracy 95 keeps each Unicode check to a
            // single committed character.
            Func<Lesson> vowel = () => new Lesson { id="typing-ui-vowel", number=1, title="Unicode composition", text="ই", target=0, accuracy=95, source="Isolated verification" };
            form.Start(0, vowel());
            // G alone leaves a pending prefix, which must neither finish the lesson nor start the
            // clock; D then commits the vowel and must finish it.
            form.entry.TypePhysical(Keys.G);
            if (form.done || !form.entry.PendingPrefix || form.watch.IsRunning) throw new Exception("Provisional Bengali prefix completed the lesson");
            form.entry.TypePhysical(Keys.D);
            if (!form.done || form.entry.Text != "ই") throw new Exception("Committed Bengali vowel did not finish");
            form.Start(0, new Lesson { id="typing-ui-virama", number=1, title="Unicode final virama", text="ক্", target=0, accuracy=95, source="Isolated verification" });
            // These two keys must finish the virama lesson with exactly one error counted.
            form.entry.TypePhysical(Keys.H);
            form.entry.TypePhysical(Keys.G);
            if (!form.done || form.completedAttempt.errors != 1) throw new Exception("A legitimate final virama stayed provisional after an earlier mistake");
            form.Start(0, vowel());
            // Text assigned inside a simulated composition must be ignored until the composition
            // commits, after which the lesson must be done.
            form.entry.VerifyComposition(() => { form.entry.Text = "ই"; if (form.done || form.mistakes != 0 || form.watch.IsRunning) throw new Exception("IME preedit completed or counted prematurely"); });
            if (!form.done) throw new Exception("IME commit did not complete");
            // The form must be using a Tests data directory and must not have written
            // progress.json there.
            if (!form.dataDir.Contains(Path.Combine("Tests", string.Empty)) || File.Exists(Path.Combine(form.dataDir, "progress.json")))
                throw new Exception("Verification wrote real or synthetic completed progress");
            }
            int submitted = 0, keyVoices = 0, errorVoices = 0;
            // Two in-memory wave streams, a click cue and an error cue, each feed their own
            // polyphonic player.
            using (MemoryStream click = Wave(false), error = Wave(true))
            using (PolyphonicWave clickPlayer = new PolyphonicWave(click), errorPlayer = new PolyphonicWave(error)) {
                // Native winmm device; no temporary file, platform service or real settings write.
                clickPlayer.Load(); errorPlayer.Load();
                keyVoices = clickPlayer.AvailableVoices; errorVoices = errorPlayer.AvailableVoices;
                if (keyVoices == 0 || errorVoices == 0) throw new Exception("Windows audio output is unavailable for playback verification");
                Stopwatch watch = Stopwatch.StartNew();
                // Six rapid plays per player must all be submitted with no busy drops and return
                // within 250 ms, so cues overlap instead of waiting.
                for (int i = 0; i < 6; i++) { clickPlayer.Play(); errorPlayer.Play(); }
                if (clickPlayer.Submitted != 6 || errorPlayer.Submitted != 6 || clickPlayer.BusyDrops != 0 || errorPlayer.BusyDrops != 0)
                    throw new Exception("Overlapping keys/error voices were dropped");
                if (watch.Elapsed.TotalMilliseconds > 250.0) throw new Exception("Keystroke playback blocked the UI");
                submitted = clickPlayer.Submitted + errorPlayer.Submitted;
                // After a 180 ms pause, one more play per player must be accepted and raise
                // Submitted to 7, which shows that finished voices are reused.
                System.Threading.Thread.Sleep(180); clickPlayer.Play(); errorPlayer.Play();
                if (clickPlayer.Submitted != 7 || errorPlayer.Submitted != 7)
                    throw new Exception("Completed audio voices were not reusable");
                clickPlayer.Stop(); errorPlayer.Stop();
            }
            File.WriteAllText(reportFile, "PASS: committed correct and incorrect attempts both finish at target length; clock/WPM freeze at last keystroke; evaluated correct attempts earn stars; insufficient failed attempts show no stars and honest WPM, accuracy, errors and elapsed time; retry-left/next-right actions reset/advance correctly without false passes; black untyped characters remain distinct from green correct and red errors in light/dark themes; provisional Bengali prefix and IME preedit are ignored until committed. Polyphonic WinMM playback submitted " + submitted + " overlapping cues (click voices=" + keyVoices + ", error voices=" + errorVoices + ") without drops or UI wait; buffers reusable and handles disposed. Synthetic test directories only; existing learner progress/settings not changed.");
        } catch (Exception ex) {
            File.WriteAllText(reportFile, ex.ToString());
            Environment.ExitCode = 1;
        } finally {
            Ui.Theme = savedTheme;
        }
    }
    /// <summary>
    /// The typing font depends on the current mode as well as lessonFont; FocusPalette makes the
    /// choice.
    /// </summary>
    Font FocusFont() { return FocusPalette.TextFont(mode, lessonFont); }
    void SaveFocusOptions() { SaveReadingOptions(focusOptions); }

    /// <summary>
    /// Writes are skipped entirely in testing mode. IO and access errors become a message box, and
    /// any other exception propagates to the caller.
    /// </summary>
    void SaveReadingOptions(LessonFocusOptions options) {
        if (testing) return;
        try { options.Save(dataDir); }
        catch (IOException) { MessageBox.Show(this, LX("সেটিংস সেভ করা যায়নি।","Settings could not be saved.")); }
        catch (UnauthorizedAccessException) { MessageBox.Show(this, LX("সেটিংস সেভ করা যায়নি।","Settings could not be saved.")); }
    }

    /// <summary>
    /// Adds a spacing list and an error-underline box bound to the given options object. Every
    /// change saves at once and then calls apply so the open view updates.
    /// </summary>
    void AddReadingOptions(FlowLayoutPanel controls, LessonFocusOptions options, Action apply) {
        controls.Controls.Add(new Label { Text=LX("লাইনের ফাঁক","Line spacing"), AutoSize=true });
        ComboBox spacing=new ComboBox { Name="reading-line-spacing", Width=230, DropDownStyle=ComboBoxStyle.DropDownList };
        spacing.Items.AddRange(new object[]{LX("স্বাভাবিক","Normal"),LX("আরও ফাঁকা","Roomy"),LX("বেশি ফাঁকা","Wide")});
        // A stored spacing of 24 selects index 1, 30 selects index 2, and any other value shows
        // Normal at index 0. The stored value stays unchanged until the learner picks an entry.
        spacing.SelectedIndex=options.LineSpacing==24 ? 1 : options.LineSpacing==30 ? 2 : 0;
        // The array order must match the item order: picking Wide, index 2, stores 30.
        spacing.SelectedIndexChanged += (s,e) => { options.LineSpacing=new[]{20,24,30}[spacing.SelectedIndex]; SaveReadingOptions(options); apply(); };
        controls.Controls.Add(spacing);
        CheckBox marks=new CheckBox { Name="reading-feedback-marks", Text=LX("ভুলের নিচে ভাঙা রেখা দেখাও","Underline errors with dashes"), Checked=options.FeedbackMarks, AutoSize=true };
        marks.CheckedChanged += (s,e) => { options.FeedbackMarks=marks.Checked; SaveReadingOptions(options); apply(); };
        controls.Controls.Add(marks);
    }

    void ApplyFocusReading() {
        // Returns without effect when passage is null or already disposed.
        FocusPassage focus = passage;
        if (focus == null || focus.IsDisposed) return;
        focus.FeedbackMarks = focusOptions.FeedbackMarks;
        focus.SetLineSpacing(focusOptions.LineSpacing);
    }

    void FocusVisibility() {
        if (keyboard == null) return;
        // Row 3 holds the keyboard: 300 px when hands are shown, 230 px for keys only, and 0 when
        // both are off. Row 2 grows from 54 to 86 px when stats show, and speed testing forces
        // stats on. This code needs focusGrid to have at least four row styles.
        bool show = focusOptions.Keyboard || focusOptions.Hands;
        keyboard.ShowKeys = focusOptions.Keyboard; keyboard.ShowHands = focusOptions.Hands; keyboard.Visible = show;
        focusGrid.RowStyles[3].Height = show ? (focusOptions.Hands ? 300 : 230) : 0f;
        bool stats = focusOptions.Stats || speedTesting;
        if (focusStats != null) focusStats.Visible = stats;
        focusGrid.RowStyles[2].Height = stats ? 86f : 54f;
        keyboard.Invalidate();
    }

    Button FocusButton(string caption, string name, Action callback, int width=42) {
        // Builds on the shared Button helper and then applies a fixed 42 px height, a 16 pt font,
        // no margin and a borderless white face, with the caption doubling as the accessible name.
        Button button=Button(caption,callback,width);
        button.Name=name; button.AccessibleName=caption; button.Font=new Font("Segoe UI",16F); button.Height=42; button.Margin=Padding.Empty;
        button.BackColor=Color.White; button.ForeColor=Color.FromArgb(62,76,87); button.FlatAppearance.BorderSize=0; button.TabStop=true;
        return button;
    }
}
