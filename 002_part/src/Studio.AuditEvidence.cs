/*
 * Gathers evidence for self-audits of the studio window. It picks a report folder, hashes the
 * saved user data files, saves PNG screenshots of a form, resizes the client area and checks that
 * the size took effect, and finds lesson tiles, named buttons and controls that spill outside an
 * ancestor. The helpers are static and share no state, and screenshots pump first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;


public partial class Studio : Form {
    /// <summary>
    /// Returns a work subfolder next to a PROJECT_MEMORY.md marker found in the current directory
    /// or in parent.Parent. Otherwise it returns audit-reports under the application base
    /// directory.
    /// </summary>
    private static string AuditFolder() {
        string currentDirectory = Environment.CurrentDirectory;
        if (File.Exists(Path.Combine(currentDirectory, "PROJECT_MEMORY.md")))
            return Path.Combine(currentDirectory, "work", "audit-2026-10-27");
        DirectoryInfo parent = Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory);
        if (parent != null && parent.Parent != null && File.Exists(Path.Combine(parent.Parent.FullName, "PROJECT_MEMORY.md")))
            return Path.Combine(parent.Parent.FullName, "work", "audit-2026-10-27");
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "audit-reports");
    }

    /// <summary>
    /// Every one of the five names always gets an entry: "absent" for a missing file, otherwise the
    /// uppercase hex SHA-256 of its bytes with dashes removed.
    /// </summary>
    private static Dictionary<string, string> AuditDataHashes() {
        Dictionary<string, string> result = new Dictionary<string, string>();
        foreach (string name in new[] { "progress.json", "practice-history.json", "settings.json", "lesson-view.json", "learning-profile.json" }) {
            string path = Path.Combine(UserDataDirectory, name);
            if (!File.Exists(path)) {
                result[name] = "absent";
                continue;
            }
            using (SHA256 sha = SHA256.Create())
                result[name] = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "");
        }
        return result;
    }

    private static void AuditSnapshot(Form form, string file, RichTextBox text = null) {
        AuditPump(25);
        // The bitmap uses the form's outer size, so borders are captured. An optional RichTextBox
        // is then drawn onto the same bitmap.
        using (Bitmap bitmap = new Bitmap(form.Width, form.Height)) {
            form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
            if (text != null) ReadingViewport.RenderText(text, bitmap, form);
            bitmap.Save(file, ImageFormat.Png);
        }
    }

    private static CourseTile[] AuditLessonTiles(Studio form) {
        // Only tiles whose Tag is a string count as lesson tiles.
        return Descendants(form.content).OfType<CourseTile>().Where(tile => tile.Tag is string).ToArray();
    }

    private static void AuditViewport(Studio form, Size size) {
        // The form is restored to Normal before ClientSize is set, and AuditRequire fails if the
        // requested size did not hold.
        form.WindowState = FormWindowState.Normal;
        form.ClientSize = size;
        form.PerformLayout();
        AuditPump(50);
        AuditRequire(form.ClientSize.Width == size.Width && form.ClientSize.Height == size.Height,
            "Native viewport was not actually set to " + size);
    }

    private static Button AuditButton(Control parent, string name) {
        // Single throws when no button, or more than one, has the name.
        return Descendants(parent).OfType<Button>().Single(button => button.Name == name);
    }

    private static bool AuditInside(Control child, Control ancestor) {
        // Maps the child's client rectangle through screen coordinates into the ancestor's. A
        // 2-pixel overflow is allowed on the right and bottom, but none on the left and top. For
        // an ancestor 800 wide, Right 802 passes and 803 fails.
        Rectangle bounds = ancestor.RectangleToClient(child.RectangleToScreen(child.ClientRectangle));
        return bounds.Width > 0 && bounds.Height > 0
               && bounds.Left >= 0 && bounds.Top >= 0
               && bounds.Right <= ancestor.ClientSize.Width + 2
               && bounds.Bottom <= ancestor.ClientSize.Height + 2;
    }
}
