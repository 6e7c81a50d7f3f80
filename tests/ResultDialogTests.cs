/*
 * Tests LessonResultView, the dialog shown after a finished lesson. One test runs it end to end
 * through Studio's demo path; the others feed key messages straight to PreFilterMessage. In the
 * end-to-end test an Application.Idle handler clicks the dialog's next button and then reads
 * Studio's current lesson. It closes every form once a later lesson opens or 20 seconds pass.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class ResultDialogTests
{
    static object Field(object owner, string name) => owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

    // The --demo-typing-result path finishes lesson 1 and shows its result (OnShown reads Enter through user32);
    // the dialog's "next" must then open lesson 2.
    [Fact]
    public void FinishedLessonShowsResultAndNextOpensNextLesson()
    {
        bool shown = false; int after = 0; Exception failure = null; var clock = Stopwatch.StartNew();
        // Closes forms newest first, from an array copy, because closing a form changes OpenForms.
        Action closeAll = () => { foreach (var form in Application.OpenForms.Cast<Form>().Reverse().ToArray()) form.Close(); };
        EventHandler idle = (s, e) => {
            var view = Application.OpenForms.OfType<LessonResultView>().FirstOrDefault(v => v.Visible);
            var studio = Application.OpenForms.OfType<Studio>().FirstOrDefault();
            if (view != null) { shown = true; ((Button)view.Controls.Find("result-next", true)[0]).PerformClick(); }
            else if (shown && studio != null) after = ((Lesson)Field(studio, "current")).number;
            if (after > 1 || clock.Elapsed.TotalSeconds > 20) closeAll();
        };
        // Only the first UI-thread exception is kept, and closing all forms ends the run so the
        // test fails instead of hanging.
        ThreadExceptionEventHandler thrown = (s, e) => { failure = failure ?? e.Exception; closeAll(); };
        Application.Idle += idle; Application.ThreadException += thrown;
        // The call returns only once its forms have closed, so the assertions below see the final
        // state.
        try { typeof(Studio).GetMethod("DemoTypingResult", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null); }
        finally { Application.Idle -= idle; Application.ThreadException -= thrown; }
        Assert.Null(failure);
        Assert.True(shown, "No result dialog after a finished lesson");
        Assert.Equal(2, after);
    }

    static LessonResultView ShownView()
    {
        var view = new LessonResultView(30, 97, 4, 1, 60, "", false);
        view.Show(); view.Activate(); Application.DoEvents();
        return view;
    }

    static bool Key(LessonResultView view, int message, long lParam)
    {
        // wParam 0x0D is the Enter key. lParam carries the repeat count in its low bits, bit 30
        // the previous key state and bit 31 the transition.
        var m = Message.Create(view.Handle, message, (IntPtr)0x0D, (IntPtr)lParam);
        return view.PreFilterMessage(ref m);
    }

    // A fresh Enter press and release chooses "next" and closes the dialog.
    [Fact]
    public void FreshEnterPressAndReleaseChoosesNext()
    {
        using (var view = ShownView())
        {
            // 0x100 is WM_KEYDOWN with bit 30 clear, a fresh press. 0x101 is WM_KEYUP with bits 30
            // and 31 set. Both messages are consumed.
            Assert.True(Key(view, 0x100, 1) && Key(view, 0x101, 1 | 3L << 30));
            Assert.Equal("next", view.Choice);
            Assert.False(view.Visible);
        }
    }

    // An Enter already down (previous-state bit 30 set) is swallowed but its release chooses nothing.
    [Fact]
    public void EnterHeldFromBeforeDoesNotChooseNext()
    {
        using (var view = ShownView())
        {
            Assert.True(Key(view, 0x100, 1 | 1L << 30) && Key(view, 0x101, 1 | 3L << 30));
            // Choice stays back and the dialog remains open.
            Assert.Equal("back", view.Choice);
            Assert.True(view.Visible);
        }
    }
}
