/*
 * Drives the main window's browsing through the stub core, whose events fire inside each call, so
 * a Source or panel check can follow a click or key directly; Simulate* calls raise what a page,
 * download or failing browser process would.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace TaldeZo.Tests
{
    public class PageTests
    {
        [Fact]
        public void StartLoadsTheMainSiteInAVisiblePage() => App.Run(app =>
        {
            Assert.Equal(App.Url("MainUrl"), app.Core.Source);
            Assert.True(app.Get<WebView2>("_web").Visible);
            Assert.False(app.Get<Panel>("_errorPanel").Visible);
            Assert.False(app.Core.Settings.AreDevToolsEnabled);
            Control nav = app.Nav;
            // The more button must sit flush with the nav group's right edge: its Right equals the
            // group's Width.
            Assert.Equal(nav.Width, nav.Controls[3].Right);
        });

        [Fact]
        public void DrawerLinksLoadTheirAddressesWithTheProgressStripRunning() => App.Run(app =>
        {
            bool progressDuringLoad = false;
            // The flag is overwritten at each load start, so it ends up holding the strip's state
            // when the last link's load began.
            app.Core.NavigationStarting += (s, e) => progressDuringLoad = app.Get<Panel>("_progress").Visible;
            foreach (var link in new[] { ("星辰网盘", "CloudUrl"), ("投稿", "SubmitUrl"), ("登录金山WPS", "WpsUrl"), ("主站", "MainUrl") })
            {
                app.Click(link.Item1);
                Assert.Equal(App.Url(link.Item2), app.Core.Source);
            }
            Assert.True(progressDuringLoad);
            Assert.False(app.Get<Panel>("_progress").Visible);
        });

        [Fact]
        public void BackForwardAndReloadByButtonAndKey() => App.Run(app =>
        {
            app.Click("星辰网盘");
            Control nav = app.Nav;
            // Children 0 to 3 are forward, back, reload and more; history is main then cloud, so
            // back returns to main.
            App.Click(nav.Controls[1]);
            Assert.Equal(App.Url("MainUrl"), app.Core.Source);
            App.Click(nav.Controls[0]);
            Assert.Equal(App.Url("CloudUrl"), app.Core.Source);
            app.Key(Keys.Alt | Keys.Left);
            Assert.Equal(App.Url("MainUrl"), app.Core.Source);
            app.Key(Keys.Alt | Keys.Right);
            Assert.Equal(App.Url("CloudUrl"), app.Core.Source);

            int loads = 0;
            // Counting starts after the history moves, so the two loads are exactly the reload
            // button and Ctrl+R, and reloading keeps the address.
            app.Core.NavigationCompleted += (s, e) => loads++;
            App.Click(nav.Controls[2]);
            app.Key(Keys.Control | Keys.R);
            Assert.Equal(2, loads);
            Assert.Equal(App.Url("CloudUrl"), app.Core.Source);
        });

        [Fact]
        public void DrawerOpensAndClosesByMenuButtonEscAndItemClick() => App.Run(app =>
        {
            Panel drawer = app.Get<Panel>("_drawer");
            Control menu = app.Get<Panel>("_titleBar").Controls[0];
            App.Click(menu);
            App.Pump(300);
            Assert.True(drawer.Visible);
            // After 300 ms of pumping, the drawer is 300 pixels wide and the page starts where it
            // ends.
            Assert.Equal(300, drawer.Width);
            Assert.Equal(300, app.Get<WebView2>("_web").Left);
            App.Click(menu);
            App.Pump(300);
            Assert.False(drawer.Visible);

            App.Click(menu);
            App.Pump(300);
            app.Key(Keys.Escape);
            App.Pump(300);
            Assert.False(drawer.Visible);
            Assert.Equal(0, app.Get<WebView2>("_web").Left);

            App.Click(menu);
            App.Pump(300);
            app.Click("投稿");
            // Clicking a drawer link clears the open flag at once, without further pumping.
            Assert.False(app.Get<bool>("_drawerOpen"));
        });

        [Fact]
        public void PageEventsStayInTheApp() => App.Run(app =>
        {
            // A non-web scheme must be cancelled at NavigationStarting, leaving the page where it
            // was, with a toast naming the scheme.
            app.Core.Navigate("mailto:someone@example.com");
            Assert.Equal(App.Url("MainUrl"), app.Core.Source);
            Assert.Equal("已拦截外部调用：mailto", app.ToastText);

            // A new-window request must load in the same view.
            app.Core.SimulateNewWindowRequest(App.Url("CloudUrl"));
            Assert.Equal(App.Url("CloudUrl"), app.Core.Source);

            // Whatever folder is proposed, the download goes to Downloads under the user profile,
            // keeping the file name.
            string saved = app.Core.SimulateDownload(Path.Combine(Path.GetTempPath(), "notes.pdf"));
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Downloads", "notes.pdf"), saved);
            Assert.Equal("开始下载：notes.pdf", app.ToastText);
        });

        [Fact]
        public void FailuresShowTheErrorPanelAndRetryLoadsTheFailedAddress() => App.Run(app =>
        {
            Panel error = app.Get<Panel>("_errorPanel");
            // A failed load leaves Source at the main site in the stub, so Retry landing on the
            // cloud address shows the window kept the failed address itself.
            app.Core.SimulateFailedNavigation(App.Url("CloudUrl"), CoreWebView2WebErrorStatus.HostNameNotResolved);
            Assert.True(error.Visible);
            Assert.False(app.Get<WebView2>("_web").Visible);
            Assert.Equal("页面加载失败（HostNameNotResolved）", app.Get<Label>("_errorLabel").Text);
            app.Click("重新加载");
            Assert.False(error.Visible);
            Assert.Equal(App.Url("CloudUrl"), app.Core.Source);

            // A process failure shows the same panel, and Retry must bring the page back.
            app.Core.SimulateProcessFailure(CoreWebView2ProcessFailedKind.RenderProcessExited);
            Assert.True(error.Visible);
            Assert.Equal("内核进程异常：RenderProcessExited", app.Get<Label>("_errorLabel").Text);
            app.Click("重新加载");
            Assert.True(app.Get<WebView2>("_web").Visible);
        });

        [Fact]
        public void NekoSwitchInjectsTheBackgroundNowAndAfterEachLoad() => App.Run(app =>
        {
            var scripts = app.Core.ExecutedScripts;
            // Turning the theme on saves it and injects the background now, with a clear overlay
            // in light mode plus the frosted-glass and cover-image scripts.
            app.Click("猫猫主题Nachoneko");
            Assert.True(new Settings().NekoTheme);
            Assert.Equal("猫猫主题已开启", app.ToastText);
            Assert.Contains(scripts, js => js.Contains("__bgImg") && js.Contains("rgba(0,0,0,.0)"));
            Assert.Contains(scripts, js => js.Contains("__glassFrost"));
            Assert.Contains(scripts, js => js.Contains(".cover-pic img"));

            scripts.Clear();
            app.Click("深色模式");
            // In dark mode the overlay darkens, and after a page load only the background script
            // runs again.
            app.Click("星辰网盘");
            Assert.Contains(scripts, js => js.Contains("__bgImg") && js.Contains("rgba(0,0,0,.45)"));
            Assert.DoesNotContain(scripts, js => js.Contains("__glassFrost") || js.Contains(".cover-pic img"));

            app.Click("猫猫主题Nachoneko");
            Assert.Equal("猫猫主题已关闭（重新加载后完全恢复）", app.ToastText);
            scripts.Clear();
            // With the theme off, a reload must inject nothing.
            app.Key(Keys.Control | Keys.R);
            Assert.Empty(scripts);
        });

        [Fact]
        public void WithoutARuntimeThePromptComesAndTheWindowCloses()
        {
            // Set before App.Run so the window is built without a runtime; show is false so the
            // window is shown only after the prompt handler is armed.
            CoreWebView2Environment.SimulateNoRuntime(true);
            App.Run(app =>
            {
                bool prompted = false;
                App.OnDialog("缺少 WebView2 运行时", dlg => prompted = true, "No");
                app.Form.Show();
                App.Pump(500);
                Assert.True(prompted);
                Assert.True(app.Form.IsDisposed);
            }, show: false);
        }
    }
}
