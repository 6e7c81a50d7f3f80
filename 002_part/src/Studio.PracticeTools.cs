/*
 * Provides the form's practice tools: it checks pasted passages against the keys of the chosen
 * layout, starts unsaved tool lessons and timed focused drills, toggles lesson bookmarks in a JSON
 * file, and records per-key accuracy and timing. TrackNativePracticeKey and
 * TrackNativeWeakClusters gather keystroke data in memory. SaveNativeKeySamples merges that data
 * into a per-language file while holding a named mutex, and OpenKeyPracticeMap reads the file back
 * and colours the key map. StartNativeKeySamples must run before tracking, because it records the
 * data directory and mode that the later save checks and writes to. Both the bookmark file and the
 * key-map file are written to a uniquely named temp file first, which then replaces or becomes the
 * real file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.Web.Script.Serialization;

public partial class Studio : Form {
    /// <summary>
    /// Whitespace runs are collapsed and the text is normalized. An ArgumentException from
    /// Normalize, an empty result or more than 2000 characters all fail. The passage is then
    /// accepted only if it splits completely into pieces that single keys can produce. For example,
    /// "ab" passes when both "a" and "b" are allowed: reachable[0] marks reachable[1], and that
    /// marks reachable[2].
    /// </summary>
    public static bool TryPracticePassage(string raw, bool bengali, out string passage) {
        try { passage = TypingAssessment.Normalize(Regex.Replace(raw ?? "", "\\s+", " ").Trim()); }
        catch (ArgumentException) { passage = ""; return false; }
        if (passage.Length == 0 || passage.Length > 2000) return false;
        // Only printable keys count, in both plain and shifted forms. Independent vowels are added
        // to the allowed pieces only for the Bengali layout.
        var available = BengaliKeys.Rows.SelectMany(row => row).Where(k => k.Printable);
        var keyboardParts = available.SelectMany(key => bengali
            ? new[] { key.Bn, key.ShiftBn }
            : new[] { key.En, key.ShiftEn }).Concat(bengali ? BengaliKeys.Independent.Values : Enumerable.Empty<string>());
        // Pieces are normalized the same way as the passage so the ordinal lookups match. Empty
        // pieces are dropped because a zero-length piece would never advance the scan.
        var allowed = new HashSet<string>(keyboardParts.Select(TypingAssessment.Normalize).Where(part => part.Length > 0), StringComparer.Ordinal);
        int longest = allowed.Max(part => part.Length);
        // reachable[i] is true when the first i characters can be built from allowed pieces.
        bool[] reachable = new bool[passage.Length + 1];
        reachable[0] = true;
        for (int start = 0; start < passage.Length; start++) {
            if (!reachable[start]) continue;
            // Every piece length up to the longest is tried, so any valid split is found when
            // pieces overlap or share prefixes.
            for (int length = 1; length <= longest && start + length <= passage.Length; length++)
                if (allowed.Contains(passage.Substring(start, length))) reachable[start + length] = true;
        }
        return reachable[passage.Length];
    }

    /// <summary>
    /// Timed calls use FocusedDrillId and untimed ones use "practice-tool". Every tool lesson has
    /// number 0, target 0 and accuracy 95.
    /// </summary>
    private void OpenFocusedPractice(string text, string title, int duration = 0) {
        string id = duration > 0 ? FocusedDrillId : "practice-tool";
        BeginToolPractice(new Lesson { id = id, number = 0, title = title, text = text, target = 0, accuracy = 95 }, duration);
    }

    private void BeginToolPractice(Lesson lesson, int duration) {
        dailyStage = -1;
        Start(0, lesson, duration > 0, duration);
        // Displaying the selected duration before the first keypress makes the
        // drill self-explanatory.
        if (duration > 0) time.Text = TimeSpan.FromSeconds(duration).ToString(@"m\:ss");
    }

    /// <summary>
    /// Restarts reuse the current lesson and testSeconds. The method returns false, changing
    /// nothing, when IsFocusedDrill is false.
    /// </summary>
    private bool RestartFocusedDrill() {
        if (!IsFocusedDrill) return false;
        BeginToolPractice(current, testSeconds);
        return true;
    }

    /// <summary>
    /// The click handler closes the dialog with OK only after TryPracticePassage succeeds. Once
    /// ShowDialog returns OK, prepared therefore always holds a validated passage.
    /// </summary>
    private void OpenOwnTextPractice() {
        using (var dialog = new Form { Text = LX("নিজের লেখা দিয়ে চর্চা", "Practise your own text"), Size = new Size(660, 410), MinimumSize = new Size(560, 360), StartPosition = FormStartPosition.CenterParent, Font = new Font("Nirmala UI", 11), ShowInTaskbar = false }) {
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(18) };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 66));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            dialog.Controls.Add(layout);
            layout.Controls.Add(new Label { Dock = DockStyle.Fill, Text = LX("অনুশীলনের লেখা পেস্ট করো। এই সেশনের লেখা ও ফল এখানে সেভ হয় না এবং অনলাইনে পাঠানো হয় না।", "Paste a practice passage. This session's text and results are kept in memory and are not uploaded.") }, 0, 0);
            var languages = new ComboBox { Name = "custom-practice-language", DropDownStyle = ComboBoxStyle.DropDownList, Width = 180 };
            languages.Items.AddRange(new object[] { "English", "বাংলা" });
            // The language list starts on the current mode: index 1 is Bengali ("unicode") and
            // index 0 is English.
            languages.SelectedIndex = mode == "unicode" ? 1 : 0;
            layout.Controls.Add(languages, 0, 1);
            // MaxLength matches the 2000-character limit in TryPracticePassage. Collapsing
            // whitespace can only shorten the text before that check.
            var input = new TextBox { Name = "custom-practice-text", AccessibleName = LX("নিজের অনুশীলনের লেখা", "Your practice passage"), Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, MaxLength = 2000 };
            layout.Controls.Add(input, 0, 2);
            var status = new Label { Dock = DockStyle.Fill, ForeColor = Color.Maroon };
            layout.Controls.Add(status, 0, 3);
            string prepared = null;
            var start = new Button { Name = "custom-practice-start", Text = LX("অনুশীলন শুরু করো", "Start practice"), Width = 210, Height = 38 };
            start.Click += delegate {
                if (!TryPracticePassage(input.Text, languages.SelectedIndex == 1, out prepared)) {
                    status.Text = LX("১–২০০০ অক্ষর দাও। নির্বাচিত কীবোর্ডে নেই এমন অক্ষর সরাও।", "Enter 1–2,000 characters and remove symbols unsupported by the selected keyboard.");
                    input.Focus(); return;
                }
                dialog.DialogResult = DialogResult.OK; dialog.Close();
            };
            layout.Controls.Add(start, 0, 4);
            dialog.Shown += delegate { input.Focus(); };
            // Closing or cancelling the dialog leaves mode and the current lesson untouched. Mode
            // changes only once a valid passage is accepted.
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            mode = languages.SelectedIndex == 1 ? "unicode" : "english";
            BeginToolPractice(new Lesson { id = PrivatePracticeId, number = 0, title = LX("নিজের লেখা", "My practice text"), text = prepared, target = 0, accuracy = 95 }, 0);
        }
    }

    /// <summary>
    /// The id is removed if present and added otherwise, and the whole set is rewritten. On success
    /// the new state is returned. On an I/O or access error a message is shown and the state is
    /// re-read from disk, so callers reflect what the file actually holds.
    /// </summary>
    bool ToggleBookmark(string id) {
        var saved = ReadBookmarks();
        if (!saved.Remove(id)) saved.Add(id);
        string file = Path.Combine(dataDir, "lesson-bookmarks.json");
        string temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            // The ids are sorted ordinally so the same set always produces the same file. The file
            // is UTF-8 without a byte-order mark.
            File.WriteAllText(temp, json.Serialize(saved.OrderBy(x => x, StringComparer.Ordinal).ToArray()), new UTF8Encoding(false));
            if (File.Exists(file)) File.Replace(temp, file, null);
            else File.Move(temp, file);
            return saved.Contains(id);
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        } finally {
            // This runs after the early return too. A successful Replace or Move has already
            // consumed the temp file, so only a failed write leaves one to delete.
            if (File.Exists(temp)) { try { File.Delete(temp); } catch (IOException) {} catch (UnauthorizedAccessException) {} }
        }
        MessageBox.Show(this, LX("বুকমার্ক সেভ করা যায়নি। আবার চেষ্টা করো।", "The bookmark could not be saved. Try again."));
        return ReadBookmarks().Contains(id);
    }

    string BookmarkCaption(bool saved) {
        return saved ? LX("★ বুকমার্ক সরাও", "★ Remove bookmark") : LX("☆ বুকমার্ক রাখো", "☆ Bookmark lesson");
    }

    void AddPracticeTools(FlowLayoutPanel parent, int width) {
        var tools = CoachCard(width);
        tools.Controls.Add(Label(LX("বিশেষ অনুশীলন", "Practice tools"), 20, mint));
        var row = new FlowLayoutPanel { Width = width - 45, MaximumSize = new Size(width - 45, 0), AutoSize = true, WrapContents = true };
        var custom = Button(LX("নিজের লেখা", "My own text"), OpenOwnTextPractice, 180);
        custom.Name = "custom-practice";
        row.Controls.Add(custom);
        var difficultMap = Button(LX("কঠিন কী-এর মানচিত্র", "Difficult key map"), OpenKeyPracticeMap, 220);
        difficultMap.Name = "difficult-keys";
        row.Controls.Add(difficultMap);
        // Today's drill is chosen once, when the card is built. The button caption and its click
        // therefore use the same drill even if the day changes while the card is shown.
        var today = TodayDrill();
        var daily = Button(LX("আজকের চ্যালেঞ্জ · ", "Daily challenge · ") + DrillName(today), () => PlayDrill(today), 260);
        daily.Name = "daily-challenge";
        row.Controls.Add(daily);
        // Search, chapter and page are reset so the catalog opens on the bookmarks filter alone.
        var bookmarks = Button(LX("বুকমার্ক", "Bookmarks"), () => { catalogQuery=""; catalogChapter=0; catalogPage=0; catalogStatus="bookmarks"; RenderLearningCatalog(true); }, 145);
        bookmarks.Name = "open-bookmarks";
        row.Controls.Add(bookmarks);
        tools.Controls.Add(row);
        // The Bengali skills row appears only in "unicode" mode and holds the first four Bengali
        // drills.
        if (mode == "unicode") {
            tools.Controls.Add(Label(LX("বাংলা দক্ষতার অনুশীলন", "Bengali skills practice"), 15));
            var skills = new FlowLayoutPanel { Width = width - 45, Height = 55, WrapContents = true };
            // The loop value is copied so each button's lambda keeps its own drill.
            foreach (Drill skill in BengaliDrills.Take(4)) { var drill=skill; skills.Controls.Add(Button(DrillName(drill), () => PlayDrill(drill), 140)); }
            tools.Controls.Add(skills);
        }
        parent.Controls.Add(tools);
    }

    void PlayDrill(Drill drill) {
        // The drill text is repeated three times, joined by spaces, as an untimed focused
        // practice.
        OpenFocusedPractice(string.Join(" ", Enumerable.Repeat(drill.Text, 3).ToArray()), DrillName(drill));
    }

    Drill TodayDrill() {
        Drill[] drills = mode == "unicode" ? BengaliDrills : EnglishDrills;
        // The drill is indexed by day of week (Sunday is 0, Saturday is 6) of the date
        // PracticeStore.Day returns. Both drill arrays must therefore hold at least seven entries.
        return drills[(int)PracticeStore.Day(DateTime.UtcNow.ToString("o")).DayOfWeek];
    }

    string DrillName(Drill drill) { return LX(drill.Bn, drill.En); }

    /// <summary>
    /// The data directory and mode are fixed for this session. SaveNativeKeySamples later refuses
    /// to write if the profile directory has changed in the meantime.
    /// </summary>
    void StartNativeKeySamples() { nativeKeySamples.Clear(); nativeWeakClusters.Clear(); nativeSampleTime = 0; nativeSampleDirectory = dataDir; nativeSampleLanguage = mode; }
    /// <summary>
    /// A keystroke is sampled only when the caret sits at the end, nothing is selected, the typed
    /// text is still a correct prefix of the lesson, the lesson is unfinished, and no private
    /// practice, IME composition or Ctrl/Alt is involved. The sample is filed under the key that
    /// the next expected character needs, not under the key pressed.
    /// </summary>
    void TrackNativePracticeKey(KeyEventArgs key) {
        if (current == null || entry == null || done || entry.ReadOnly || entry.Composing || PrivatePracticeActive || key.Control || key.Alt ||
            entry.SelectionLength != 0 || entry.SelectionStart != entry.TextLength || previous.Length >= current.text.Length ||
            !current.text.StartsWith(previous, StringComparison.Ordinal)) return;
        KeyCap cap = BengaliKeys.Find(key.KeyCode);
        if (cap == null || !cap.Printable) return;
        bool bengali = mode == "unicode", prefix = entry.PendingPrefix;
        var chord = BengaliKeys.Chord(current.text[previous.Length], bengali, prefix);
        if (chord == null) return;
        bool shift = key.Shift;
        // For English letters, Caps Lock inverts Shift, so the generated character matches what
        // the text box will receive.
        if (!bengali && key.KeyCode >= Keys.A && key.KeyCode <= Keys.Z) shift ^= Control.IsKeyLocked(Keys.Capital);
        string generated = bengali ? (shift ? cap.ShiftBn : cap.Bn) : (shift ? cap.ShiftEn : cap.En);
        if (string.IsNullOrEmpty(generated)) return;
        string independent;
        // With a pending prefix, a trailing "্" followed by a key that has an independent form is
        // replaced by that form. This mirrors the text the entry will show.
        string candidate = prefix && entry.Text.EndsWith("্") && BengaliKeys.Independent.TryGetValue(generated, out independent)
            ? entry.Text.Substring(0, entry.TextLength - 1) + independent : entry.Text + generated;
        // An unshifted G is counted as correct when the expected character is an independent vowel
        // and its chord also starts with G.
        bool noOpModifier = bengali && !prefix && key.KeyCode == Keys.G && !shift && chord.Item1 == Keys.G &&
            BengaliKeys.Independent.ContainsValue(current.text[previous.Length].ToString());
        bool correct = noOpModifier || current.text.StartsWith(TypingAssessment.Normalize(candidate), StringComparison.Ordinal);
        long now = Stopwatch.GetTimestamp();
        // The gap is converted from ticks to milliseconds, and the first sampled key gets 0. For
        // example, with a Frequency of 10,000,000 and 4,000,000 elapsed ticks, delta is 400 ms.
        long delta = nativeSampleTime == 0 ? 0 : (now - nativeSampleTime) * 1000 / Stopwatch.Frequency;
        nativeSampleTime = now;
        string code = chord.Item1.ToString();
        NativeKeyCounts count;
        if (!nativeKeySamples.TryGetValue(code, out count)) nativeKeySamples[code] = count = new NativeKeyCounts();
        count.attempts += 1;
        if (!correct) count.errors += 1;
        // Timing counts only correct keys with gaps of 50–3000 ms. This leaves out the first key,
        // key repeats and long pauses, and keeps total within count×3000, which the reader
        // enforces.
        if (correct && delta >= 50 && delta <= 3000) { count.count += 1; count.total += (int)delta; }
    }
    string NativeKeysFile(string directory, string language) { return Path.Combine(directory, "key-map-" + language + ".json"); }
    Dictionary<string, NativeKeyCounts> ReadNativeKeySamples(string file, bool saving = false) {
        try {
            // A missing file, a file over 100,000 bytes or any read or parse failure yields an
            // empty map, so the key map never fails to open. While saving, a read or access error
            // is passed on instead, so the save is skipped rather than overwriting the stored map.
            if (!File.Exists(file) || new FileInfo(file).Length > 100000) return new Dictionary<string, NativeKeyCounts>();
            var loaded = json.Deserialize<Dictionary<string, NativeKeyCounts>>(File.ReadAllText(file));
            // Entries that break the counting rules are dropped. These include negative values,
            // more errors or timed samples than attempts, over 200,000 attempts, or an average
            // above 3000 ms.
            return loaded.Where(item => item.Value != null && item.Value.attempts >= 0 && item.Value.attempts <= 200000 &&
                item.Value.errors >= 0 && item.Value.errors <= item.Value.attempts && item.Value.count >= 0 &&
                item.Value.count <= item.Value.attempts && item.Value.total >= 0 && item.Value.total <= item.Value.count * 3000).ToDictionary(item => item.Key, item => item.Value);
        } catch (Exception error) when (!saving || !(error is IOException || error is UnauthorizedAccessException)) { return new Dictionary<string, NativeKeyCounts>(); }
    }
    void SaveNativeKeySamples() {
        // Nothing is written during tests, when no samples exist, or when dataDir no longer
        // matches the directory captured at session start.
        if (testing || nativeKeySamples.Count == 0 || nativeSampleDirectory != dataDir) return;
        string file = NativeKeysFile(nativeSampleDirectory, nativeSampleLanguage), temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The mutex name comes from the lower-cased file path, so every instance writing the same
        // file serializes its read–merge–write.
        using (var mutex = new Mutex(false, "Local\\Typovelle-KeyMap-" + file.ToLowerInvariant().GetHashCode())) {
            bool owned = false;
            try {
                // If the mutex is not obtained within 100 ms, the save is skipped and the samples
                // stay in memory for a later call. An abandoned mutex is treated as acquired.
                try { owned = mutex.WaitOne(100); } catch (AbandonedMutexException) { owned = true; }
                if (!owned) return;
                var counts = ReadNativeKeySamples(file, true);
                foreach (var pair in nativeKeySamples) {
                    NativeKeyCounts saved;
                    if (!counts.TryGetValue(pair.Key, out saved)) counts[pair.Key] = saved = new NativeKeyCounts();
                    // Halve very large stored counts before adding this session's samples,
                    // so the reset cannot remove them.
                    if (saved.attempts > 100000) { saved.attempts /= 2; saved.errors /= 2; saved.count /= 2; saved.total = Math.Min(saved.count * 3000, saved.total / 2); }
                    saved.attempts += pair.Value.attempts; saved.errors += pair.Value.errors; saved.count += pair.Value.count; saved.total += pair.Value.total;
                }
                File.WriteAllText(temp, json.Serialize(counts), new UTF8Encoding(false));
                if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file);
                // Samples are cleared only after the file is replaced. After an I/O or access
                // error they remain and are merged again by the next save.
                nativeKeySamples.Clear();
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            } finally {
                if (owned) mutex.ReleaseMutex();
                try { if (File.Exists(temp)) File.Delete(temp); } catch (IOException) {} catch (UnauthorizedAccessException) {}
            }
        }
    }
    /// <summary>
    /// The edited span is found by stripping the common prefix and suffix. For "abc" → "abxc",
    /// first is 2 and last is 1, so only cells overlapping position 2 count. Wrong cells outside
    /// the edit are not counted again on every change.
    /// </summary>
    void TrackNativeWeakClusters(string before, string after) {
        int first=0, last=0;
        while (first < Math.Min(before.Length, after.Length) && before[first]==after[first]) first++;
        while (last < Math.Min(before.Length, after.Length)-first && before[before.Length-1-last]==after[after.Length-1-last]) last++;
        foreach (var cell in FocusPassage.FeedbackCells(current.text, after)) {
            if (cell.Attempted && !cell.Correct && !cell.Space && cell.Start+cell.Length > first && cell.Start < after.Length-last) {
                string weak = current.text.Substring(cell.Start, cell.Length);
                int count;
                nativeWeakClusters.TryGetValue(weak, out count);
                nativeWeakClusters[weak]=count+1;
            }
        }
    }
    string[] NativeTopWeakClusters() {
        // This returns up to three clusters with the most misses, breaking ties in ordinal order.
        return nativeWeakClusters.OrderByDescending(pair => pair.Value).ThenBy(pair => pair.Key, StringComparer.Ordinal).Take(3).Select(pair => pair.Key).ToArray();
    }
    void StartNativeWeakPractice(Result result) {
        var weak = NativeTopWeakClusters();
        // When no clusters were recorded, the first three graphemes of result.weak are used
        // instead.
        if (weak.Length == 0) weak = TypingAssessment.Graphemes(result.weak ?? "").Take(3).ToArray();
        var words = current.text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Distinct().ToArray();
        var focused = words.Where(word => weak.Any(part => word.Contains(part))).Take(10).ToArray();
        // The passage holds up to ten distinct words containing a weak cluster. If none match, it
        // falls back to the first ten words.
        string passage = string.Join(" ", focused.Length > 0 ? focused : words.Take(10).ToArray());
        if (passage.Length == 0) return;
        // The passage is repeated to roughly 2700 characters, within 3–90 copies. A 29-character
        // passage gives 2700/30 = 90, and a 299-character one gives 9.
        int repeats = Math.Min(90, Math.Max(3, 2700 / (passage.Length + 1)));
        OpenFocusedPractice(string.Join(" ", Enumerable.Repeat(passage, repeats).ToArray()), LX("দুই মিনিটের ভুলের অনুশীলন", "Two-minute weak-key practice"), 120);
    }
    void OpenKeyPracticeMap() {
        // Pending samples are saved first so the map includes the current session's keystrokes.
        SaveNativeKeySamples();
        using (var dialog = new Form { Text = LX("কঠিন কী-এর মানচিত্র", "Difficult key map"), Size = new Size(790, 580), MinimumSize = new Size(600, 420), StartPosition = FormStartPosition.CenterParent, BackColor = surface, ForeColor = ink }) {
            var counts = ReadNativeKeySamples(NativeKeysFile(dataDir, mode));
            var capByCode = BengaliKeys.Rows.SelectMany(row => row).Where(cap => cap.Printable).ToDictionary(cap => cap.Code.ToString());
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(12) };
            // ESC and the close button both dismiss the dialog.
            var close = new Button { Text = LX("বন্ধ করো", "Close"), Dock = DockStyle.Bottom, Height = 40, DialogResult = DialogResult.OK };
            dialog.AcceptButton = close; dialog.CancelButton = close;
            dialog.Controls.Add(panel); dialog.Controls.Add(close);
            var help = Label(LX("এই ডিভাইসে এই প্রোফাইলের হিসাব। সময় দুই কী চাপার মাঝের গড়।", "For this profile on this device. Timing is the average gap between keystrokes."), 11);
            panel.Controls.Add(help);
            foreach (KeyCap[] row in BengaliKeys.Rows) {
                var line = new FlowLayoutPanel { Width = 710, AutoSize = true, WrapContents = false };
                foreach (KeyCap cap in row.Where(k => k.Printable)) {
                    NativeKeyCounts count; counts.TryGetValue(cap.Code.ToString(), out count);
                    // Colours mean: grey for no data, rose for any miss, yellow for an average
                    // above 750 ms over at least three timed samples, and green otherwise.
                    Color background = count == null ? Color.WhiteSmoke : count.errors > 0 ? Color.MistyRose : count.count >= 3 && count.total / count.count > 750 ? Color.LemonChiffon : Color.Honeydew;
                    var label = Label(NativeKeyLabel(cap), 12, Color.Black); label.AutoSize = false; label.Width = cap.Code == Keys.Space ? 102 : 42; label.Height = 38; label.TextAlign = ContentAlignment.MiddleCenter; label.BackColor = background; label.BorderStyle = BorderStyle.FixedSingle; label.Margin = new Padding(2);
                    line.Controls.Add(label);
                }
                panel.Controls.Add(line);
            }
            if (counts.Count == 0) panel.Controls.Add(Label(LX("একটি লেসন টাইপ করলে এখানে হিসাব দেখা যাবে।", "Type a lesson to see your key details here."), 11));
            // Only keys on the printable map are listed, ordered by misses and then by average
            // gap. Math.Max prevents division by zero for keys with no timed samples.
            foreach (var row in counts.Where(row => capByCode.ContainsKey(row.Key)).OrderByDescending(row => row.Value.errors).ThenByDescending(row => row.Value.total / Math.Max(1, row.Value.count))) {
                NativeKeyCounts count = row.Value;
                // An average is shown only after three timed samples; fewer show a dash.
                panel.Controls.Add(Label(NativeKeyLabel(capByCode[row.Key]) + " · " + count.attempts + LX(" চেষ্টা", " attempts") + " · " + count.errors + LX(" ভুল", " misses") + " · " + (count.count < 3 ? "—" : count.total / count.count + " ms"), 11));
            }
            dialog.ShowDialog(this);
        }
    }
    /// <summary>
    /// English legends are upper-cased, and the space bar is shown as "Space".
    /// </summary>
    string NativeKeyLabel(KeyCap cap) { return cap.Code == Keys.Space ? "Space" : BengaliKeys.Legend(mode == "unicode" ? cap.Bn : cap.En.ToUpperInvariant()); }

    /// <summary>
    /// A false condition throws a plain Exception carrying the message.
    /// </summary>
    static void AuditRequire(bool value, string message) { if (!value) throw new Exception(message); }
    static void AuditPump(int milliseconds = 25) {
        var timer = Stopwatch.StartNew();
        // The message loop is pumped at least once, then repeatedly with 5 ms sleeps, until the
        // requested milliseconds have passed.
        do { Application.DoEvents(); Thread.Sleep(5); }
        while (timer.ElapsedMilliseconds < milliseconds);
    }
}
