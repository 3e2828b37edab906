/*
 * Checks that the dark switch recolours the title bar, window and menu at once and is saved, so a
 * newly created main window starts dark.
 */
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace TaldeZo.Tests
{
    public class ThemeTests
    {
        [Fact]
        public void DarkSwitchTurnsTheWindowDarkAndTheNextStartComesUpDark() => App.Run(app =>
        {
            Assert.Equal(Color.White, app.Form.BackColor);
            App.Click(app.Get<Panel>("_titleBar").Controls[0]);
            app.Click("深色模式");
            Assert.Equal(Color.FromArgb(28, 28, 28), app.Get<Panel>("_titleBar").BackColor);
            Assert.Equal(Color.FromArgb(68, 68, 68), app.Form.BackColor);
            Assert.False(new Settings().LightMode);
            Control more = app.Nav.Controls[3];
            ContextMenuStrip menu = App.ClickForMenu(more);
            Assert.Equal(Color.FromArgb(43, 43, 43), menu.BackColor);
            menu.Close();

            // A second MainForm built here reads the saved setting as the next start would.
            using (var restart = new MainForm())
                Assert.Equal(Color.FromArgb(68, 68, 68), restart.BackColor);
        });
    }
}
