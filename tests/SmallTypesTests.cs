/*
 * Tests small parts of the typing app on their own: how Studio.ResolveResumeIndex picks a
 * zero-based lesson index from a checkpoint id and the pass records, that the fixed Bengali
 * layout's own checks finish, and how a GameInput box in Bangla mode turns physical keys into
 * text. Course and Passed build the lesson arrays and result maps that the resume cases share.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// xUnit never runs tests in the same collection in parallel, so this class takes turns with the
/// other WinForms tests.
/// </summary>
[Collection("WinForms")]
public class SmallTypesTests
{
    /// <summary>
    /// Course(3) yields ids english-1 to english-3, so index i holds lesson number i + 1.
    /// </summary>
    static Lesson[] Course(int count) { return Enumerable.Range(1, count).Select(n => new Lesson { id = "english-" + n, number = n }).ToArray(); }
    static Dictionary<string, Result> Passed(params string[] ids) { return ids.ToDictionary(id => id, id => new Result { lessonId = id, passed = true }); }

    [Fact]
    public void ResumeRulesPickTheLessonToContinue()
    {
        var lessons = Course(10);
        // A checkpoint resumes on itself, or past it once finished, never beyond the last lesson.
        Assert.Equal(3, Studio.ResolveResumeIndex(lessons, Passed(), "english-4", false));
        // english-4 sits at index 3, and a finished checkpoint moves one past it to 4.
        Assert.Equal(4, Studio.ResolveResumeIndex(lessons, Passed(), "english-4", true));
        // english-10 is at index 9, the last one, so being finished cannot move it to 10.
        Assert.Equal(9, Studio.ResolveResumeIndex(lessons, Passed(), "english-10", true));
        // Without a known checkpoint: the first lesson not passed, or the last when all are.
        var records = Passed("english-1", "english-2");
        records["english-3"] = new Result { lessonId = "english-3", passed = false };
        // No lesson has the id "unknown", so the true flag moves nothing: english-1 and 2 passed,
        // english-3 failed, giving index 2.
        Assert.Equal(2, Studio.ResolveResumeIndex(lessons, records, "unknown", true));
        // All three lessons passed and there is no checkpoint, so the last index, 2, is returned.
        Assert.Equal(2, Studio.ResolveResumeIndex(Course(3), Passed("english-1", "english-2", "english-3"), null, false));
    }

    [Fact]
    public void FixedBengaliLayoutComposesLetters()
    {
        BengaliKeys.Verify();
        GameInput.VerifyFixedInput();
    }

    [Fact]
    public void FixedLayoutTypesSpaceButNotArrowKeys()
    {
        using (var box = new GameInput())
        {
            box.CreateControl(); box.BanglaMode = true;
            // Both J presses should give ক and Space a space, while Left and ShiftKey should add
            // nothing.
            foreach (Keys key in new[] { Keys.J, Keys.Space, Keys.Left, Keys.ShiftKey, Keys.J }) box.TypePhysical(key);
            Assert.Equal("ক ক", box.Text);
        }
    }
}
