using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[Collection("WinForms")]
public class LessonFlowTests
{
    static T Field<T>(Studio s, string name) { return (T)typeof(Studio).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(s); }

    // The passage colours runs of equally judged cells at once: a wrong cell between right ones, and a
    // wrong last cell, keep their own colours; untyped text keeps the plain ink.
    [Fact]
    public void TypedPassageColoursEachRightAndWrongCell()
    {
        using (var s = new Studio(true))
        {
            s.Show();
            typeof(Studio).GetMethod("Start", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(s, new object[] { 0, new Lesson { id = "runs", number = 1, title = "runs", text = "fj fj jf", target = 1, accuracy = 1 }, false, 0 });
            Field<TextBox>(s, "entry").Text = "fj xjj";
            var passage = Field<FocusPassage>(s, "passage");
            Color[] expected = { FocusPalette.Correct, FocusPalette.Correct, FocusPalette.Correct, FocusPalette.Wrong, FocusPalette.Correct, FocusPalette.Wrong, FocusPalette.Ink, FocusPalette.Ink };
            for (int i = 0; i < expected.Length; i++) { passage.Select(i, 1); Assert.Equal(expected[i], passage.SelectionColor); }
            passage.Select(3, 1); Assert.Equal(FocusPalette.Error, passage.SelectionBackColor);
            passage.Select(4, 1); Assert.Equal(FocusPalette.CorrectFill, passage.SelectionBackColor);
        }
    }
}
