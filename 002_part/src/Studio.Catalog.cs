/*
 * Draws the lesson tiles of the catalogue that RenderLearningCatalog frames, and walks control
 * trees. The catalogue lists the lessons of courses[mode], or of both courses when all is set,
 * filtered by catalogQuery, catalogChapter and catalogStatus, 40 tiles a page at catalogPage.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

public partial class Studio : Form {
    const int CatalogPageSize = 40;

    /// <summary>Every control under root, depth first, root itself excluded.</summary>
    static IEnumerable<Control> Descendants(Control root) {
        foreach (Control child in root.Controls) { yield return child; foreach (Control inner in Descendants(child)) yield return inner; }
    }

    /// <summary>
    /// A query that is a whole number matches that lesson number, any other query matches the title
    /// or unit title. Status "passed" means a passing result, "progress" a started or attempted
    /// lesson without one, "new" neither. A changed filter goes back to the first page; body.Tag
    /// remembers the filter of the last drawing.
    /// </summary>
    void RenderCatalogContent(FlowLayoutPanel body, int width, bool all) {
        body.SuspendLayout();
        foreach (Control old in body.Controls.Cast<Control>().ToArray()) old.Dispose();
        string query = (catalogQuery ?? "").Trim(); int number; bool byNumber = int.TryParse(query, out number);
        int chapter = Math.Max(0, Math.Min(ChapterStarts.Length, catalogChapter));
        HashSet<string> started, completed = CompletedLessonIds(results, History(), ReadLearning(), out started);
        HashSet<string> bookmarks = catalogStatus == "bookmarks" ? ReadBookmarks() : null;
        Func<Lesson, bool> passed = l => results.ContainsKey(l.id) && results[l.id] != null && results[l.id].passed;
        var matches = (all ? new[] { "unicode", "english" } : new[] { mode }).SelectMany(language => courses[language].Select((lesson, i) => new { language, lesson, i }))
            .Where(x => chapter == 0 || x.i >= ChapterStarts[chapter - 1] && x.i < ChapterEnds[chapter - 1])
            .Where(x => query.Length == 0 || (byNumber ? x.lesson.number == number : new[] { x.lesson.title, x.lesson.unitTitle, Ui.Text(x.lesson.title), Ui.Text(x.lesson.unitTitle) }.Any(text => (text ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)))
            .Where(x => catalogStatus == "passed" ? passed(x.lesson) : catalogStatus == "progress" ? !passed(x.lesson) && (completed.Contains(x.lesson.id) || started.Contains(x.lesson.id)) : catalogStatus == "new" ? !completed.Contains(x.lesson.id) && !started.Contains(x.lesson.id) : catalogStatus != "bookmarks" || bookmarks.Contains(x.lesson.id))
            .ToList();
        string filter = (all ? "all" : mode) + "|" + query + "|" + chapter + "|" + catalogStatus;
        if (body.Tag != null && (string)body.Tag != filter) catalogPage = 0;
        body.Tag = filter;
        int pages = Math.Max(1, (matches.Count + CatalogPageSize - 1) / CatalogPageSize); catalogPage = Math.Max(0, Math.Min(pages - 1, catalogPage));
        if (matches.Count == 0) body.Controls.Add(Label(LX("এই খোঁজে বা বাছাইয়ে কোনো লেসন নেই।", "No lesson matches this search or filter."), 12, muted));
        var tiles = new FlowLayoutPanel { Width = width, WrapContents = true };
        foreach (var x in matches.Skip(catalogPage * CatalogPageSize).Take(CatalogPageSize)) {
            string language = x.language; int index = x.i; Result result; bool done = results.TryGetValue(x.lesson.id, out result) && result != null;
            var tile = new CourseTile(x.lesson.number, x.lesson.title, all ? (language == "unicode" ? "বাংলা" : "English") : "", done, done ? result.stars : 0, () => { mode = language; Start(index); }) { Tag = language + "-" + x.lesson.number };
            if (all) tile.AccessibleName = (language == "unicode" ? "বাংলা" : "English") + " লেসন " + x.lesson.number + " · " + x.lesson.title;
            tiles.Controls.Add(tile);
        }
        // Tiles are 128 px wide with their margins and zig-zag by 10 px, so each line takes the tile
        // height plus 14.
        int columns = Math.Max(1, width / 128);
        if (tiles.Controls.Count > 0) { tiles.Height = (tiles.Controls.Count + columns - 1) / columns * (tiles.Controls[0].Height + 14); body.Controls.Add(tiles); }
        if (pages > 1) {
            var pager = new FlowLayoutPanel { Width = width, Height = 48, WrapContents = false };
            Action<int> turn = step => { catalogPage += step; RenderCatalogContent(body, width, all); content.AutoScrollPosition = new Point(0, content.PointToClient(body.PointToScreen(Point.Empty)).Y - content.AutoScrollPosition.Y); };
            var previousPage = Button(LX("← আগের পাতা", "← Previous page"), () => turn(-1), 170); previousPage.Name = "catalog-previous"; previousPage.Enabled = catalogPage > 0; pager.Controls.Add(previousPage);
            pager.Controls.Add(Label(LX("পাতা ", "Page ") + (catalogPage + 1) + " / " + pages + " · " + matches.Count + LX(" লেসন", " lessons"), 12, muted));
            var nextPage = Button(LX("পরের পাতা →", "Next page →"), () => turn(1), 170); nextPage.Name = "catalog-next"; nextPage.Enabled = catalogPage < pages - 1; pager.Controls.Add(nextPage);
            body.Controls.Add(pager);
        }
        body.ResumeLayout();
        NativeTheme.Refresh(body);
    }
}
