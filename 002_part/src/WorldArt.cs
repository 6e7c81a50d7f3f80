/*
 * Loads the six background scenes from image files next to the program on first request and keeps
 * them for later calls. Cover draws an image so that it fills a rectangle. Files and Names share
 * indices, one entry per scene.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;

internal static class WorldArt
{
    public static readonly string[] Files = new string[] {
        "world-day.png", "world-dusk.png", "world-night.png", "world-river.png", "world-garden.png", "world-snow.png"
    };
    public static readonly string[] Names = new string[] {
        "মেঘের পাঠশালা", "রোদেলা অভিযাত্রা", "তারার গ্রন্থাগার", "নদীর দ্বীপ", "মেঘের বাগান", "তুষারের মানমন্দির"
    };
    private static Image[] images = new Image[Files.Length];
    /// <summary>
    /// Indices are clamped to 0–5, so -1 gives the first scene and 9 the last. A missing file gives
    /// null and is looked up again on the next call.
    /// </summary>
    public static Image Scene(int n)
    {
        n = Math.Max(0, Math.Min(5, n));
        if (images[n] == null)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Files[n]);
            if (File.Exists(path)) images[n] = Image.FromFile(path);
        }
        return images[n];
    }
    public static void Cover(Graphics g, Image im, Rectangle r)
    {
        if (im == null || r.Width < 1 || r.Height < 1) return;
        // The larger of the two ratios makes the image cover the whole rectangle, and the matching
        // centred part of the source is cropped. A 1000×500 image in a 200×200 rectangle gives
        // scale 0.4 and a 500×500 source window starting at x 250.
        float scale = Math.Max((float)r.Width / im.Width, (float)r.Height / im.Height);
        float w = r.Width / scale, h = r.Height / scale;
        g.DrawImage(im, r, new RectangleF((im.Width - w) / 2f, (im.Height - h) / 2f, w, h), GraphicsUnit.Pixel);
    }
}
