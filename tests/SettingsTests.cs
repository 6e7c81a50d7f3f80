using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[Collection("WinForms")]
public class SettingsTests
{
    [Fact] // header buttons have white captions: the theme must give them a dark hover, or the caption vanishes under the mouse
    public void HeaderButtonsKeepADarkHoverInTheLightTheme()
    {
        string theme = Ui.Theme; Ui.Theme = "light";
        try {
            using (var studio = new Studio(true))
            {
                var navigation = (Control)typeof(Studio).GetField("navigation", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(studio);
                Assert.Equal(8, navigation.Controls.Count);
                foreach (Button b in navigation.Controls.OfType<Button>()) Assert.True(b.FlatAppearance.MouseOverBackColor.GetBrightness() < .5f, b.Text);
            }
        } finally { Ui.Theme = theme; }
    }
}
