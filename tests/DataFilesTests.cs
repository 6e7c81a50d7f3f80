/*
 * Checks the shipped data files against the program. It runs the self-test and reads its report,
 * types every distinct word of lessons.json key by key into a GameInput, and opens each sheet
 * listed in the Sources manifest. Private Studio methods are reached by reflection. Forms that
 * clicks open are inspected and closed from an Application.Idle handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

[Collection("WinForms")]
public class DataFilesTests
{
    static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// A Type target calls a private static method and an instance target calls a private instance
    /// method; neither passes arguments.
    /// </summary>
    static object Call(object target, string name) { return (target as Type ?? target.GetType()).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).Invoke(target is Type ? null : target, null); }
    static IEnumerable<Control> All(Control root) { foreach (Control c in root.Controls) { yield return c; foreach (Control d in All(c)) yield return d; } }

    [Fact] // --self-test: the shipped lessons.json and Sources pass the program's own checks
    public void SelfTestPassesOnShippedData()
    {
        // The old report is deleted first so a PASS cannot come from an earlier run.
        File.Delete(Path.Combine(Base, "self-test.txt"));
        Call(typeof(Studio), "SelfTest");
        Assert.Contains("PASS", File.ReadAllText(Path.Combine(Base, "self-test.txt")));
    }

    [Fact] // every word of every lesson can be typed on the app's own fixed layouts (Chord names the keys, GameInput types them)
    public void EveryLessonTypesOnItsLayout()
    {
        // MaxJsonLength is raised to ten million characters because the serializer's default limit
        // is 2,097,152.
        var courses = new JavaScriptSerializer { MaxJsonLength = 10000000 }.Deserialize<Dictionary<string, Lesson[]>>(File.ReadAllText(Path.Combine(Base, "lessons.json")));
        using (var box = new GameInput())
        {
            // CreateControl gives the input a handle without showing any form.
            box.CreateControl();
            // Each distinct word, split on single spaces, is typed once for each course.
            foreach (var course in courses) foreach (string word in course.Value.SelectMany(l => l.text.Split(' ')).Distinct())
            {
                // The unicode course types in Bangla mode. Every word starts from empty text with
                // no pending G prefix.
                box.BanglaMode = course.Key == "unicode"; box.Clear(); box.PendingPrefix = false;
                for (int i = 0; i < word.Length; i++)
                {
                    if (i + 1 < word.Length && word[i + 1] == '\u09BC') // য় ড় ঢ় are whole legends
                    {
                        // The letter and its nukta come from one key: the key whose plain or
                        // shifted Bengali legend equals the pair, pressed with Shift for the
                        // shifted legend. The i++ skips the nukta.
                        string pair = word.Substring(i++, 2); var cap = BengaliKeys.Rows.SelectMany(r => r).First(k => k.Bn == pair || k.ShiftBn == pair);
                        box.TypePhysical(cap.Code | (cap.ShiftBn == pair ? Keys.Shift : Keys.None)); continue;
                    }
                    // Chord returns the key and a description of how to type the character; null
                    // means no key types it.
                    var chord = BengaliKeys.Chord(word[i], box.BanglaMode, false);
                    Assert.True(chord != null, course.Key + ": no key types '" + word[i] + "' in " + word);
                    // A description starting with "G → " needs G pressed first. The chord is then
                    // looked up again with the prefix pending to find the second key.
                    if (chord.Item2.StartsWith("G → ")) { box.TypePhysical(Keys.G); chord = BengaliKeys.Chord(word[i], true, true); }
                    box.TypePhysical(chord.Item1 | (chord.Item2.StartsWith("Shift") ? Keys.Shift : Keys.None));
                }
                // The text must equal the word exactly, so any extra, missing or reordered
                // character fails.
                Assert.Equal(word, box.Text);
            }
        }
    }

    [Fact] // the private sheet library: behind the check (test mode) each listed sheet opens in a SheetReader with its pages; a guest sees none
    public void SheetLibraryOpensEachSheet()
    {
        // Each manifest entry becomes name:pages, the same form the Idle handler builds from a
        // form's title and its count of PictureBoxes holding an image.
        var expected = new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(Path.Combine(Base, "Sources", "manifest.json"))).Select(s => s["name"] + ":" + s["pages"]).ToList();
        var opened = new List<string>();
        using (var studio = new Studio(true))
        {
            studio.Show(); Call(studio, "Sources");
            // On each idle pass, every open form other than Studio is recorded and closed, so each
            // sheet window is captured after the click that opened it.
            EventHandler idle = (s, e) => { foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f != studio).ToList()) { opened.Add(form.Text + ":" + All(form).OfType<PictureBox>().Count(p => p.Image != null)); form.Close(); } };
            Application.Idle += idle;
            // The buttons are listed before clicking, and the handler is removed even if a click
            // throws.
            try { foreach (var open in All(studio).OfType<Button>().Where(b => b.Text == "মূল শিট খুলুন").ToList()) open.PerformClick(); } finally { Application.Idle -= idle; }
            typeof(Studio).GetField("testing", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(studio, false);
            Call(studio, "Sources");
            Assert.DoesNotContain(All(studio).OfType<Button>(), b => b.Text == "মূল শিট খুলুন");
        }
        // There must be five sheets, opened in manifest order with matching page counts.
        Assert.Equal(5, expected.Count);
        Assert.Equal(expected, opened);
    }
}
