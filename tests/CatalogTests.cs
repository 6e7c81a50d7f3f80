/*
 * Drives the lesson catalog of a shown Studio through simulated clicks and property changes, reads
 * its private fields by reflection, and checks which lesson tiles it lists. A tile counts only
 * when it is a CourseTile whose Tag is a string id. Header buttons are found in the private
 * navigation panel by their caption, passed through Ui.Text. After each search change the test
 * pumps the message loop for 400 ms before it reads the tiles, while combo box changes are read at
 * once. The tests cover course headers, search, chapter and status filters, paging, and opening a
 * lesson from its tile.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[Collection("WinForms")]
public class CatalogTests
{
    /// <summary>
    /// Depth-first walk that lists each parent before its children, so tiles and filters are found
    /// however deeply the layout nests them.
    /// </summary>
    static IEnumerable<Control> All(Control root) { return root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c))); }
    /// <summary>
    /// A wrong field name or type throws an exception instead of failing an assertion.
    /// </summary>
    static T Field<T>(Studio s, string name) { return (T)typeof(Studio).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(s); }
    /// <summary>
    /// Single throws unless exactly one control in the whole tree has the name, so duplicate names
    /// also fail the test.
    /// </summary>
    static T Named<T>(Studio s, string name) where T : Control { return All(s).OfType<T>().Single(c => c.Name == name); }
    /// <summary>
    /// The returned order is the order in which the walk meets the tiles.
    /// </summary>
    static string[] Tiles(Studio s) { return All(s).OfType<CourseTile>().Where(t => t.Tag is string).Select(t => (string)t.Tag).ToArray(); }
    /// <summary>
    /// First throws if no header button shows the translated caption.
    /// </summary>
    static void Header(Studio s, string caption) { Field<FlowLayoutPanel>(s, "navigation").Controls.OfType<Button>().First(b => b.Text == Ui.Text(caption)).PerformClick(); }
    /// <summary>
    /// Calls DoEvents every 10 ms for the given time, so work queued on the message loop after a
    /// text change can run before tiles are read.
    /// </summary>
    static void Pump(int ms) { var watch = Stopwatch.StartNew(); while (watch.ElapsedMilliseconds < ms) { Application.DoEvents(); System.Threading.Thread.Sleep(10); } }
    /// <summary>
    /// Showing the form gives the controls handles and layout before anything is clicked.
    /// </summary>
    static Studio Open() { var s = new Studio(true); s.Show(); return s; }

    [Fact]
    public void HeaderButtonsShowCatalogAndSearch600FindsTheFinalLessons()
    {
        using (var s = Open())
        {
            Header(s, "English");
            // The English header shows the first page: forty tiles, all from the english course.
            Assert.Equal(40, Tiles(s).Length);
            Assert.All(Tiles(s), tag => Assert.StartsWith("english-", tag));
            Named<TextBox>(s, "catalog-search").Text = "খুঁজে"; Pump(400);
            Assert.Contains("english-1", Tiles(s));
            // A number alone narrows the course to its one lesson with that number.
            Named<TextBox>(s, "catalog-search").Text = "600"; Pump(400);
            Assert.Equal(new[] { "english-600" }, Tiles(s));
            // The search text stays in place when the header changes, so the unicode course also
            // shows only its lesson 600, and the header covering both courses shows both.
            Header(s, "বাংলা Unicode");
            Assert.Equal(new[] { "unicode-600" }, Tiles(s));
            Header(s, "সব লেসন");
            Assert.Equal(new[] { "english-600", "unicode-600" }, Tiles(s).OrderBy(t => t));
            // Clicking a tile sets the private mode to the tile's course and current to the chosen
            // lesson.
            All(s).OfType<CourseTile>().Single(t => (string)t.Tag == "english-600").PerformClick();
            Assert.Equal("english", Field<string>(s, "mode"));
            Assert.Equal(600, Field<Lesson>(s, "current").number);
        }
    }

    [Fact]
    public void SearchWithoutMatchShowsNoTilesButALine()
    {
        using (var s = Open())
        {
            Header(s, "English");
            Named<TextBox>(s, "catalog-search").Text = "no such lesson title"; Pump(400);
            // With no match there are no tiles, and the results panel holds exactly one Label.
            Assert.Empty(Tiles(s));
            Assert.Single(Named<FlowLayoutPanel>(s, "catalog-results").Controls.OfType<Label>());
        }
    }

    [Fact]
    public void ChapterAndStatusFiltersChooseTheTiles()
    {
        using (var s = Open())
        {
            // These are the dictionaries the catalog reads, so writing into them sets up the
            // status filter without playing any lesson.
            var english = Field<Dictionary<string, Lesson[]>>(s, "courses")["english"];
            var results = Field<Dictionary<string, Result>>(s, "results");
            // Array index 11 holds lesson 12, so english-12 is marked passed, english-13 tried but
            // not passed, and english-14 bookmarked.
            results[english[11].id] = new Result { lessonId = english[11].id, passed = true, stars = 3 };
            results[english[12].id] = new Result { lessonId = english[12].id, passed = false };
            // The bookmark file is a JSON array of lesson ids in the data folder, written before
            // the header is clicked so the catalog sees it.
            File.WriteAllText(Path.Combine(Field<string>(s, "dataDir"), "lesson-bookmarks.json"), "[\"" + english[13].id + "\"]");
            Header(s, "English");
            // Chapter index 2 lists lessons 11 to 20 of this course.
            Named<ComboBox>(s, "catalog-chapter").SelectedIndex = 2;
            Assert.Equal(Enumerable.Range(11, 10).Select(n => "english-" + n), Tiles(s));
            var status = Named<ComboBox>(s, "catalog-status");
            // Status 1 keeps the eight lessons with no result, including the bookmarked one.
            // Status 2 gives the failed lesson, 3 the passed one, and 4 the bookmarked one.
            status.SelectedIndex = 1; Assert.Equal(8, Tiles(s).Length); Assert.DoesNotContain("english-12", Tiles(s)); Assert.DoesNotContain("english-13", Tiles(s));
            status.SelectedIndex = 2; Assert.Equal(new[] { "english-13" }, Tiles(s));
            status.SelectedIndex = 3; Assert.Equal(new[] { "english-12" }, Tiles(s));
            status.SelectedIndex = 4; Assert.Equal(new[] { "english-14" }, Tiles(s));
        }
    }

    [Fact]
    public void PagingMovesThroughFortyTilesAndAFilterChangeReturnsToTheFirstPage()
    {
        using (var s = Open())
        {
            Header(s, "সব লেসন");
            Assert.Equal(40, Tiles(s).Length);
            // Previous starts disabled on the first page.
            Assert.False(Named<Button>(s, "catalog-previous").Enabled);
            Named<Button>(s, "catalog-next").PerformClick();
            // Next shows unicode lessons 41 to 80, so the all-lessons list begins with the unicode
            // course and each page holds forty tiles.
            Assert.Equal(Enumerable.Range(41, 40).Select(n => "unicode-" + n), Tiles(s));
            Named<Button>(s, "catalog-previous").PerformClick();
            Assert.Equal("unicode-1", Tiles(s)[0]);
            Named<Button>(s, "catalog-next").PerformClick();
            // Changing the chapter while on page two goes back to the first page of that chapter,
            // whose first tile is unicode-201.
            Named<ComboBox>(s, "catalog-chapter").SelectedIndex = 7;
            Assert.Equal("unicode-201", Tiles(s)[0]);
        }
    }
}
