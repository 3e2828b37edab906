/*
 * Checks the dialogs opened from links and the more menu. Each test arms App.OnDialog before the
 * click, because the click runs the dialog's modal loop and returns only once the dialog closes;
 * the timer fires inside that loop, inspects the dialog and presses its button.
 */
using System.Windows.Forms;
using Xunit;

namespace TaldeZo.Tests
{
    public class DialogTests
    {
        /// <summary>
        /// True when any control in the dialog, at any depth, is a PictureBox with an image loaded.
        /// </summary>
        private static bool HasImage(Form dlg) => App.Shows(dlg, c => c is PictureBox && ((PictureBox)c).Image != null);

        [Fact]
        public void GzhDialogShowsItsQrImageAndCaption() => App.Run(app =>
        {
            bool image = false, caption = false;
            App.OnDialog("公众号", dlg =>
            {
                image = HasImage(dlg);
                caption = App.Find(dlg, "扫码关注「十一资料站」公众号") != null;
            }, "关闭");
            app.Click("公众号");
            Assert.True(image);
            Assert.True(caption);
        });

        [Fact]
        public void QqGroupDialogShowsItsImageAndNumberAndAFailedJoinToasts() => App.Run(app =>
        {
            bool image = false, number = false;
            App.OnDialog("官方QQ群", dlg =>
            {
                image = HasImage(dlg);
                number = App.Find(dlg, "群号：1121921830") != null;
                // No system browser is installed here, so opening the join link fails.
                App.Click(App.Find(dlg, "一键加群"));
            }, "关闭");
            app.Click("官方QQ群");
            Assert.True(image);
            Assert.True(number);
            Assert.StartsWith("打开失败：", app.ToastText);
        });

        [Fact]
        public void AboutShowsTheIconVersionAndTheLastTenLogEntries() => App.Run(app =>
        {
            // These loads push the startup's core-ready entry out of the ten shown while the last
            // load stays, as the assertions below expect.
            foreach (string link in new[] { "星辰网盘", "投稿", "主站", "星辰网盘", "登录金山WPS" }) app.Click(link);
            string env = null;
            bool image = false;
            App.OnDialog("关于", dlg =>
            {
                image = HasImage(dlg);
                // Shows serves only as a search; the assignment inside the condition captures the
                // matching control's text, which is non-null for any match.
                App.Shows(dlg, c => c.Text.Contains("WebView2 版本：") && (env = c.Text) != null);
            }, "关闭");
            app.Click("关于");
            Assert.True(image);
            Assert.Contains("加载 " + App.Url("WpsUrl"), env);
            Assert.DoesNotContain("内核就绪", env);
        });

        [Fact]
        public void HelpOpensFromTheMoreMenu() => App.Run(app =>
        {
            string help = null;
            App.OnDialog("帮助", dlg => App.Shows(dlg, c => (help = c.Text).Contains("当前版本")), "确定");
            // The more button is the nav group's fourth child; its menu's first item opens help
            // and the second asks to exit.
            ContextMenuStrip menu = App.ClickForMenu(app.Nav.Controls[3]);
            menu.Items[0].PerformClick();
            App.Pump();
            Assert.Contains("当前版本：2.1", help);
        });

        [Fact]
        public void ExitAsksFirstAndClosesSavingTheSettings() => App.Run(app =>
        {
            Control more = app.Nav.Controls[3];
            App.OnDialog("退出", dlg => { }, "取消");
            App.ClickForMenu(more).Items[1].PerformClick();
            App.Pump();
            Assert.True(app.Form.Visible);

            // The change is made only in memory, so a fresh Settings reading true afterwards shows
            // that exiting saved it.
            app.Get<Settings>("_settings").NekoTheme = true;
            App.OnDialog("退出", dlg => { }, "确定");
            App.ClickForMenu(more).Items[1].PerformClick();
            App.Pump();
            Assert.True(app.Form.IsDisposed);
            Assert.True(new Settings().NekoTheme);
        });
    }
}
