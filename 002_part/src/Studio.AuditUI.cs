/*
 * Runs an end-to-end self-check of the typing screens in an isolated profile and writes a report,
 * and separately builds a page of motivational quotes. VerifyAuditUI saves the static Ui settings
 * and hashes the learner files. It then drives one testing Studio through the home screen, lesson
 * focus mode, catalogs, onboarding, timed tests and result dialogs, and finally runs two
 * BalloonGame checks. Any exception from a check lands in the catch, which marks the run FAIL. The
 * finally block restores Ui, compares the hashes again and writes a JSON and a text report.
 * Motivation reads motivation.json and lays out one card per quote in the current UI language.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
public partial class Studio: Form {
	/// <summary>
	/// Steps run in a fixed order on shared state. Ui is static, so its values are saved before
	/// anything changes and restored in finally. result starts as "PASS" and is flipped only by the
	/// catch or by a hash mismatch.
	/// </summary>
	static void VerifyAuditUI() {
		string output = AuditFolder();
		Directory.CreateDirectory(output);
		string savedLanguage = Ui.Language, savedTheme = Ui.Theme;
		int savedSize = Ui.FontSize;
		bool savedMotion = Ui.Motion;
		List<string> passes = new List<string>();
		// Taken before any Studio exists. Only keys present now are compared later: a key missing
		// afterwards or with a different value fails the run, and files added meanwhile are not
		// examined.
		var beforeData = AuditDataHashes();
		var evidence = new List<object>();
		string result = "PASS";
		string failure = null;
		try {
			// A fixed baseline of English UI, light theme, size 32 and no motion, so the English
			// button texts searched for below ("Start learning", "1 minute") can match.
			Ui.Language = "en"; Ui.Theme = "light"; Ui.FontSize = 32; Ui.Motion = false;
			using (var studio = new Studio(true)) {
				// Checked before any interaction. The Tests path gets a trailing separator before
				// StartsWith, so a sibling folder such as "TestsOld" does not pass. The comparison
				// ignores case, as Windows paths do.
				AuditRequire(studio.testing && Path.GetFullPath(studio.dataDir).StartsWith(Path.GetFullPath(Path.Combine(UserDataDirectory, "Tests")) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase), "Verification must use an isolated profile");
				studio.Show();
				AuditViewport(studio, new Size(1240, 760));
				// "english" and "unicode" are the keys of studio.courses; the messages below treat
				// "unicode" as the Bengali course.
				foreach (string language in new[] { "english", "unicode" }) {
					var all = studio.courses[language];
					AuditRequire(all.Length == 600, "Missing 600 " + language + " lessons");
					// IDs must be unique and each number must equal its position plus one, e.g.
					// all[0].number is 1 and all[599].number is 600.
					AuditRequire(all.Select(lesson => lesson.id).Distinct().Count() == 600 && all.Select((lesson, index) => lesson.number == index + 1).All(value => value), "Lesson IDs/sequence changed for " + language);
					// string.Length counts UTF-16 units, so for Bengali text the bound is on code
					// units, not visible letters.
					AuditRequire(all.Take(20).All(lesson => lesson.text.Length >= 25 && lesson.text.Length < 200), "First20 lessons are not short enough in " + language);
					AuditRequire(all[599].target == 25, "Final25 WPM goal changed");
				}
				passes.Add("600 stable sequential IDs per language; all first20 lessons are25–199 UTF-16 units; final25 WPM goals retained");
				// The home and lesson checks repeat at both sizes. Screenshots are taken only at
				// width 1240.
				foreach (Size viewport in new[] { new Size(1240, 760), new Size(1024, 720) }) {
					AuditViewport(studio, viewport); studio.CoachDashboard(); AuditPump(25);
					var buttons = Descendants(studio.content).OfType<Button>().ToArray();
					var learn = buttons.FirstOrDefault(button => button.Text.Contains("Start learning"));
					var quickTest = buttons.FirstOrDefault(button => button.Text.Contains("1 minute"));
					AuditRequire(learn != null && quickTest != null, "Action-first home learning/test buttons missing at " + viewport);
					AuditRequire(learn.Visible && quickTest.Visible && AuditInside(learn, learn.Parent) && AuditInside(quickTest, quickTest.Parent) && AuditInside(learn, studio.content) && AuditInside(quickTest, studio.content), "Home actions clipped or below initial viewport at " + viewport);
					// The isolated profile starts with no history, so no ProgressChart may appear.
					AuditRequire(!Descendants(studio.content).OfType<ProgressChart>().Any(), "Empty history must not display a fabricated graph");
					var focusButton = buttons.FirstOrDefault(button => button.Text.Contains("weak-letter"));
					AuditRequire(focusButton != null && !focusButton.Enabled, "Weak-key practice must be disabled without evidence");
					if (viewport.Width == 1240) AuditSnapshot(studio, Path.Combine(output, "native-audit-home.png"));
					// Opens the first English lesson (index 0) in focus mode.
					studio.mode = "english"; studio.Start(0);
					AuditViewport(studio, viewport);
					AuditRequire(!studio.header.Visible && !studio.navigation.Visible && studio.content.BackColor == Color.White && studio.passage.BackColor == Color.White, "Lesson must remain an independent white focus screen");
					// The entry box only collects keystrokes: at most 2×2 pixels with its text
					// colour equal to its background. Feedback is shown on the passage instead.
					AuditRequire(studio.entry.Width <= 2 && studio.entry.Height <= 2 && studio.entry.ForeColor == studio.entry.BackColor, "A separate typed-text echo is visible");
					AuditRequire(studio.passage.Font.Size >= 24 && !studio.passage.Font.Bold, "Focus source font must remain large and regular");
					AuditRequire(studio.keyHint.Visible && studio.keyHint.Text.Contains("Press:") && AuditInside(studio.keyHint, studio.content), "Next-key hint is hidden at " + viewport);
					int keyboardWidth = studio.keyboard.Width;
					AuditRequire(keyboardWidth >= studio.content.ClientSize.Width - 10 && studio.keyboard.Height >= 200 && AuditInside(studio.keyboard, studio.content), "Desktop keyboard is clipped/narrow at " + viewport);
					AuditRequire(!Descendants(studio.content).OfType<LessonScenePanel>().Any(scene => scene.HasScene), "Cancelled lesson photos returned");
					var focusPassage = studio.passage;
					AuditRequire(focusPassage.CompletedCells().Count == 0 && !focusPassage.UnderlineBounds().IsEmpty, "Source is pre-highlighted or lacks next-character underline");
					string expected = studio.current.text;
					// Setting Text fires the entry's change handling, so the first character must
					// start both the stopwatch and the timer.
					studio.entry.Text = expected.Substring(0, 1);
					AuditRequire(studio.watch.IsRunning && studio.timer.Enabled, "First input must start time");
					AuditRequire(focusPassage.CompletedCells().Count > 0 && focusPassage.CompletedCells()[0].Correct, "Correct source feedback missing");
					// Replacing the text with "x" turns the first cell from correct to incorrect.
					studio.entry.Text = "x";
					AuditRequire(focusPassage.CompletedCells().Count > 0 && !focusPassage.CompletedCells()[0].Correct, "Incorrect source feedback missing");
					AuditRequire(studio.passage.Text == expected, "Typing changed the source text");
					// Toggle sequence: keyboard off leaves hands shown; hands off then hides both
					// and collapses the guide; clicking both again must restore keys, hands and
					// visibility.
					AuditButton(studio.content, "focus-keyboard").PerformClick();
					AuditRequire(!studio.keyboard.ShowKeys && studio.keyboard.ShowHands, "Keyboard and hand settings are coupled");
					AuditButton(studio.content, "focus-hands").PerformClick(); // both hidden
					AuditRequire(!studio.keyboard.Visible, "Keyboard/hand both hidden must collapse guide");
					AuditButton(studio.content, "focus-keyboard").PerformClick(); AuditButton(studio.content, "focus-hands").PerformClick();
					AuditRequire(studio.keyboard.ShowKeys && studio.keyboard.ShowHands && studio.keyboard.Visible, "Keyboard/hand guide did not return");
					var settings = AuditButton(studio.content, "focus-settings");
					settings.PerformClick(); AuditPump(25);
					// The settings menu's first item hosts a control; the statistics checkbox is
					// found inside it by its text.
					var menuRoot = ((ToolStripControlHost)studio.focusMenu.Items[0]).Control;
					var stats = Descendants(menuRoot).OfType<CheckBox>().Single(check => check.Text.Contains("live statistics"));
					stats.Checked = true; AuditRequire(studio.focusStats.Visible, "Live stats independent option failed");
					stats.Checked = false; AuditRequire(!studio.focusStats.Visible && studio.keyHint.Visible, "Hiding stats also hid essential guidance");
					studio.focusMenu.Close(); AuditPump(25);
					// Moving focus to the settings button takes it from the entry, which must
					// reveal focusRecovery. Clicking it must refocus the entry and hide it again.
					settings.Focus(); AuditPump(25);
					AuditRequire(studio.focusRecovery.Visible, "Lost focus must expose recovery action");
					studio.focusRecovery.PerformClick(); AuditPump(25);
					AuditRequire(studio.entry.Focused && !studio.focusRecovery.Visible, "Recovery action did not restore typing focus");
					// Typing the whole text at once completes the lesson almost instantly, which
					// is why zero stars and an insufficient sample are required.
					studio.entry.Text = studio.current.text;
					AuditRequire(studio.done && !studio.watch.IsRunning && !studio.timer.Enabled && studio.entry.ReadOnly && studio.completedAttempt != null, "Completion must freeze clock/input");
					AuditRequire(studio.completedAttempt.stars == 0 && studio.completedAttempt.sufficientSample == false, "Sub10-second artificial completion must not earn awards");
					// Elapsed time is captured, events are pumped, and the value must match
					// exactly, proving the clock stopped.
					var frozen = studio.watch.Elapsed;
					AuditPump(40);
					AuditRequire(studio.watch.Elapsed.TotalSeconds == frozen.TotalSeconds, "Completed timer kept moving");
					if (viewport.Width == 1240) {
						// Restarting gives a fresh lesson screen for the focus screenshot, which
						// also receives the passage control.
						studio.RestartLesson(); AuditViewport(studio, viewport);
						AuditSnapshot(studio, Path.Combine(output, "native-audit-focus.png"), studio.passage);
					}
				}
				passes.Add("1240×760 and1024×720: initial home actions; meaningful empty dashboard; large white source-only typing; visible next-key; desktop-wide keyboard; independent keys/hands/stats; recovery; correct/error fill; frozen completion");
				// Filters and page are reset so the catalog timings start from the full,
				// unfiltered first page.
				studio.catalogQuery = ""; studio.catalogChapter = 0; studio.catalogStatus = "all"; studio.catalogPage = 0;
				studio.mode = "english"; AuditViewport(studio, new Size(1240, 760));
				// The legacy library is only timed and counted as baseline evidence; no
				// requirement is checked on it.
				var legacyWatch = Stopwatch.StartNew(); studio.LegacyLibrary(); AuditPump(30); legacyWatch.Stop();
				evidence.Add(new { action = "legacy-catalog-baseline", language = "english", viewport = studio.ClientSize.ToString(), elapsedMs = legacyWatch.Elapsed.TotalMilliseconds, renderedCourseAndGameTiles = Descendants(studio.content).OfType<CourseTile>().Count(), descendantControls = Descendants(studio.content).Count() });
				// Alternating languages twice measures repeated switching. Each page must have 1
				// to 40 lesson tiles, all tagged with that language's prefix.
				foreach (string language in new[] { "unicode", "english", "unicode", "english" }) {
					studio.mode = language; var watch = Stopwatch.StartNew(); studio.Library(); AuditPump(30); watch.Stop();
					var tiles = AuditLessonTiles(studio);
					AuditRequire(tiles.Length > 0 && tiles.Length <= CatalogPageSize && tiles.All(tile => ((string)tile.Tag).StartsWith(language + "-")), "Language catalog is blank/unbounded/mixed: " + language);
					evidence.Add(new { action = "catalog", language, viewport = studio.ClientSize.ToString(), elapsedMs = watch.Elapsed.TotalMilliseconds, renderedLessonTiles = tiles.Length, renderedCourseAndGameTiles = Descendants(studio.content).OfType<CourseTile>().Count(), descendantControls = Descendants(studio.content).Count() });
				}
				foreach (string language in new[] { "english", "unicode" }) {
					studio.catalogQuery = ""; studio.mode = language; studio.Library();
					var search = Descendants(studio.content).OfType<TextBox>().Single(box => box.Name == "catalog-search");
					// Types into the real search box. Tiles are read only after the pump, and
					// exactly one must remain.
					search.Text = "600";
					AuditPump(280);
					var exact = AuditLessonTiles(studio);
					// Tile tags take the form language, hyphen, number, e.g. "english-600".
					AuditRequire(exact.Length == 1 && (string)exact[0].Tag == language + "-600", "Search600 did not reach final " + language + " lesson");
					// Clicking the tile must open lesson 600 without changing the mode.
					exact[0].PerformClick();
					AuditRequire(studio.current.number == 600 && studio.mode == language, "Search opened wrong final lesson");
				}
				// The combined catalog must find both final lessons. Tags are sorted before
				// comparing, so tile order does not matter.
				studio.catalogQuery = "600"; studio.AllLibrary(); AuditPump(25);
				var combined = AuditLessonTiles(studio);
				AuditRequire(combined.Length == 2 && combined.Select(tile => (string)tile.Tag).OrderBy(value => value).SequenceEqual(new[] { "english-600", "unicode-600" }), "Combined catalog search must return both final lessons");
				studio.catalogQuery = ""; studio.AllLibrary();
				// With an empty query the combined list covers 1200 lessons, yet exactly one
				// 40-tile page is expected.
				AuditRequire(AuditLessonTiles(studio).Length == CatalogPageSize, "Combined catalog must be paged, not materialize1200 controls");
				passes.Add("Repeated Bengali/English catalogs populated; <=40 lesson tiles per page; actual search textbox600 reaches final lessons in both languages; combined search preserves language identity");
				studio.mode = "english"; studio.LearningIntroduction();
				// Onboarding is expected to show two GroupBoxes and a skip button.
				AuditRequire(Descendants(studio.content).OfType<GroupBox>().Count() == 2 && Descendants(studio.content).OfType<Button>().Any(button => button.Text.Contains("Skip introduction")), "Skippable desktop onboarding missing");
				studio.mode = "unicode"; studio.LearningTutorial(); AuditPump(25);
				var tutorial = Descendants(studio.content).OfType<GameInput>().Single();
				// Simulates J, Space, a wrong K and Backspace.
				tutorial.TypePhysical(Keys.J); tutorial.TypePhysical(Keys.Space); tutorial.TypePhysical(Keys.K); tutorial.TypePhysical(Keys.Back);
				// 0x0102 is the Win32 WM_CHAR message, here carrying a backspace character sent
				// straight to the input's handle.
				AuditSendMessage(tutorial.Handle, 0x0102, (IntPtr)'\b', IntPtr.Zero);
				AuditRequire(tutorial.ReadOnly && Descendants(studio.content).OfType<Label>().Any(label => label.Text.Contains("Correct. Green")), "Hands-on Bengali J/Space/error/Backspace tutorial failed");
				passes.Add("Skippable desktop onboarding and Bengali physical-key hands-on correction guide");
				// Runs twice: first with no input, then with one typed character.
				foreach (bool paste in new[] { false, true }) {
					studio.mode = "english"; studio.StartSpeedTest(60, false);
					AuditViewport(studio, new Size(1240, 760));
					string title = Descendants(studio.content).OfType<Label>().Single(label => label.Name == "focus-title").Text;
					// A timed test uses lesson number 0, so the title must say "test" and must not
					// mention 600.
					AuditRequire(studio.speedTesting && studio.current.number == 0 && title.Contains("test") && !title.Contains("600"), "Test must render explicit mode before constructing title");
					AuditRequire(!Descendants(studio.content).OfType<Button>().Any(button => button.Name == "previous" || button.Name == "focus-jump") && Descendants(studio.content).OfType<Button>().Any(button => button.Name == "test-dashboard"), "Test retained curriculum navigation");
					AuditRequire(!studio.watch.IsRunning, "Opening test starts timer too early");
					if (paste) studio.entry.Text = studio.current.text.Substring(0, 1);
					// Pressing "next" ends the test early, before any real sample exists.
					AuditButton(studio.content, "next").PerformClick();
					// Neither run may earn stars, add to results or write history.
					AuditRequire(studio.done && !studio.watch.IsRunning && !studio.timer.Enabled && studio.completedAttempt.stars == 0 && studio.completedAttempt.sufficientSample == false && studio.results.Count == 0, "Empty/one-letter test incorrectly earned or saved course progress");
					AuditRequire(studio.History().Count == 0, "Isolated verification must not save synthetic history");
					var retryResult = studio.completedAttempt;
					// Builds a result dialog from the insufficient attempt and its metrics so its
					// content and buttons can be inspected.
					using (var resultView = new LessonResultView(retryResult.wpm, retryResult.accuracy, retryResult.stars, retryResult.errors, retryResult.seconds, "", false, false, true, null, 0, 600, 25, false, studio.completedMetrics, true)) {
						resultView.Show(); AuditPump(25);
						AuditRequire(!Descendants(resultView).OfType<ProgressBar>().Any(), "Test result contains course progress");
						AuditRequire(!Descendants(resultView).OfType<Label>().Any(label => label.Text.Contains("★")), "Insufficient test shows award stars");
						AuditRequire(Descendants(resultView).OfType<Label>().Any(label => label.Text.Contains("evaluation")), "Insufficient test lacks evaluation explanation");
						var tryAgain = AuditButton(resultView, "result-retry"); var dashboard = AuditButton(resultView, "result-next");
						// Screen X positions are compared, so the check holds even if the buttons
						// sit in different parents.
						AuditRequire(tryAgain.PointToScreen(Point.Empty).X < dashboard.PointToScreen(Point.Empty).X, "TryAgain must appear left of next/dashboard");
						// The expected label is Ui.Text of the Bengali phrase, so the comparison
						// follows the current Ui.Language.
						AuditRequire(dashboard.Text == Ui.Text("ড্যাশবোর্ডে ফিরুন"), "Test result right action is not dashboard");
						if (paste) AuditSnapshot(resultView, Path.Combine(output, "native-audit-insufficient-result.png"));
						// The dialog only records the choice; the Studio applies it separately
						// below.
						tryAgain.PerformClick(); AuditRequire(resultView.Choice == "retry", "Result Retry action failed");
					}
					// Retry is applied after the dialog is disposed. It must leave a fresh, idle
					// timed test with empty input.
					studio.ApplyResultChoice("retry", retryResult);
					AuditRequire(studio.speedTesting && !studio.done && studio.entry.Text.Length == 0 && !studio.watch.IsRunning, "Retry did not reset timed test");
					// Finishing and choosing "next" must return to the dashboard: header visible
					// and no current lesson.
					studio.Finish(); studio.ApplyResultChoice("next", studio.completedAttempt);
					AuditRequire(studio.header.Visible && studio.current == null, "Test Next must return to dashboard");
				}
				passes.Add("Explicit timed-test title/no curriculum jump; idle-until-input; empty/one-character zero-star insufficient samples; no course/history mutation; timer freeze; TryAgain/dashboard actions");
				// A 1-second test is started by one character. Pumping 1250 exceeds the limit, so
				// the timer must end the test without any input.
				studio.mode = "english"; studio.StartSpeedTest(1, false); studio.entry.Text = studio.current.text.Substring(0, 1); AuditPump(1250);
				AuditRequire(studio.done && !studio.watch.IsRunning && !studio.timer.Enabled, "Actual1-second timer failed to finish automatically");
				// Synthetic metrics: 125 'a' characters typed against the same 125 in 60 seconds
				// with no errors. Stars come from TypingAssessment.Stars with target 25.
				var allMetrics = TypingAssessment.Metrics(new string('a', 125), new string('a', 125), 60, 125, 0);
				using (var all = new LessonResultView(allMetrics.wpm, allMetrics.accuracy, TypingAssessment.Stars(allMetrics, 25), 0, 60, "", false, false, false, null, 0, 600, 25, true, allMetrics)) {
					all.Show(); AuditPump(25); AuditRequire(Descendants(all).OfType<Label>().Any(label => label.Text.Contains("★★★★★")), "Sufficient assessment stars missing");
					// The curriculum (non-test) dialog must offer "Try Again" and "Next Lesson".
					AuditRequire(AuditButton(all, "result-retry").Text == "Try Again" && AuditButton(all, "result-next").Text == "Next Lesson", "Curriculum result actions missing");
					AuditSnapshot(all, Path.Combine(output, "native-audit-result.png"));
					AuditButton(all, "result-next").PerformClick();
					AuditRequire(all.Choice == "next", "NextLesson result action failed");
				}
				// Even after all lessons and tests, no JSON file may exist anywhere under the
				// isolated profile.
				AuditRequire(!Directory.GetFiles(studio.dataDir, "*.json", SearchOption.AllDirectories).Any(), "Verification wrote learner JSON into isolated profile unexpectedly");
			}
			// The games are checked after the Studio is disposed. Their VerifyGameplay methods
			// carry their own checks, and any exception reaches the catch.
			using (var game = new BalloonGame(false, "fj", 5)) {
				game.WindowState = FormWindowState.Normal; game.ClientSize = new Size(1240, 760); game.Show();
				AuditPump(25); game.VerifyGameplay(); AuditSnapshot(game, Path.Combine(output, "native-audit-game.png"));
			}
			using (var bengaliGame = new BalloonGame(true, "ইড", 100)) bengaliGame.VerifyBengaliGameplay();
			passes.Add("Native actual game controls: correct/error target evidence;20-letter win; restart; easy/untimed selectors; standard reset; Bengali G-prefix input");
		} catch (Exception e) {
			// The full exception text goes into the report. Exit code 1 lets a calling process see
			// the failure.
			result = "FAIL"; failure = e.ToString(); Environment.ExitCode = 1;
		} finally {
			// Restored even when a check threw, so later code sees the user's own settings.
			Ui.Language = savedLanguage; Ui.Theme = savedTheme; Ui.FontSize = savedSize; Ui.Motion = savedMotion;
			var afterData = AuditDataHashes();
			// When failure is still null, += yields just the newline and message, because
			// concatenation treats null as empty.
			if (beforeData.Any(item => !afterData.ContainsKey(item.Key) || afterData[item.Key] != item.Value)) {
				result = "FAIL"; failure += "\nActual learner-file hashes changed during verification."; Environment.ExitCode = 1;
			} else passes.Add("Real learner progress/history/settings/view/profile hashes unchanged");
			var serializer = new JavaScriptSerializer();
			// The JSON report holds the status, a round-trip ("o") UTC timestamp, passed checks,
			// failure text, catalog timings and fixed limitation notes.
			File.WriteAllText(Path.Combine(output, "native-audit-ui-verification.json"), serializer.Serialize(new { status = result, checkedAt = DateTime.UtcNow.ToString("o"), checks = passes, failure, catalogMeasurements = evidence, limitations = new[] { "Offscreen WinForms rendering is not a physical phone or external keyboard test.", "UI scoring verification uses isolated profiles and synthetic assessment previews; no real learner results are added." } }));
			// A plain-text summary in the application folder: the status, then each passed check
			// on its own line, then the failure if any.
			File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "audit-ui-verification.txt"), result + ": " + string.Join(Environment.NewLine, passes) + (failure == null ? "" : Environment.NewLine + failure));
		}
	}
	/// <summary>
	/// Cards are at least 650 wide, or the content width minus 85 when that is larger. The quote
	/// file is read again on every call.
	/// </summary>
	void Motivation() {
		var outer = Stack(); int width = Math.Max(650, content.ClientSize.Width - 85); outer.Width = width;
		var title = Label("টাইপিংয়ের অনুপ্রেরণা", 28, mint);
		outer.Controls.Add(title);
		outer.Controls.Add(Label("ছোট চর্চা, পরিষ্কার লেখা, প্রতিদিন একটু অগ্রগতি।", 12, null));
		outer.Controls.Add(Button("অনুশীলনে ফিরে যাও", () => CoachDashboard(), 250));
		// Each quote is a dictionary that needs the keys enTitle, bnTitle, en and bn. A missing
		// key throws KeyNotFoundException, and a missing file makes ReadAllText throw.
		var quotes = json.Deserialize<Dictionary<string, string>[]>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "motivation.json")));
		for (int q = 0; q < quotes.Length; q++) { var quote = quotes[q]; var panel = CoachCard(width);
			// The card number is formatted as two digits: quote 1 shows "01", quote 12 shows "12".
			// Every quote label gets the "no-ui-translation" tag, since its text is already picked
			// by language.
			var index = Label((q + 1).ToString("00"), 12, mint); index.Tag = "no-ui-translation"; panel.Controls.Add(index);
			// MaximumSize with height 0 fixes the width at width-60 and lets the label wrap to as
			// many lines as needed.
			var h = Label(quote[Ui.Language == "en" ? "enTitle" : "bnTitle"], 20, mint); h.MaximumSize = new Size(width - 60, 0); h.Tag = "no-ui-translation"; panel.Controls.Add(h);
			var b = Label(quote[Ui.Language == "en" ? "en" : "bn"], 13, null); b.MaximumSize = new Size(width - 60, 0); b.Margin = new Padding(6, 12, 6, 12); b.Tag = "no-ui-translation"; panel.Controls.Add(b); outer.Controls.Add(panel); }
	}
}
