/*
 * Tests focus-view parts directly. FocusPassage splits a passage into feedback cells.
 * LessonFocusOptions saves and reads lesson-view.json. A Keyboard, painted into an off-screen
 * bitmap, reports which finger and key it guides to for the next character.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class FocusTests
{
    [Fact]
    public void FeedbackCellsKeepBengaliClustersWhole()
    {
        // The typed text equals the target, so the first word gives one cell of two chars, the
        // space one cell, and the conjunct one cell of three.
        var cells = FocusPassage.FeedbackCells("কা ক্ত", "কা ক্ত").ToList();
        Assert.Equal(new[] { 2, 1, 3 }, cells.Select(c => c.Length));
        Assert.True(cells.All(c => c.Complete && c.Correct));
        Assert.True(cells[1].Space);
        // A correct prefix of a cluster is attempted, correct and not complete; a different letter
        // is attempted and wrong.
        var half = FocusPassage.FeedbackCells("কা ক্ত", "ক").First();
        Assert.True(half.Attempted && !half.Complete && half.Correct);
        var wrong = FocusPassage.FeedbackCells("কা ক্ত", "খ").First();
        Assert.True(wrong.Attempted && !wrong.Complete && !wrong.Correct);
    }

    [Fact]
    public void LessonViewOptionsSurviveSaveAndRead()
    {
        string dir = Path.Combine(Path.GetTempPath(), "focus-" + Guid.NewGuid().ToString("N"));
        try
        {
            // Reading a folder that does not exist gives the defaults, with the keyboard on, and
            // writes no file.
            Assert.True(LessonFocusOptions.Read(dir).Keyboard);
            Assert.False(File.Exists(Path.Combine(dir, "lesson-view.json")));
            new LessonFocusOptions { Keyboard = false, Hands = false, Stats = true, LineSpacing = 30, FeedbackMarks = true }.Save(dir);
            // The second Save replaces the whole file, so fields it leaves at their defaults read
            // back as defaults and not as the first save's values.
            new LessonFocusOptions { Hands = false, LineSpacing = 24 }.Save(dir);
            var read = LessonFocusOptions.Read(dir);
            Assert.True(read.Keyboard && !read.Hands && !read.Stats && !read.FeedbackMarks);
            Assert.Equal(24, read.LineSpacing);
        }
        finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
    }

    static Keyboard Painted(char next, bool unicode, bool prefix)
    {
        var keyboard = new Keyboard { Size = new Size(1000, 300), Unicode = unicode, Next = next, PrefixPending = prefix };
        // The guide properties are read only after this paint pass has run.
        using (var bitmap = new Bitmap(1000, 300)) keyboard.DrawToBitmap(bitmap, new Rectangle(0, 0, 1000, 300));
        return keyboard;
    }

    [Fact]
    public void GuideFingerPointsAtTheKeyForNext()
    {
        using (var keyboard = Painted('j', false, false))
        {
            Assert.Equal(FocusHands.Finger(Keys.J), keyboard.GuideFinger);
            Assert.False(keyboard.GuideTarget.IsEmpty);
        }
        // An independent vowel is typed as G then the vowel-sign key, so the guide follows the prefix.
        using (var keyboard = Painted('ই', true, false)) Assert.Equal(FocusHands.Finger(Keys.G), keyboard.GuideFinger);
        using (var keyboard = Painted('ই', true, true)) Assert.Equal(FocusHands.Finger(Keys.D), keyboard.GuideFinger);
        // A null next character leaves the guide target empty.
        using (var keyboard = Painted('\0', false, false)) Assert.True(keyboard.GuideTarget.IsEmpty);
        // Number-row keys have two-letter names (D1) and are placed by their legend: ১ is the left little finger.
        using (var keyboard = Painted('১', true, false)) Assert.Equal(0, keyboard.GuideFinger);
    }
}
