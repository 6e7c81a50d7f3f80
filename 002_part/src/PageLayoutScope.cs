/*
 * Suspends layout on a scroll host and the page inside it for the length of a using block, so
 * controls can be rebuilt without repeated relayouts. Dispose resumes the inner page before the
 * host, scrolls back to the top, forces one layout pass and repaints the host with its children.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

internal sealed class PageLayoutScope : IDisposable
{
    private readonly Panel host;
    private readonly Control page;
    public PageLayoutScope(Panel content, Control stack)
    {
        host = content;
        page = stack;
        host.SuspendLayout();
        page.SuspendLayout();
    }
    public void Dispose()
    {
        page.ResumeLayout(true);
        host.ResumeLayout(true);
        host.AutoScrollPosition = Point.Empty;
        page.PerformLayout();
        host.Invalidate(true);
    }
}
