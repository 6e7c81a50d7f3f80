/*
 * Builds and drives the lesson focus screen and its two pop-up panels, and adds a static
 * self-check for Bengali cluster colouring. BuildFocusView fills the shared content panel with a
 * five-row grid: a header of action buttons, the read-only passage, a prompt and statistics strip,
 * the on-screen keyboard, and a footer with navigation and progress. Typing goes into a hidden
 * one-pixel text box; its key and text events feed sound, key counting, the keyboard highlight and
 * Input. Both pop-ups reuse the single focusMenu field, so opening one disposes the other, and
 * changed options are saved straight away. The self-check starts a three-cluster lesson, types
 * into the hidden box, and reads the passage colours back character by character.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Web.Script.Serialization;
using System.Windows.Forms;

public partial class Studio : Form {
	void BuildFocusView(int n) {
		content.Name = "lesson-focus-container";
		content.Padding = Padding.Empty;
		content.BackColor = Color.White;
		// The saved options are loaded, but the keyboard is then forced on, so each new focus view
		// opens with the keyboard visible whatever was stored.
		focusOptions = LessonFocusOptions.Read(dataDir);
		focusOptions.Keyboard = true;
		Panel root = new Panel { Name = "lesson-focus-root", Dock = DockStyle.Fill, BackColor = Color.White };
		content.Controls.Add(root);
		focusGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, BackColor = Color.White, Margin = Padding.Empty, Padding = Padding.Empty };
		root.Controls.Add(focusGrid);
		focusGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
		focusGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
		focusGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
		// The prompt and statistics strip row starts at zero height, so its contents exist but
		// take no space.
		focusGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
		focusGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 330));
		focusGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 45));

		TableLayoutPanel top = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Color.White, Padding = new Padding(16, 0, 16, 0), Margin = Padding.Empty };
		top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
		// The narrower width is used when the bookmark button is left out. Seven 42-pixel buttons
		// need 294 pixels and six need 252, plus margins.
		top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, speedTesting || reviewing ? 264 : 306));
		focusGrid.Controls.Add(top, 0, 0);
		FlowLayoutPanel titleRow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty, BackColor = Color.White };
		top.Controls.Add(titleRow, 0, 0);
		titleRow.Controls.Add(FocusButton("‹", "back-course", delegate { if (speedTesting) { CoachDashboard(); } else { Library(); } }, 36));
		// In a speed test the minutes come from testSeconds / 60d, so 90 seconds shows as 1.5.
		// Reviews show the bare title, and lessons get a 1-based number prefix.
		Label titleText = new Label { Name = "focus-title", Text = speedTesting ? (mode == "unicode" ? LX("বাংলা", "Bengali") : "English") + " · " + (testSeconds / 60d) + (IsFocusedDrill ? LX(" মিনিটের অনুশীলন", " minute practice") : LX(" মিনিটের পরীক্ষা", " minute test")) : reviewing ? Ui.Text(current.title) : (n + 1) + ". " + Ui.Text(current.title), Dock = DockStyle.None, AutoSize = false, Height = 48, Width = 620, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Nirmala UI", 11), ForeColor = FocusPalette.Ink, Tag = "no-ui-translation", Margin = Padding.Empty };
		titleRow.Controls.Add(titleText);
		// Keeps the title filling the row beside the 36-pixel back button, and never narrower than
		// 100 pixels.
		titleRow.SizeChanged += delegate { titleText.Width = Math.Max(100, titleRow.Width - 42); };
		FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, FlowDirection = FlowDirection.LeftToRight, Margin = Padding.Empty, BackColor = Color.White };
		top.Controls.Add(actions, 1, 0);
		focusTips = new ToolTip();
		// The tooltip and menu belong to the form, not to a control tree, so they are disposed and
		// cleared here when the view's root goes away.
		root.Disposed += delegate { if (focusTips != null) { focusTips.Dispose(); focusTips = null; } if (focusMenu != null) { focusMenu.Dispose(); focusMenu = null; } };

		Button restart = FocusButton("↻", "focus-restart", RestartLesson, 42);
		actions.Controls.Add(restart);
		focusTips.SetToolTip(restart, Ui.Text("আবার চেষ্টা করো"));
		Button keyboardToggle = FocusButton("⌨", "focus-keyboard", delegate {
			focusOptions.Keyboard = !focusOptions.Keyboard;
			SaveFocusOptions();
			FocusVisibility();
			entry.Focus();
		}, 42);
		actions.Controls.Add(keyboardToggle);
		focusTips.SetToolTip(keyboardToggle, Ui.Language == "en" ? "Show or hide keyboard" : "কীবোর্ড দেখাও / লুকাও");
		Button handsToggle = FocusButton("☞", "focus-hands", delegate {
			focusOptions.Hands = !focusOptions.Hands;
			SaveFocusOptions();
			FocusVisibility();
			entry.Focus();
		}, 42);
		actions.Controls.Add(handsToggle);
		focusTips.SetToolTip(handsToggle, Ui.Language == "en" ? "Show or hide hand guide" : "হাতের নির্দেশনা দেখাও / লুকাও");
		// The variable is declared before the button is assigned so the click delegate can pass
		// the button itself as the menu anchor. It is set before any click can happen.
		Button sound = null;
		sound = FocusButton("♪", "focus-sound", delegate { ShowFocusSettings(sound, true); }, 42);
		actions.Controls.Add(sound);
		focusTips.SetToolTip(sound, Ui.Language == "en" ? "Sound level" : "সাউন্ডের মাত্রা");
		Button settings = null;
		settings = FocusButton("⚙", "focus-settings", delegate { ShowFocusSettings(settings, false); }, 42);
		actions.Controls.Add(settings);
		focusTips.SetToolTip(settings, Ui.Text("সেটিংস"));
		if (!speedTesting) {
			Button jumpButton = null;
			jumpButton = FocusButton("☰", "focus-jump", delegate { ShowFocusNavigation(jumpButton); }, 42);
			actions.Controls.Add(jumpButton);
			focusTips.SetToolTip(jumpButton, Ui.Language == "en" ? "Choose a lesson" : "লেসন নির্বাচন");
		}
		if (!speedTesting && !reviewing) {
			// The lesson id and starred flag are captured locally. ToggleBookmark's return value
			// becomes the new state, and update redraws from it.
			string bookmarkId = current.id;
			bool bookmarked = ReadBookmarks().Contains(bookmarkId);
			Button bookmark = null;
			Action update = delegate {
				bookmark.Text = bookmarked ? "★" : "☆";
				bookmark.AccessibleName = BookmarkCaption(bookmarked);
				focusTips.SetToolTip(bookmark, BookmarkCaption(bookmarked));
			};
			bookmark = FocusButton("☆", "focus-bookmark", delegate { bookmarked = ToggleBookmark(bookmarkId); update(); entry.Focus(); }, 42);
			actions.Controls.Add(bookmark);
			// The button is created with an empty star, so this call sets the real initial star,
			// accessible name and tooltip.
			update();
		}

		passage = new FocusPassage { Name = "lesson-passage", ReadOnly = true, BackColor = Color.White, ForeColor = FocusPalette.Ink, BorderStyle = BorderStyle.None, Font = FocusFont(), Text = current.text, ScrollBars = RichTextBoxScrollBars.None, TabStop = false, HideSelection = true };
		// The 54-pixel inset matches the height of the objective label docked on top of the
		// passage below. Tests and reviews have no objective, so they use no inset.
		Panel reading = ReadingViewport.Wrap(passage, speedTesting || reviewing ? 0 : 54);
		reading.Name = "focus-reading";
		reading.BackColor = Color.White;
		focusGrid.Controls.Add(reading, 0, 1);
		ApplyFocusReading();
		if (!speedTesting && !reviewing) {
			string kind = LessonKind(current);
			// The kind and its separator appear only when LessonKind returns a non-empty string.
			// The second line joins time and accuracy goal, for example 95 gives a 95% accuracy
			// goal.
			Label objective = new Label { Name = "focus-objective", Dock = DockStyle.Top, Height = 54, Padding = new Padding(14, 4, 14, 4), TextAlign = ContentAlignment.MiddleCenter, ForeColor = FocusPalette.Ink, Font = new Font("Nirmala UI", 10), Text = (kind.Length > 0 ? kind + " · " : "") + LessonGoal(current) + "\n" + LessonTime(current) + " · " + current.accuracy + LX("% নির্ভুলতার লক্ষ্য", "% accuracy goal"), Tag = "no-ui-translation" };
			reading.Controls.Add(objective);
			objective.BringToFront();
		}

		FlowLayoutPanel promptStatsStrip = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Color.White, Padding = new Padding(24, 0, 24, 0), Margin = Padding.Empty };
		focusGrid.Controls.Add(promptStatsStrip, 0, 2);
		FlowLayoutPanel promptRow = new FlowLayoutPanel { Width = 1100, Height = 46, WrapContents = false, Margin = Padding.Empty };
		promptStatsStrip.Controls.Add(promptRow);
		keyHint = Label("", 11, FocusPalette.Ink);
		keyHint.MaximumSize = new Size(700, 40);
		promptRow.Controls.Add(keyHint);
		focusRecovery = FocusButton(LX("এখানে ক্লিক করে টাইপ করো", "Click here to resume typing"), "focus-recover", delegate { entry.Focus(); }, 310);
		focusRecovery.Font = new Font("Nirmala UI", 10);
		promptRow.Controls.Add(focusRecovery);
		focusStats = new FlowLayoutPanel { Name = "focus-live-stats", Width = 1100, Height = 35, WrapContents = false, Margin = Padding.Empty };
		promptStatsStrip.Controls.Add(focusStats);
		speed = Label("0 WPM", 10, FocusPalette.Ink); accuracy = Label("—", 10, FocusPalette.Ink); errors = Label("0", 10, FocusPalette.Ink); time = Label("0:00", 10, FocusPalette.Ink); feedback = Label("", 10, FocusPalette.Ink);
		focusStats.Controls.AddRange(new Control[] { speed, accuracy, errors, time, feedback });

		// The box is white on white with a 1-point font and no shortcuts, so it only collects
		// keystrokes. It does not wrap, and its (off-screen) horizontal scroll bar leaves Mono no
		// text area to scroll: in a box one pixel wide, Mono never finishes wrapping a second word,
		// nor scrolling left to a caret that a Bengali composition moved back.
		// MaxLength allows 30 characters past the passage, so a 9-character passage
		// accepts 39.
		entry = new GameInput { BanglaMode = mode == "unicode", Dock = DockStyle.None, Multiline = true, AutoSize = false, MinimumSize = Size.Empty, Font = new Font("Nirmala UI", 1), BackColor = Color.White, ForeColor = Color.White, BorderStyle = BorderStyle.None, ScrollBars = ScrollBars.Horizontal, WordWrap = false, ShortcutsEnabled = false, MaxLength = current.text.Length + 30 };
		entry.KeyDown += delegate(object s, KeyEventArgs e) {
			TrackNativePracticeKey(e);
			// Modifier keys neither click nor count. The counter only grows while it is non-null,
			// so once a composition has cleared it, physical keys stop being counted.
			if (!done && !entry.ReadOnly && e.KeyCode != Keys.ShiftKey && e.KeyCode != Keys.ControlKey && e.KeyCode != Keys.Menu) { if (physicalKeys != null) { physicalKeys += 1; } click.Play(); }
		};
		// The text box is only an invisible keyboard buffer. Real letters and
		// Bengali prefixes are recorded when input settles, not on every key-down.
		entry.TextChanged += delegate { if (entry.Composing) { physicalKeys = null; return; } Input(); };
		// Committed text from a finished composition also goes through Input, because TextChanged
		// skipped it while composing.
		entry.Committed += delegate { Input(); };
		entry.AccessibleName = Ui.Text("টাইপ করার বাক্স");
		root.Controls.Add(entry);
		// Its editor geometry is still part of typing, composition and handwriting
		// recovery; never let a large blank editor occupy Lesson Focus’ centre.
		entry.SetBounds(-4, -4, 1, 1);

		// Focus is moved after the click has been handled, so the read-only passage cannot keep
		// focus and typing continues in the hidden box.
		passage.MouseDown += delegate { BeginInvoke(new Action(delegate { entry.Focus(); })); };
		keyboard = new Keyboard { Dock = DockStyle.Fill, BackColor = Color.White, PlainFocus = true, Unicode = mode == "unicode" };
		keyboard.MouseDown += delegate { entry.Focus(); };
		focusGrid.Controls.Add(keyboard, 0, 3);
		// A second KeyDown handler, running after the sound and counting one, mirrors the pressed
		// key and Shift state onto the drawn keyboard. KeyUp clears the key.
		entry.KeyDown += delegate(object s, KeyEventArgs e) { keyboard.Pressed = e.KeyCode; keyboard.Shifted = e.Shift; keyboard.Invalidate(); };
		entry.KeyUp += delegate(object s, KeyEventArgs e) { keyboard.Pressed = Keys.None; keyboard.Shifted = e.Shift; keyboard.Invalidate(); };

		TableLayoutPanel bottom = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Padding = new Padding(20, 0, 20, 0), Margin = Padding.Empty, BackColor = Color.White };
		bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
		bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
		bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 135));
		focusGrid.Controls.Add(bottom, 0, 4);
		Button previousLesson = FocusButton(speedTesting ? LX("ড্যাশবোর্ড", "Dashboard") : LX("‹ আগের", "‹ Previous"), speedTesting ? "test-dashboard" : "previous", delegate { if (speedTesting) { CoachDashboard(); } else { NavigateLesson(index - 1); } }, 125);
		// In lesson mode Previous is disabled on the first lesson (n is 0). In a speed test it
		// becomes a Dashboard button and is always enabled.
		previousLesson.Enabled = speedTesting || n > 0;
		previousLesson.Font = new Font("Nirmala UI", 10, FontStyle.Regular);
		bottom.Controls.Add(previousLesson, 0, 0);
		Panel progressPane = new Panel { Dock = DockStyle.Fill, Padding = new Padding(45, 18, 45, 18), BackColor = Color.White };
		progress = new FocusProgress { Dock = DockStyle.Fill, Maximum = current.text.Length, Margin = Padding.Empty };
		progressPane.Controls.Add(progress);
		bottom.Controls.Add(progressPane, 1, 0);
		// Order matters: a finished lesson always advances first, then an unfinished test is
		// finished. Otherwise the next index is opened if it exists, so with 10 lessons at index 9
		// the check 10 < 10 fails and the library opens.
		Button nextLesson = FocusButton(speedTesting ? LX("পরীক্ষা শেষ করো", "Finish test") : LX("পরের লেসন ›", "Next Lesson ›"), "next", delegate { if (done) { NextLesson(); } else if (speedTesting) { Finish(); } else if (index + 1 < courses[mode].Length) { NavigateLesson(index + 1); } else { Library(); } }, 130);
		nextLesson.Font = new Font("Nirmala UI", 10, FontStyle.Regular);
		bottom.Controls.Add(nextLesson, 2, 0);
		entry.GotFocus += delegate { if (focusRecovery != null && !focusRecovery.IsDisposed) { focusRecovery.Visible = false; } };
		// Losing focus resets nativeSampleTime to 0 and shows the resume button unless the lesson
		// is done. Regaining focus hides it again.
		entry.LostFocus += delegate { nativeSampleTime = 0; if (focusRecovery != null && !focusRecovery.IsDisposed) { focusRecovery.Visible = !done; } };
		// Visibility, the first key hint and an empty-input paint are applied before focusing, so
		// the view opens in its untyped state.
		FocusVisibility();
		UpdateKeyHint(0);
		PaintSource("");
		entry.Focus();
	}

	/// <summary>
	/// Only one pop-up exists at a time: any open settings or navigation menu is disposed before a
	/// new one replaces it in focusMenu.
	/// </summary>
	void ShowFocusNavigation(Control anchor) {
		if (focusMenu != null) { focusMenu.Dispose(); }
		focusMenu = new ContextMenuStrip { BackColor = Color.White, ForeColor = FocusPalette.Ink, ShowImageMargin = false };
		// A disabled first item serves as a heading that cannot be clicked.
		focusMenu.Items.Add(Ui.Language == "en" ? "Choose lesson" : "লেসন নির্বাচন").Enabled = false;
		FlowLayoutPanel host = new FlowLayoutPanel { Width = 245, Height = 50, BackColor = Color.White, Padding = new Padding(8), WrapContents = false };
		// The picker is 1-based and limited to the current mode's course length. It starts on the
		// current lesson.
		NumericUpDown number = new NumericUpDown { Name = "lesson-jump", Minimum = 1, Maximum = courses[mode].Length, Value = index + 1, Width = 85, Font = new Font("Segoe UI", 12) };
		host.Controls.Add(number);
		// The 1-based choice is turned into an index, so lesson 5 opens index 4. The menu closes
		// before navigating rebuilds the view. Mono keeps a menu closed from code as the target of
		// every key, and the first key after the rebuild disposed it would crash, so that is let go.
		Button go = Button("যাও", delegate {
			int target = (int)number.Value - 1; focusMenu.Close();
			var capture = typeof(Application).GetProperty("KeyboardCapture", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
			if (capture != null && capture.GetValue(null, null) == focusMenu) capture.SetValue(null, null, null);
			NavigateLesson(target);
		}, 90);
		go.Height = 32;
		host.Controls.Add(go);
		focusMenu.Items.Add(new ToolStripControlHost(host) { AutoSize = false, Width = 245, Height = 50 });
		focusMenu.Show(anchor, new Point(0, anchor.Height));
	}

	/// <summary>
	/// With soundOnly set, only the volume slider is shown and the panel shrinks from 416 to 112
	/// pixels.
	/// </summary>
	void ShowFocusSettings(Control anchor, bool soundOnly) {
		if (focusMenu != null) { focusMenu.Dispose(); }
		focusMenu = new ContextMenuStrip { BackColor = Color.White, ForeColor = FocusPalette.Ink, ShowImageMargin = false };
		FlowLayoutPanel host = new FlowLayoutPanel { Width = 295, Height = soundOnly ? 112 : 416, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Color.White, Padding = new Padding(14) };
		if (!soundOnly) {
			host.Controls.Add(new Label { Text = Ui.Language == "en" ? "Lesson settings" : "লেসনের সেটিংস", AutoSize = true, Font = new Font("Nirmala UI", 12, FontStyle.Bold), ForeColor = FocusPalette.Ink });
			CheckBox keys = new CheckBox { Text = Ui.Language == "en" ? "Show keyboard" : "কীবোর্ড দেখাও", Checked = focusOptions.Keyboard, AutoSize = true, ForeColor = FocusPalette.Ink };
			// Each checkbox updates the shared options, saves them and reapplies visibility at
			// once. There is no apply step.
			keys.CheckedChanged += delegate { focusOptions.Keyboard = keys.Checked; SaveFocusOptions(); FocusVisibility(); };
			host.Controls.Add(keys);
			CheckBox hands = new CheckBox { Text = Ui.Language == "en" ? "Show hand guide" : "হাতের নির্দেশনা দেখাও", Checked = focusOptions.Hands, AutoSize = true, ForeColor = FocusPalette.Ink };
			hands.CheckedChanged += delegate { focusOptions.Hands = hands.Checked; SaveFocusOptions(); FocusVisibility(); };
			host.Controls.Add(hands);
			CheckBox stats = new CheckBox { Text = LX("অতিরিক্ত পরিসংখ্যান দেখাও", "Show extra live statistics"), Checked = focusOptions.Stats, AutoSize = true, ForeColor = FocusPalette.Ink };
			stats.CheckedChanged += delegate { focusOptions.Stats = stats.Checked; SaveFocusOptions(); FocusVisibility(); };
			host.Controls.Add(stats);
			host.Controls.Add(new Label { Text = Ui.Language == "en" ? "Text size" : "অক্ষরের আকার", AutoSize = true, ForeColor = FocusPalette.Ink });
			TrackBar font = new TrackBar { Minimum = 24, Maximum = 44, Value = (int)lessonFont, TickFrequency = 4, Width = 255, Height = 42 };
			font.ValueChanged += delegate {
				lessonFont = font.Value;
				passage.Font = FocusFont();
				// The font size is stored only outside testing. The passage is always restyled and
				// repainted with the text typed so far, so colouring survives the new size.
				if (!testing) { Ui.Update(new Dictionary<string, object> { { "fontSize", font.Value } }); }
				ApplyFocusReading();
				PaintSource(previous);
			};
			host.Controls.Add(font);
			AddReadingOptions(host, focusOptions, ApplyFocusReading);
		}
		host.Controls.Add(new Label { Text = Ui.Language == "en" ? "Sound level · always on" : "সাউন্ডের মাত্রা · চালু থাকবে", AutoSize = true, ForeColor = FocusPalette.Ink });
		// Volume is stored as a fraction and shown as a percentage, so 0.5 appears as 50. The
		// slider cannot go below 15.
		TrackBar volume = new TrackBar { Minimum = 15, Maximum = 100, Value = (int)Math.Round(Ui.Volume * 100), TickFrequency = 15, Width = 255, Height = 42 };
		volume.ValueChanged += delegate {
			Ui.Volume = volume.Value / 100.0;
			if (!testing) { Ui.Update(new Dictionary<string, object> { { "volume", Ui.Volume } }); }
			// Audio is reloaded after every change so the click sound uses the new level. As with
			// font size, the level is stored only outside testing.
			ReloadAudio();
		};
		host.Controls.Add(volume);
		focusMenu.Items.Add(new ToolStripControlHost(host) { AutoSize = false, Width = 295, Height = host.Height });
		// Closing either pop-up hands focus back to the hidden box unless the view has already
		// been torn down.
		focusMenu.Closed += delegate { if (entry != null && !entry.IsDisposed) { entry.Focus(); } };
		focusMenu.Show(anchor, new Point(0, anchor.Height));
	}

	/// <summary>
	/// Each failed check throws an Exception carrying its message and the character index. The
	/// source is ক(0) া(1) space(2) ক(3) ্(4) ত(5) space(6) ক(7) ৌ(8).
	/// </summary>
	static void VerifyBengaliClusterFeedback(Studio form) {
		form.mode = "unicode";
		form.Start(0, new Lesson { id = "bengali-cluster-verification", number = 1, title = "Complete Bengali source clusters", text = "কা ক্ত কৌ", target = 25, accuracy = 95 }, false, 0);
		// Pumps pending messages so the view is built and laid out before the checks read it.
		System.Windows.Forms.Application.DoEvents();
		FocusPassage passage = form.passage;
		// Selects one character at a time and compares its text and background colour, so every
		// code unit of a cluster must match.
		Action<int, int, Color, Color, string> colour = delegate(int start, int length, Color ink, Color fill, string message) {
			for (int i = start; i < start + length; i++) {
				form.passage.Select(i, 1);
				if (form.passage.SelectionColor != ink || form.passage.SelectionBackColor != fill) { throw new Exception(message + " at " + i); }
			}
		};

		// An incomplete vowel has a solid underline below both source cells.
		Rectangle wholeCell = passage.UnderlineBounds();
		// One physical key leaves the first cluster half-typed. It must stay plain ink, count no
		// completed cells, and keep the underline that was measured before typing.
		form.entry.TypePhysical(Keys.J);
		System.Windows.Forms.Application.DoEvents();
		colour(0, 2, FocusPalette.Ink, Color.White, "Partial Bengali vowel cluster became green");
		if (passage.CompletedCells().Count != 0 || passage.UnderlineBounds() != wholeCell) { throw new Exception("Partial Bengali vowel lost its whole-cluster cursor"); }
		form.entry.TypePhysical(Keys.F);
		colour(0, 2, FocusPalette.Correct, FocusPalette.CorrectFill, "Complete vowel cluster lacks green feedback");
		// Setting the text back to the bare consonant stands in for a backspace, which must remove
		// the green. A different consonant then has to show red.
		form.entry.Text = "ক";
		colour(0, 2, FocusPalette.Ink, Color.White, "Backspace retained a complete-cluster green fill");
		form.entry.Text = "খ";
		colour(0, 2, FocusPalette.Wrong, FocusPalette.Error, "Incorrect partial cluster lacks red feedback");

		// A conjunct that is still being assembled remains ordinary ink.
		form.entry.Text = "কা ";
		// The caret is moved to the end so the next physical keys extend the text instead of
		// landing at the start.
		form.entry.SelectionStart = form.entry.TextLength;
		form.entry.TypePhysical(Keys.J);
		form.entry.TypePhysical(Keys.G);
		System.Windows.Forms.Application.DoEvents();
		colour(3, 3, FocusPalette.Ink, Color.White, "Partial Bengali conjunct became green");
		// Only the two cells of the first cluster may count as completed while the three-cell
		// conjunct is still half-built.
		if (passage.CompletedCells().Count != 2) { throw new Exception("Partial conjunct was counted as completed"); }
		form.entry.TypePhysical(Keys.K);
		colour(3, 3, FocusPalette.Correct, FocusPalette.CorrectFill, "Complete conjunct lacks green feedback");
		form.entry.Text = "কা ক্";
		colour(3, 3, FocusPalette.Ink, Color.White, "Conjunct backspace retained green feedback");

		// Native IME text is also highlighted only after it becomes a whole source glyph.
		form.entry.Text = "";
		// The prefix flag is cleared so the composition checks start without any leftover partial
		// input from the key-based steps.
		form.entry.PendingPrefix = false;
		// Text set during a composition must stay uncoloured. Even a committed bare consonant,
		// which is a valid prefix, stays ink until the vowel completes the cluster.
		form.entry.VerifyComposition(delegate { form.entry.Text = "ক"; colour(0, 2, FocusPalette.Ink, Color.White, "IME preedit was coloured before commit"); });
		colour(0, 2, FocusPalette.Ink, Color.White, "Committed valid IME prefix became green");
		form.entry.VerifyComposition(delegate { form.entry.Text = "কা"; colour(0, 2, FocusPalette.Ink, Color.White, "IME preedit was accepted before composition end"); });
		colour(0, 2, FocusPalette.Correct, FocusPalette.CorrectFill, "Completed IME vowel lacks green feedback");
		// Finally the passage text must be unchanged and the hidden box still no larger than 2 by
		// 2 pixels, so typed text is never shown.
		if (form.passage.Text != "কা ক্ত কৌ" || form.entry.Width > 2 || form.entry.Height > 2) { throw new Exception("Bengali feedback changed source text or revealed typed echo"); }
	}
}
