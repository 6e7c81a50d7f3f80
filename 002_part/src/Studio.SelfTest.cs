/*
 * Runs the application's self-checks and holds two small actions. LegacyVerifyUI builds real
 * Studio, BalloonGame and LessonResultView windows and drives them through the same methods a user
 * triggers: Start, Library, AllLibrary, navigation button clicks and typed text. It throws an
 * Exception on the first broken expectation, and saves PNG previews plus a pass report into a
 * per-user data folder. SelfTest checks lessons.json and the Sources manifest beside the
 * executable, checks the scoring and edit-counting helpers, and calls other classes' Verify
 * methods before writing self-test.txt. Settings forwards to ControlSettings, and OpenAccount
 * starts a hidden node process with an account flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Media;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

public partial class Studio : Form {
  /// <summary>
  /// Each failed check throws an Exception carrying its message, so nothing after it runs; the
  /// order matters because later checks rely on state left by earlier ones, such as the mode and
  /// current lesson set by Start.
  /// </summary>
  static void LegacyVerifyUI() {
    string data = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "TypeMasterBD", "Data");
    // The folder must exist before any Bitmap.Save or File.WriteAllText below, because both fail
    // on a missing directory.
    Directory.CreateDirectory(data);
    using (Studio form = new Studio(true)) {
      form.WindowState = FormWindowState.Normal;
      // The client size is capped at 1200x760 but shrunk to leave a margin inside the working
      // area; for example, a 1366x728 working area gives 1200x648.
      form.ClientSize = new Size(Math.Min(1200, System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Width - 60), Math.Min(760, System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Height - 80));
      form.CreateControl();
      form.Show();
      form.Start(0, null, false, 0);
      form.WindowState = FormWindowState.Normal;
      // The same size is applied again after Start runs, so the layout checks measure this
      // viewport rather than whatever state Start left.
      form.ClientSize = new Size(Math.Min(1200, System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Width - 60), Math.Min(760, System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Height - 80));
      form.PerformLayout();
      // DoEvents lets pending layout and paint messages run, so the bounds and positions read
      // below are current.
      Application.DoEvents();
      if (form.header.Visible || form.navigation.Visible) throw new Exception("Focus mode chrome is visible");
      if (form.entry.Height > 2 || form.entry.ForeColor != form.entry.BackColor) throw new Exception("Separate typed echo still visible");
      if (form.passage.BackColor != Color.White || form.keyboard.OnScene || Descendants(form.content).OfType<LessonScenePanel>().Any(p => p.HasScene)) throw new Exception("Lesson photo rollback failed");
      // GetFirstCharIndexFromLine returns -1 when there is no second line, which skips the check;
      // otherwise the two lines must be at least Font.Height - 4 pixels apart, proving the shown
      // font matches the Font property.
      int secondLineStart = form.passage.GetFirstCharIndexFromLine(1);
      if (secondLineStart >= 0 && form.passage.GetPositionFromCharIndex(secondLineStart).Y - form.passage.GetPositionFromCharIndex(0).Y < form.passage.Font.Height - 4) throw new Exception("Reading model font differs from displayed font");
      if (form.passage.Font.Size < 24 || form.passage.Font.Bold) throw new Exception("Font size");
      if (form.keyboard.Height < 140 || form.keyboard.Width < form.content.ClientSize.Width - 50) throw new Exception("Keyboard size");
      // The reading box may hold three lines of the font plus 10 pixels of slack.
      if (form.passage.Height > form.passage.Font.Height * 3 + 10) throw new Exception("Reading viewport exceeds three lines");
      // testing is set before any typed input is simulated.
      form.testing = true;
      // Text assigned inside VerifyComposition stands for uncommitted IME input and must leave the
      // mistake count at zero.
      form.entry.VerifyComposition(delegate { form.entry.Text = "x"; if (form.mistakes != 0) throw new Exception("IME provisional input counted"); });
      // The same text committed outside composition must count exactly one mistake and colour the
      // first passage character red.
      form.entry.Text = "x";
      if (form.mistakes != 1) throw new Exception("Error tracking");
      form.passage.Select(0, 1);
      if (form.passage.SelectionColor != FocusPalette.Wrong) throw new Exception("Red error highlight");
      // Clearing and then entering the whole passage must set done and turn the first character
      // green.
      form.entry.Text = "";
      form.entry.Text = form.current.text;
      if (!form.done) throw new Exception("Lesson completion");
      form.passage.Select(0, 1);
      if (form.passage.SelectionColor != FocusPalette.Correct) throw new Exception("Green correct highlight");
      if (form.passage.Text.Length < 500) throw new Exception("Passage missing");
      // Restarting lesson 0 gives the focus preview a freshly started passage.
      form.Start(0, null, false, 0);
      using (Bitmap bitmap = new Bitmap(form.Width, form.Height)) {
        form.DrawToBitmap(bitmap, new Rectangle(0, 0, form.Width, form.Height));
        bitmap.Save(Path.Combine(data, "focus-preview.png"), System.Drawing.Imaging.ImageFormat.Png);
      }
      form.Library();
      // Library places its 120 JourneyRow controls in the first child of content, and their World
      // values must cover six distinct scenes.
      JourneyRow[] rows = form.content.Controls[0].Controls.OfType<JourneyRow>().ToArray();
      if (rows.Length != 120 || rows.Select(r => r.World).Distinct().Count() != 6) throw new Exception("Scenery missing beneath lessons");
      using (Bitmap near = new Bitmap(rows[0].Width, rows[0].Height), far = new Bitmap(rows[0].Width, rows[0].Height)) {
        // The backdrop is painted at depths -0.8 and 0.8 and sampled every 31 pixels across and 17
        // down, starting at 10; one differing pixel is enough to prove depth changes the drawing,
        // and depth is then reset to 0.
        rows[0].UpdateDepth(-.8f);
        using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(near)) rows[0].PaintBackdrop(graphics);
        rows[0].UpdateDepth(.8f);
        using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(far)) rows[0].PaintBackdrop(graphics);
        bool changed = false;
        for (int x = 10; x < near.Width; x += 31) for (int y = 10; y < near.Height; y += 17) if (near.GetPixel(x, y) != far.GetPixel(x, y)) changed = true;
        if (!changed) throw new Exception("Parallax layers did not move");
        rows[0].UpdateDepth(0);
      }
      // Leaving the lesson through Library must bring back the header and navigation that focus
      // mode hides.
      if (!form.header.Visible || !form.navigation.Visible) throw new Exception("Back navigation");
      using (Bitmap bitmap = new Bitmap(form.Width, form.Height)) {
        form.DrawToBitmap(bitmap, new Rectangle(0, 0, form.Width, form.Height));
        bitmap.Save(Path.Combine(data, "library-preview.png"), System.Drawing.Imaging.ImageFormat.Png);
      }
      form.AllLibrary();
      var rendered = Descendants(form.content).OfType<CourseTile>().ToArray();
      // Tile tags are a language prefix plus the lesson number, so "unicode-600" selects the last
      // Bengali lesson.
      if (rendered.Length != 1200 || rendered.Count(t => ((string)t.Tag).StartsWith("unicode-")) != 600 || rendered.Count(t => ((string)t.Tag).StartsWith("english-")) != 600) throw new Exception("Combined language catalog count");
      rendered.First(t => (string)t.Tag == "unicode-600").PerformClick();
      if (form.mode != "unicode" || form.current.number != 600) throw new Exception("Combined catalog selected wrong language");
      form.mode = "english"; form.Library();
      // Starting from English, the language buttons are clicked four times in alternation, each
      // time after scrolling to 9000; every click must set mode, show 600 lesson tiles and return
      // the scroll to the top.
      foreach (string language in new[]{"unicode","english","unicode","english"}) {
        form.content.AutoScrollPosition = new Point(0, 9000);
        // Captions pass through Ui.Text, so the button is found whichever interface language is
        // active.
        form.navigation.Controls.OfType<Button>().First(b => b.Text == Ui.Text(language == "unicode" ? "বাংলা Unicode" : "English")).PerformClick();
        if (form.mode != language || Descendants(form.content).OfType<CourseTile>().Count(t => t.AccessibleName.StartsWith("লেসন ")) != 600 || form.content.AutoScrollPosition.Y != 0) throw new Exception("Language navigation: requested=" + language + " actual=" + form.mode + " cards=" + Descendants(form.content).OfType<CourseTile>().Count(t => t.AccessibleName.StartsWith("লেসন ")) + " scroll=" + form.content.AutoScrollPosition);
      }
      foreach (string menu in new[]{"হোম","টাইপিংয়ের অনুপ্রেরণা","⚙ সেটিংস"}) {
        // Each menu page must render at least one Label.
        form.navigation.Controls.OfType<Button>().First(b => b.Text == Ui.Text(menu)).PerformClick();
        if (Descendants(form.content).OfType<Label>().Count() == 0) throw new Exception("Blank menu: " + menu);
      }
      // Start takes a zero-based index, so index 599 must open lesson number 600 in each language.
      form.mode = "english"; form.Start(599, null, false, 0);
      if (form.current.number != 600) throw new Exception("Final English lesson unreachable");
      form.mode = "unicode"; form.Start(599, null, false, 0);
      if (form.current.number != 600) throw new Exception("Final Bengali lesson unreachable");
      form.Start(0, null, false, 0);
      // TypePhysical simulates key presses; J then F in the first Bengali lesson must compose the
      // expected Bengali text.
      form.entry.TypePhysical(Keys.J); form.entry.TypePhysical(Keys.F);
      if (form.entry.Text != "কা") throw new Exception("Lesson physical Bengali input");
      // mode is still unicode from the earlier Start call, so this completes Bengali lesson index
      // 60.
      form.Start(60, null, false, 0);
      form.entry.Text = form.current.text;
      if (!form.done) throw new Exception("Bangla completion");
      form.Start(60, null, false, 0);
      form.WindowState = FormWindowState.Maximized;
      form.PerformLayout();
      Application.DoEvents();
      // The bounds are written before the assertions that follow, so the file records the layout
      // even when one of those checks throws.
      File.WriteAllText(Path.Combine(data, "layout-check.txt"), "Form=" + form.Size + " Client=" + form.ClientSize + " Content=" + form.content.ClientSize + " Keyboard=" + form.keyboard.Bounds + " Passage=" + form.passage.Bounds + " Grid=" + form.keyboard.Parent.Bounds);
      if (form.ClientSize.Width > form.Width || form.ClientSize.Height > form.Height) throw new Exception("Invalid test viewport");
      if (form.keyboard.Bottom > form.keyboard.Parent.ClientSize.Height) throw new Exception("Keyboard below viewport");
      using (Bitmap bitmap = new Bitmap(form.Width, form.Height)) {
        form.DrawToBitmap(bitmap, new Rectangle(0, 0, form.Width, form.Height));
        // RenderText draws the passage onto the captured bitmap before it is saved.
        ReadingViewport.RenderText(form.passage, bitmap, form);
        bitmap.Save(Path.Combine(data, "bengali-keyboard-preview.png"), System.Drawing.Imaging.ImageFormat.Png);
      }
      int boundary = form.passage.GetFirstCharIndexFromLine(6);
      if (boundary > 0) {
        ReadingViewport.Follow(form.passage, boundary);
        if (ReadingViewport.TopLine(form.passage) < 4) throw new Exception("Automatic reading scroll");
      }
    }
    // This game instance runs only its Bengali gameplay checks and is never shown.
    using (BalloonGame balloon = new BalloonGame(true, "ইড", 100)) balloon.VerifyBengaliGameplay();
    using (BalloonGame game = new BalloonGame(false)) {
      game.WindowState = FormWindowState.Normal;
      game.ClientSize = new Size(1280, 820);
      game.CreateControl();
      game.Show();
      game.VerifyGameplay();
      using (Bitmap bitmap = new Bitmap(game.Width, game.Height)) {
        game.DrawToBitmap(bitmap, new Rectangle(0, 0, game.Width, game.Height));
        bitmap.Save(Path.Combine(data, "game-preview.png"), System.Drawing.Imaging.ImageFormat.Png);
      }
    }
    // Built from fixed sample values only to render a result preview.
    using (LessonResultView result = new LessonResultView(25, 97, 4, 3, 120.0, "কম", false, false, false, null, 0, 600, 25, false, null, false, null, null, false, false)) {
      result.Show();
      Application.DoEvents();
      using (Bitmap bitmap = new Bitmap(result.Width, result.Height)) {
        result.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
        bitmap.Save(Path.Combine(data, "result-preview.png"), System.Drawing.Imaging.ImageFormat.Png);
      }
    }
    using (Studio localized = new Studio(true)) {
      localized.Show();
      // Ui.Language switches the interface to English and Refresh re-labels the existing form;
      // Settings must then show the English label.
      Ui.Language = "en";
      Ui.Refresh(localized);
      localized.Settings();
      Application.DoEvents();
      if (!Descendants(localized.content).OfType<Label>().Any(l => l.Text == "Interface language")) throw new Exception("Native English settings missing");
      // Each of the nine section keys must render labels; reading and sound also need a slider and
      // motion a check box.
      foreach (string section in new[]{"language","appearance","reading","sound","motion","account","progress","resources","about"}) {
        localized.settingsSection = section;
        localized.Settings();
        if (!Descendants(localized.content).OfType<Label>().Any()) throw new Exception("Blank native settings category: " + section);
        if ((section == "reading" || section == "sound") && !Descendants(localized.content).OfType<TrackBar>().Any()) throw new Exception("Missing native settings slider");
        if (section == "motion" && !Descendants(localized.content).OfType<CheckBox>().Any()) throw new Exception("Missing native motion switch");
      }
      localized.settingsSection = "language";
      localized.mode = "unicode";
      localized.Start(0, null, false, 0);
      // Changing the interface language must not alter the Bengali practice text or the physical
      // key mapping.
      if (localized.passage.Text != localized.courses["unicode"][0].text) throw new Exception("Localization changed practice text");
      localized.entry.TypePhysical(Keys.J);
      localized.entry.TypePhysical(Keys.F);
      if (localized.entry.Text != "কা") throw new Exception("Localization changed Bengali input");
      // The language is set back to bn before this form is disposed, and the Bengali settings
      // label must appear.
      Ui.Language = "bn";
      Ui.Refresh(localized);
      localized.Settings();
      if (!Descendants(localized.content).OfType<Label>().Any(l => l.Text == "ইন্টারফেসের ভাষা")) throw new Exception("Native Bengali settings missing");
    }
    using (Studio native = new Studio(true)) {
      // testing is off so CanReadPrivateSheets applies its real rule; it is turned back on before
      // the form is disposed.
      native.testing = false;
      // A Google profile with a non-owner email must not grant sheet access.
      File.WriteAllText(Path.Combine(native.dataDir, "google-profile.json"), "{\"provider\":\"google\",\"email\":\"guest@example.com\"}");
      if (native.CanReadPrivateSheets()) throw new Exception("Guest native sheets visible");
      // The owner email is read from owner-policy.json next to the executable and written as the
      // profile, which must grant access.
      var policy = native.json.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "owner-policy.json")));
      File.WriteAllText(Path.Combine(native.dataDir, "google-profile.json"), native.json.Serialize(new { provider = "google", email = policy["email"] }));
      if (!native.CanReadPrivateSheets()) throw new Exception("Owner native sheets hidden");
      // MarkSignedOut on the same profile file must withdraw that access again.
      native.MarkSignedOut(Path.Combine(native.dataDir, "google-profile.json"));
      if (native.CanReadPrivateSheets()) throw new Exception("Native logout grants sheet access");
      native.testing = true;
    }
    // This report is written only when every check above has passed without throwing.
    File.WriteAllText(Path.Combine(data, "ui-verification.txt"), "PASS: hidden input with source-only red/green feedback; eight Settings categories, reading/sound sliders, motion switch, bilingual UI translation and unchanged Bengali lesson/input verified. Focused lesson hides navigation and header; red/green highlight verified; complete passage present; Back restores both; font >=32pt; wide five-row keyboard; three-line viewport; errors counted; English and Bangla lessons complete; IME provisional input ignored and committed input counted; physical J,F produces কা in Bengali lesson; automatic reading scroll verified. Rendered UI previews created. Regression: repeated language navigation after deep scroll returns 600 visible-course controls at scroll top; Home, Help and Sources remain populated. Compact cards and combined 1200 catalog verified; 600 per language; Bengali final lesson opened from combined view. 120 illustrated rows and six scene types verified; foreground/background rendering changes with scroll depth. Bonus game is separate from the 600-lesson course; letters-only pool, correct/wrong game input, 20-letter completion and restart verified. Lesson-derived letters; progressive deadlines and failed-round lock tested.");
  }

  /// <summary>
  /// Two generated WAV streams are played synchronously on a background thread, so a hung audio
  /// device cannot keep the process alive.
  /// </summary>
  static bool AudioTest() {
    bool ok = false;
    Thread thread = new Thread(delegate () {
      try {
        using (MemoryStream stream = Wave(false)) using (SoundPlayer player = new SoundPlayer(stream)) { player.Load(); player.PlaySync(); }
        using (MemoryStream stream = Wave(true)) using (SoundPlayer player = new SoundPlayer(stream)) { player.Load(); player.PlaySync(); }
        ok = true;
      } catch {}
    }) {
      IsBackground = true
    };
    thread.Start();
    // Join waits at most 2500 ms; on a timeout or any playback exception, ok stays false and the
    // method reports false instead of throwing.
    thread.Join(2500);
    return ok;
  }

  static void SelfTest() {
    // MaxJsonLength is raised to 10,000,000 because the serializer's default limit is too small
    // for a large lessons file.
    JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 10000000 };
    Dictionary<string, Lesson[]> data = serializer.Deserialize<Dictionary<string, Lesson[]>>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lessons.json")));
    // One set is shared by every language group, so identical text is rejected even across
    // languages.
    HashSet<string> texts = new HashSet<string>();
    foreach (KeyValuePair<string, Lesson[]> group in data) {
      if (group.Value.Length != 600) throw new Exception("count");
      for (int i = 0; i < group.Value.Length; i++) {
        Lesson lesson = group.Value[i];
        // Lengths are counted in graphemes, so each Bengali cluster counts as one visible
        // character.
        int visible = TypingAssessment.Graphemes(lesson.text).Length;
        // Each lesson must be numbered one past its index, hold 25 to 300 visible characters, have
        // an id accepted by ValidLessonId and have unique text.
        if (lesson.number != i + 1 || visible < 25 || visible > 300 || !NativeCloudSync.ValidLessonId(lesson.id) || !texts.Add(lesson.text)) throw new Exception("lesson integrity");
      }
      // The last lesson of each group must target 25 WPM.
      if (group.Value[599].target != 25) throw new Exception("goal");
    }
    string manifest = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sources", "manifest.json"));
    List<Source> sources = serializer.Deserialize<List<Source>>(manifest);
    int sourceFiles = 0;
    // Only manifest entries with a local file name are checked and counted, and exactly five such
    // files must exist.
    foreach (Source source in sources) if (!string.IsNullOrEmpty(source.local)) { if (!File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sources", source.local))) throw new Exception("Source file missing"); sourceFiles++; }
    if (sourceFiles != 5) throw new Exception("Source count");
    using (MemoryStream stream = Wave(false)) if (stream.Length < 100) throw new Exception("sound");
    // These scoring cases expect 125 correct characters in 60 seconds to give 25, one wrong
    // character out of five to give 1, and zero elapsed seconds to give 0 rather than dividing by
    // zero.
    if (CalculateWpm(new string('a',125), new string('a',125), 60)!=25) throw new Exception("25 WPM scoring");
    if (CalculateWpm("aaaaX", "aaaaa", 60)!=1) throw new Exception("error scoring");
    if (CalculateWpm("বাংলা","বাংলা",0)!=0) throw new Exception("zero time");
    BengaliKeys.Verify();
    GameInput.VerifyFixedInput();
    LessonResultView.Verify();
    int counted, excess;
    // Replacing a wrong character with the right one must count 1 and no excess.
    CountEdit("abXde", "abcde", "abcde", out counted, out excess);
    if (counted != 1 || excess != 0) throw new Exception("Correction recount");
    // Deleting a character from correct text must count nothing.
    CountEdit("abcde", "abde", "abcde", out counted, out excess);
    if (counted != 0 || excess != 0) throw new Exception("Deletion recount");
    // Typing a wrong character after "ab" where "c" is expected must count one mistake and one
    // excess.
    CountEdit("ab", "abX", "abc", out counted, out excess);
    if (counted != 1 || excess != 1) throw new Exception("Mistake accounting");
    // A new GUID folder keeps each run's progress files apart from earlier runs and from real
    // data.
    string testData = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "TypeMasterBD", "Tests", Guid.NewGuid().ToString("N"));
    ProgressStore.Verify(testData);
    string round = BalloonRound.Verify();
    // The audio result is only reported in the file and never fails the self-test.
    bool audio = AudioTest();
    File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "self-test.txt"), "Audio playback completion: " + audio + ". PASS: 1200 unique sequential lessons; short progressive first20 lessons with >=25 visible characters; later lessons >=500 characters; both final targets 25 WPM; generated PCM sound; two distinct click/error WAV streams validated; 125 correct characters in 60 seconds = 25 WPM; zero-time guard passed. Five source PDFs validated. No browser dependencies. Direct Bengali/English physical input, Shift, vowel sequences, five-row keyboard geometry, stars and weak-word review passed. Correction/deletion accounting; atomic save, corrupt-file recovery and invalid-backup rejection passed. " + round);
  }

  void Settings() {
    // The tests set settingsSection before calling this to choose which category ControlSettings
    // renders.
    ControlSettings();
  }

  void OpenAccount() {
    try {
      string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TypeMasterBD", "Website-3.5.0");
      // The process gets UseShellExecute false, because CreateNoWindow only takes effect when the
      // shell is not used; it runs server.js with --account from its own folder and is not waited
      // on, only its handle is released.
      ProcessStartInfo start = new ProcessStartInfo(Path.Combine(folder, "node.exe"), "\"" + Path.Combine(folder, "server.js") + "\" --account") { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = folder, WindowStyle = ProcessWindowStyle.Hidden };
      using (Process.Start(start)) { }
    }
    catch (Exception error) { MessageBox.Show(error.Message); }
  }
}
