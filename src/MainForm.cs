/*
 * Hosts a single Edge WebView2 page inside a hand-laid-out WinForms window: a title bar of glyph
 * buttons, a two-pixel progress strip, and a body that holds the browser, a slide-in menu drawer
 * and an error panel. OnShown checks for the WebView2 runtime, creates an environment with a
 * per-user data folder, attaches navigation, download and crash handlers, and only then navigates,
 * setting _ready so later code may touch the page. Navigation events drive the progress strip, the
 * error panel and _currentUrl, which Recover and the background-image theme reuse. The dark and
 * background switches in the drawer write through to Settings and restyle controls, while modal
 * dialogs, a context menu and a timed toast window cover help, about, images and exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TaldeZo
{
    /// <summary>
    /// 十一资料站APP · 原生兼容模式主窗口。
    /// 顶部操作栏 + 左侧跳转菜单 + 单个 Edge WebView2 页面区。
    ///
    /// WebView2 成功的关键：先确认运行时 → CreateAsync(null, 用户目录) →
    /// EnsureCoreWebView2Async(env) → 挂事件 → Navigate。
    /// </summary>
    internal sealed class MainForm : Form
    {
        // —— 常量 ——
        private static readonly Color Accent = Color.FromArgb(0x1B, 0x92, 0xF3);
        /// <summary>
        /// Start page loaded once the core is ready, the drawer's first item, and the fallback
        /// Recover uses when _currentUrl is empty.
        /// </summary>
        private const string MainUrl = "https://www.kdocs.cn/l/cjbCvO0AMzm0";
        /// <summary>
        /// Drawer targets; each is opened in the same WebView through LoadUrl.
        /// </summary>
        private const string CloudUrl = "https://star.syvalio.top/";
        private const string SubmitUrl = "https://11star.syvalio.top/%E3%80%90%E6%8A%95%E7%A8%BF%E5%88%B0%E9%93%BE%E6%8E%A52%E3%80%91";
        private const string WpsUrl = "https://account.wps.cn/v1/mobilelogin";
        /// <summary>
        /// Shown as text in the group dialog; the join link below is handed to the system's default
        /// handler by the join button.
        /// </summary>
        private const string QqGroupNumber = "1121921830";
        private const string QqJoinUrl =
            "https://qun.qq.com/universal-share/share?ac=1&authKey=VJ%2FvPIFJgSAGKd4FV3ATNHfq6HatUPc16GAYqYtfbS0NDH5kwtJwldjjDhsUAf45&busi_data=eyJncm91cENvZGUiOiIxMTIxOTIxODMwIiwidG9rZW4iOiJIbHNPUlNIZUE0Q3IzaXJxT2lwaHpiNjN2UWhnVk1KUXpvMGN5V1RSTm9NZXgrSGdWMDR3TW1GTnRsNkQ2aXNKIiwidWluIjoiMTIxNDkyMjYyMyJ9&data=2HuItqR8GavP2WVuhSDakl4nGnBaI6qlA-Vf9mVR89lO51NJgUOov3plK8WbNzHVja63PxZv-7pjIFRoCx26ig&svctype=4&tempid=h5_group_info";
        /// <summary>
        /// Background image injected by ApplyNekoThemeAsync behind each page; NekoHomeImage
        /// replaces cover images only on pages whose URL contains the host checked there.
        /// </summary>
        private const string NekoBgImage =
            "https://files.example:43111/d/%E5%85%B6%E4%BB%96/resource/icon/bg0.jpg?sign=SIGN_PLACEHOLDER";
        private const string NekoHomeImage =
            "https://files.example:43111/p/%E5%85%B6%E4%BB%96/resource/icon/home_site.jpg?sign=SIGN_PLACEHOLDER";
        /// <summary>
        /// Open width the drawer animates toward; rows and dividers are two pixels narrower so they
        /// fit inside it.
        /// </summary>
        private const int DrawerWidth = 300;
        /// <summary>
        /// Height of the top bar; the progress strip sits directly under it and the body starts two
        /// pixels lower.
        /// </summary>
        private const int TitleBarHeight = 48;

        // —— UI ——
        private Panel _titleBar;
        private Label _titleLabel;
        /// <summary>
        /// Strip holding one moving bar as Controls[0]; ShowProgress and ProgressTick reach the bar
        /// only through that index.
        /// </summary>
        private Panel _progress;
        private Panel _body;
        private Panel _drawer;
        private Panel _errorPanel;
        private Label _errorLabel;
        /// <summary>
        /// Read at event time by drawer row hovers and by ApplyTheme, ShowMoreMenu and
        /// ApplyNekoThemeAsync.
        /// </summary>
        private bool _dark;
        private bool _neko;
        /// <summary>
        /// Set only after OnShown has created and wired the core; ApplyNekoThemeAsync does nothing
        /// until then.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// _drawerOpen is the intended state and flips at once, while _drawer.Width catches up tick
        /// by tick toward _drawerTarget, which is 0 or DrawerWidth.
        /// </summary>
        private bool _drawerOpen;
        private int _drawerTarget;
        /// <summary>
        /// The toast currently on screen, or null; Toast closes it before showing the next.
        /// </summary>
        private Form _toast;

        /// <summary>
        /// Win32 calls used by ForceRepaint to mark the whole window dirty and paint it
        /// synchronously.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "InvalidateRect")]
        private static extern bool InvalidateRect(IntPtr hWnd, IntPtr lpRect, bool bErase);

        [DllImport("user32.dll", EntryPoint = "UpdateWindow")]
        private static extern bool UpdateWindow(IntPtr hWnd);

        // 强制整窗重绘，避免页面区残留旧画面
        private void ForceRepaint()
        {
            try
            {
                // A null rectangle invalidates the entire client area with erase, and UpdateWindow
                // sends the paint immediately instead of leaving it in the message queue; any
                // failure is swallowed.
                InvalidateRect(Handle, IntPtr.Zero, true);
                UpdateWindow(Handle);
            }
            catch { }
        }

        // 诊断记录：仅保留最近 10 条，在“关于”里显示
        private void Log(string message)
        {
            try
            {
                // Each entry is stamped with local time; when an eleventh arrives, the oldest at
                // index 0 is dropped, so the list holds at most ten in arrival order.
                _diag.Add(DateTime.Now.ToString("HH:mm:ss") + " " + message);
                if (_diag.Count > 10) _diag.RemoveAt(0);
            }
            catch { }
        }

        /// <summary>
        /// The control exists from construction, but its CoreWebView2 stays null until OnShown
        /// finishes EnsureCoreWebView2Async; callers before that rely on ?. or a try block.
        /// </summary>
        private readonly WebView2 _web = new WebView2();
        /// <summary>
        /// All three are WinForms timers, so their Tick handlers run on the UI thread and can touch
        /// controls directly.
        /// </summary>
        private readonly Timer _drawerTimer = new Timer();
        private readonly Timer _toastTimer = new Timer();
        private readonly Timer _progressTimer = new Timer();
        private readonly Settings _settings = new Settings();
        /// <summary>
        /// Last URL the page was sent to or reached; updated on navigation start, in LoadUrl and
        /// from Source after success, and reused by Recover and the theme's URL check.
        /// </summary>
        private string _currentUrl = MainUrl;
        private string _lastError = "";
        /// <summary>
        /// Rolling diagnostic lines filled by Log and printed in the About dialog.
        /// </summary>
        private readonly List<string> _diag = new List<string>();

        public MainForm()
        {
            Text = "十一资料站APP 兼容模式";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1280, 752);
            MinimumSize = new Size(960, 640);
            Font = new Font("Microsoft YaHei UI", 9F);
            BackColor = Color.White;
            // Both flags are read before BuildUi because DrawerSwitch uses them for the initial
            // check marks, and ApplyTheme can only run after BuildUi has created the controls it
            // colours.
            _dark = !_settings.LightMode;   // 标准版写入的偏好同步过来，重启后与标准版一致
            _neko = _settings.NekoTheme;
            // A failed icon extraction leaves the default form icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            BuildUi();
            ApplyTheme();
            // WebView2 setup waits for Shown, so it starts once the window is displayed; settings
            // are saved again whenever the form closes.
            Shown += OnShown;
            FormClosing += (s, e) => _settings.Save();
        }

        // —— 界面搭建 ——
        private void BuildUi()
        {
            // 顶部操作栏
            _titleBar = new Panel { BackColor = Color.White };
            // Title bar children are added in a fixed order (menu button, title label, nav strip)
            // because LayoutAll fetches them by index 0 and 2.
            var menuBtn = MakeGlyphButton("\uE700", "菜单");
            menuBtn.Click += (s, e) => ToggleDrawer();
            _titleBar.Controls.Add(menuBtn);

            _titleLabel = new Label
            {
                Text = "十一资料站APP · 兼容模式", TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Microsoft YaHei UI", 11F), BackColor = Color.Transparent,
            };
            _titleBar.Controls.Add(_titleLabel);

            var nav = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
                BackColor = Color.Transparent,
            };
            // Buttons join the nav strip in this order and LayoutAll puts child i at x = i*46, so
            // forward sits leftmost.
            var fwd = MakeGlyphButton("\uE72A", "前进");
            var back = MakeGlyphButton("\uE72B", "后退");
            var reload = MakeGlyphButton("\uE72C", "刷新页面");
            var more = MakeGlyphButton("\uE712", "更多");
            // Each action is a no-op while the core is still null and swallows exceptions from the
            // core.
            fwd.Click += (s, e) => { try { _web.CoreWebView2?.GoForward(); } catch { } };
            back.Click += (s, e) => { try { _web.CoreWebView2?.GoBack(); } catch { } };
            reload.Click += (s, e) => { try { _web.CoreWebView2?.Reload(); } catch { } };
            more.Click += (s, e) => ShowMoreMenu(more);
            nav.Controls.Add(fwd); nav.Controls.Add(back); nav.Controls.Add(reload); nav.Controls.Add(more);
            _titleBar.Controls.Add(nav);

            // 进度条
            _progress = new Panel { BackColor = Color.Transparent, Visible = false };
            // This single bar becomes _progress.Controls[0].
            _progress.Controls.Add(new Panel { BackColor = Accent, Width = 40, Height = 2 });

            // 内容
            _body = new Panel { BackColor = Color.White };
            // The page stays hidden until HideError runs at the end of a successful init, so only
            // the empty body shows before then.
            _web.Visible = false;
            _body.Controls.Add(_web);

            // 侧栏
            _drawer = new Panel { Width = 0, Visible = false, BackColor = Color.White };
            // The drawer is a sibling of the browser inside _body; it starts hidden at width 0,
            // and while it is visible LayoutAll shifts the browser right by its width, so the page
            // is pushed aside rather than covered.
            _body.Controls.Add(_drawer);

            // 错误面板
            _errorPanel = new Panel { Visible = false, BackColor = Color.White };
            var ecol = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false,
                Left = 40, Top = 40,
            };
            _errorLabel = new Label { Text = "页面加载失败", AutoSize = true,
                Font = new Font("Microsoft YaHei UI", 12F), Margin = new Padding(0, 0, 0, 8) };
            var retry = new Button { Text = "重新加载", AutoSize = true,
                Padding = new Padding(12, 4, 12, 4), FlatStyle = FlatStyle.System,
                Margin = new Padding(0, 8, 0, 0) };
            retry.Click += (s, e) => Recover();
            ecol.Controls.Add(_errorLabel); ecol.Controls.Add(retry);
            _errorPanel.Controls.Add(ecol);
            // The error panel spans the whole body and ShowError brings it to the front, covering
            // both page and drawer.
            _body.Controls.Add(_errorPanel);

            BuildDrawerContent();

            // None of the three top-level parts is docked; LayoutAll sets their bounds explicitly,
            // so the add order here only affects z-order.
            Controls.Add(_progress);
            Controls.Add(_body);
            Controls.Add(_titleBar);

            // 15 ms drawer steps, 120 ms progress steps, and a 1600 ms toast lifetime whose timer
            // stops itself after one tick.
            _drawerTimer.Interval = 15;
            _drawerTimer.Tick += DrawerTick;
            _progressTimer.Interval = 120;
            _progressTimer.Tick += ProgressTick;
            _toastTimer.Interval = 1600;
            _toastTimer.Tick += (s, e) => { _toastTimer.Stop(); HideToast(); };

            // KeyPreview lets the form's KeyDown see keys before the focused child control does.
            KeyPreview = true;
            KeyDown += OnKeyDown;

            // Layout runs on every resize and once now, so all controls have bounds before the
            // first show.
            Resize += (s, e) => LayoutAll();
            LayoutAll();
        }

        private void LayoutAll()
        {
            int cw = ClientSize.Width, ch = ClientSize.Height;
            // An empty client area, as when minimized, skips layout and leaves bounds at their
            // last values.
            if (cw <= 0 || ch <= 0) return;

            _titleBar.SetBounds(0, 0, cw, TitleBarHeight);
            _progress.SetBounds(0, TitleBarHeight, cw, 2);
            // Example for a 1280x752 client: title bar 1280x48, progress strip at y=48, body from
            // y=50 with height 752-48-2 = 702.
            _body.SetBounds(0, TitleBarHeight + 2, cw, Math.Max(0, ch - TitleBarHeight - 2));

            // —— 操作栏布局：菜单 | 标题 | 控制按钮 ——
            Control menuBtn = _titleBar.Controls[0];
            menuBtn.SetBounds(2, 3, 46, 42);
            Control nav = _titleBar.Controls[2];
            // Four 46-pixel slots: at width 1280 the strip starts at x = 1280-184-4 = 1092, and
            // the title label then spans 1280-46-184-24 = 1026 pixels from x=54.
            int navW = 4 * 46;
            nav.SetBounds(cw - navW - 4, 6, navW, 34);
            for (int i = 0; i < nav.Controls.Count; i++) nav.Controls[i].SetBounds(i * 46, 0, 46, 30);

            // 标题栏
            _titleLabel.SetBounds(54, 0, Math.Max(0, cw - 46 - navW - 24), TitleBarHeight);

            // —— 页面区 ——
            int left = _drawer.Visible ? _drawer.Width : 0;
            // The drawer always fills the body height; only DrawerTick changes its width, and here
            // the browser's left edge follows it, or 0 while hidden.
            _drawer.SetBounds(0, 0, _drawer.Width, _body.Height);
            _web.SetBounds(left, 0, Math.Max(0, _body.Width - left), _body.Height);

            _errorPanel.SetBounds(0, 0, _body.Width, _body.Height);
            // The error column is centred in the panel, clamped to 0 so it stays on-screen when
            // the panel is smaller than the column.
            if (_errorPanel.Controls.Count > 0)
            {
                Control ecol = _errorPanel.Controls[0];
                ecol.Left = Math.Max(0, (_errorPanel.Width - ecol.Width) / 2);
                ecol.Top = Math.Max(0, (_errorPanel.Height - ecol.Height) / 2);
            }
        }

        /// <summary>
        /// Makes a borderless title-bar button whose text is an icon-font glyph and whose tooltip
        /// carries the label; ApplyTheme recolours these buttons later.
        /// </summary>
        private Button MakeGlyphButton(string glyph, string tip)
        {
            var btn = new Button
            {
                Text = glyph, Font = new Font("Segoe MDL2 Assets", 12F),
                FlatStyle = FlatStyle.Flat, TabStop = false,
                TextAlign = ContentAlignment.MiddleCenter,
                // No margin, so the nav strip lays its buttons out in the 46px slots of LayoutAll.
                Margin = new Padding(0),
            };
            btn.FlatAppearance.BorderSize = 0;
            btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(230, 230, 230);
            var tt = new ToolTip();
            tt.SetToolTip(btn, tip);
            return btn;
        }

        // —— 侧栏 ——
        private void BuildDrawerContent()
        {
            // 边栏标题
            var header = new Panel
            {
                Dock = DockStyle.Top, Height = 132, BackColor = Accent,
            };
            var title = new Label
            {
                Text = "跳转入口", ForeColor = Color.White,
                Font = new Font("Microsoft YaHei UI", 12F), AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
            };
            var subtitle = new Label
            {
                Text = "Develop by WELRARIO Tech & Syvalio Studio\r\n快速跳转到项目的指定链接",
                ForeColor = Color.FromArgb(235, 255, 255, 255),
                Font = new Font("Microsoft YaHei UI", 8F), AutoSize = false,
                TextAlign = ContentAlignment.TopLeft,
            };
            header.Controls.Add(title);
            header.Controls.Add(subtitle);
            // Labels are anchored to the header's bottom edge on every resize: title at height-84
            // and subtitle at height-52, which is y=48 and y=80 for the 132-pixel header.
            header.Resize += (s, e) =>
            {
                title.SetBounds(16, header.Height - 84, header.Width - 32, 30);
                subtitle.SetBounds(16, header.Height - 52, header.Width - 32, 40);
            };

            var list = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
                WrapContents = false, AutoScroll = true, Padding = new Padding(0, 4, 0, 12),
            };
            // Each item closes the drawer, then runs its action; URL items go through LoadUrl, so
            // before the core is ready they end in the error panel.
            list.Controls.Add(DrawerItem("\uE80F", "主站", () => LoadUrl(MainUrl)));
            list.Controls.Add(DrawerDivider());
            list.Controls.Add(DrawerItem("\uE774", "星辰网盘", () => LoadUrl(CloudUrl)));
            list.Controls.Add(DrawerItem("\uE715", "投稿", () => LoadUrl(SubmitUrl)));
            list.Controls.Add(DrawerDivider());
            list.Controls.Add(DrawerItem("\uE716", "公众号", ShowGzh));
            list.Controls.Add(DrawerItem("\uE716", "官方QQ群", ShowQqGroup));
            list.Controls.Add(DrawerDivider());
            list.Controls.Add(DrawerItem("\uE77B", "登录金山WPS", () => LoadUrl(WpsUrl)));
            list.Controls.Add(DrawerDivider());
            // Switch rows are seeded from the flags the constructor read from settings.
            list.Controls.Add(DrawerSwitch("\uE708", "深色模式", _dark, ToggleDark));
            list.Controls.Add(DrawerSwitch("\uE8B8", "猫猫主题Nachoneko", _neko, ToggleNeko));
            list.Controls.Add(DrawerDivider());
            list.Controls.Add(DrawerItem("\uE946", "关于", ShowAbout));

            _drawer.Controls.Add(list);
            _drawer.Controls.Add(header);
            // Docking is laid out from the back of the z-order, so the Top header behind takes its
            // strip first and the Fill list kept in front gets the rest.
            list.BringToFront();
        }

        /// <summary>
        /// Builds a 42-pixel clickable row; its height and two-label shape are what
        /// RestyleDrawerRows uses to find it later.
        /// </summary>
        private Control DrawerItem(string glyph, string text, Action onClick)
        {
            var row = new Panel { Height = 42, Width = DrawerWidth - 2, BackColor = Color.Transparent,
                Margin = new Padding(0), Cursor = Cursors.Hand };
            var icon = new Label { Text = glyph, Font = new Font("Segoe MDL2 Assets", 11F),
                ForeColor = Color.FromArgb(117, 117, 117), AutoSize = false,
                Bounds = new Rectangle(18, 0, 26, 42), TextAlign = ContentAlignment.MiddleLeft };
            var lbl = new Label { Text = text, AutoSize = false, Bounds = new Rectangle(50, 0, 234, 42),
                TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(66, 66, 66) };
            row.Controls.Add(icon); row.Controls.Add(lbl);
            // The click closes the drawer and posts onClick with BeginInvoke, so a dialog or
            // navigation starts after this click handler returns instead of inside it.
            EventHandler hit = (s, e) => { CloseDrawer(); BeginInvoke(new Action(onClick)); };
            row.Click += hit; icon.Click += hit; lbl.Click += hit;
            // Hover colour reads _dark when the event fires, so it follows theme changes without
            // rebuilding rows; leaving resets to transparent.
            row.MouseEnter += (s, e) => row.BackColor = _dark ? Color.FromArgb(60, 60, 60) : Color.FromArgb(240, 240, 240);
            row.MouseLeave += (s, e) => row.BackColor = Color.Transparent;
            return row;
        }

        /// <summary>
        /// The on/off state lives only in the check label's text: the check glyph means on, an
        /// empty string means off.
        /// </summary>
        private Control DrawerSwitch(string glyph, string text, bool value, Action<bool> onChanged)
        {
            var row = new Panel { Height = 42, Width = DrawerWidth - 2, BackColor = Color.Transparent, Cursor = Cursors.Hand };
            var icon = new Label { Text = glyph, Font = new Font("Segoe MDL2 Assets", 11F),
                ForeColor = Color.FromArgb(117, 117, 117), AutoSize = false,
                Bounds = new Rectangle(18, 0, 26, 42), TextAlign = ContentAlignment.MiddleLeft };
            var lbl = new Label { Text = text, AutoSize = false, Bounds = new Rectangle(50, 0, 200, 42),
                TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(66, 66, 66) };
            // Named "check" so RestyleDrawerRows leaves its accent colour alone.
            var check = new Label { Text = value ? "\uE73E" : "", Font = new Font("Segoe MDL2 Assets", 11F),
                ForeColor = Accent, AutoSize = false, Bounds = new Rectangle(252, 0, 24, 42),
                TextAlign = ContentAlignment.MiddleLeft, Name = "check" };
            row.Controls.Add(icon); row.Controls.Add(lbl); row.Controls.Add(check);
            // A click anywhere in the row flips the glyph first, then reports the new value; an
            // empty check becomes the glyph and onChanged(true) runs.
            EventHandler hit = (s, e) =>
            {
                bool on = check.Text.Length == 0;
                check.Text = on ? "\uE73E" : "";
                onChanged(on);
            };
            row.Click += hit; icon.Click += hit; lbl.Click += hit; check.Click += hit;
            row.MouseEnter += (s, e) => row.BackColor = _dark ? Color.FromArgb(60, 60, 60) : Color.FromArgb(240, 240, 240);
            row.MouseLeave += (s, e) => row.BackColor = Color.Transparent;
            return row;
        }

        /// <summary>
        /// The 1-pixel height is how RestyleDrawerRows recognises dividers.
        /// </summary>
        private Control DrawerDivider()
        {
            return new Panel { Height = 1, Width = DrawerWidth - 2,
                BackColor = Color.FromArgb(230, 230, 230), Margin = new Padding(0, 2, 0, 2) };
        }

        // —— 内核初始化 ——
        private async void OnShown(object sender, EventArgs e)
        {
            // Exceptions from environment creation or core setup land in the outer catch and go to
            // the error panel, since this async void handler has no caller to receive them.
            try
            {
                // 先确认 WebView2 运行时；未安装则引导用户去下载
                bool hasRuntime;
                try
                {
                    // An empty or throwing version query counts as no runtime.
                    string ver = CoreWebView2Environment.GetAvailableBrowserVersionString();
                    hasRuntime = !string.IsNullOrEmpty(ver);
                }
                catch { hasRuntime = false; }

                // Without a runtime the user may open the download page, and the form closes
                // either way before any navigation.
                if (!hasRuntime)
                {
                    var res = MessageBox.Show(
                        "本程序需要 Microsoft Edge WebView2 运行时才能显示网页。\r\n" +
                        "您的设备尚未安装或版本不可用，是否现在打开官方下载页面？",
                        "缺少 WebView2 运行时", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
                    if (res == DialogResult.Yes)
                    {
                        try
                        {
                            Process.Start(new ProcessStartInfo(
                                "https://go.microsoft.com/fwlink/p/?LinkId=2124703") { UseShellExecute = true });
                        }
                        catch { }
                    }
                    Close();
                    return;
                }

                // Browser profile data goes in a per-user folder under LocalApplicationData,
                // created before the environment needs it.
                string userData = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "十一资料站APP_兼容模式", "EBWebView");
                Directory.CreateDirectory(userData);

                // —— 核心：先建环境，再把环境喂给 WebView2 ——
                var env = await CoreWebView2Environment.CreateAsync(null, userData, null);
                // The environment is passed in so the core uses the folder above; CoreWebView2 is
                // non-null only after this await.
                await _web.EnsureCoreWebView2Async(env);
                CoreWebView2 core = _web.CoreWebView2;
                // Context menus, status bar and developer tools are turned off before any page
                // loads.
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.AreDevToolsEnabled = false;
                // Handlers are attached before the first Navigate so the first load already gets
                // progress, error and theme handling.
                core.NavigationStarting += OnNavigationStarting;
                core.NewWindowRequested += OnNewWindowRequested;
                core.NavigationCompleted += OnNavigationCompleted;
                core.DownloadStarting += OnDownloadStarting;
                // A browser process failure records its kind for the About dialog and shows the
                // error panel, whose retry navigates again.
                core.ProcessFailed += (s, err) =>
                {
                    _lastError = "内核进程异常：" + err.ProcessFailedKind;
                    Log("内核进程异常：" + err.ProcessFailedKind);
                    ShowError(_lastError);
                };

                // _ready is set and the page made visible only after all wiring succeeded; the
                // first navigation follows.
                _ready = true;
                HideError();
                Log("内核就绪，加载主站");
                core.Navigate(MainUrl);
            }
            catch (Exception ex)
            {
                _lastError = ex.Message;
                Log("WebView2 初始化失败：" + ex.Message);
                ShowError("WebView2 初始化失败：" + ex.Message + "\r\n可尝试安装/修复 Edge WebView2 运行时后再启动。");
            }
        }

        // —— 导航与状态 ——
        private static bool IsWebScheme(Uri uri)
        {
            // Schemes that stay inside the page; System.Uri reports the scheme in lower case, so
            // these exact comparisons match.
            switch (uri.Scheme)
            {
                case "http": case "https": case "data": case "blob": case "about": case "javascript": case "file":
                    return true;
                default:
                    return false;
            }
        }

        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            Uri uri;
            // Only a value that parses as an absolute URI with a scheme outside the list is
            // cancelled, with a toast naming the scheme; unparseable or relative values go through
            // normal navigation.
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out uri)
                && !IsWebScheme(uri))
            {   // intent/mailto/tel 等外部协议：拦截
                e.Cancel = true;
                Toast("已拦截外部调用：" + uri.Scheme);
                return;
            }
            // Allowed navigations record the URL, log it and start the progress bar, which
            // OnNavigationCompleted stops.
            _currentUrl = e.Uri;
            Log("加载 " + e.Uri);
            ShowProgress();
        }

        private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // target="_blank"：同窗口打开
            e.Handled = true;
            // Marking the request handled keeps the core from opening its own window; if the
            // navigate call throws, the request is dropped.
            try { _web.CoreWebView2.Navigate(e.Uri); } catch { }
        }

        private async void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Progress stops on both outcomes.
            HideProgress();
            if (!e.IsSuccess)
            {
                // A failure records the WebErrorStatus for the About dialog and swaps the page for
                // the error panel, whose retry reloads _currentUrl.
                _lastError = "加载失败：" + e.WebErrorStatus;
                ShowError("页面加载失败（" + e.WebErrorStatus + "）");
                return;
            }
            HideError();
            // Source is the address after redirects, so Recover and the theme's URL check use the
            // final page.
            try { _currentUrl = _web.CoreWebView2.Source; } catch { }
            // Injected elements belong to the previous document, so the theme is re-applied after
            // each successful load while the flag is on.
            if (_neko) await ApplyNekoThemeAsync(_currentUrl);
        }

        private void OnDownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e)
        {
            try
            {
                // The file name from the core's default path is kept, and the file goes to
                // Downloads under the user profile; a default path ending in a.pdf becomes
                // Downloads\a.pdf there.
                string name = Path.GetFileName(e.DownloadOperation.ResultFilePath);
                string folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                Directory.CreateDirectory(folder);
                e.ResultFilePath = Path.Combine(folder, name);
                // Handled suppresses the core's default download UI; if anything above throws, the
                // download keeps its default path.
                e.Handled = true;
                Log("下载 " + name);
                Toast("开始下载：" + name);
            }
            catch { }
        }

        /// <summary>
        /// Shared by the drawer and Recover: records the URL and starts progress before asking the
        /// core to navigate; while the core is still null the call throws and the error panel
        /// appears instead.
        /// </summary>
        private void LoadUrl(string url)
        {
            _currentUrl = url;
            Log("打开 " + url);
            ShowProgress();
            try
            {
                _web.CoreWebView2.Navigate(url);
            }
            catch (Exception ex)
            {
                ShowError("打开失败：" + ex.Message);
            }
        }

        private void Recover()
        {
            // An empty _currentUrl falls back to MainUrl; the page is made visible again before
            // the reload starts.
            string url = string.IsNullOrEmpty(_currentUrl) ? MainUrl : _currentUrl;
            HideError();
            LoadUrl(url);
        }

        // —— 错误 ——
        private void ShowError(string message)
        {
            // Shows the message in place of the page, raises the panel above browser and drawer,
            // and stops the progress strip.
            _errorLabel.Text = message;
            _web.Visible = false;
            _errorPanel.Visible = true;
            _errorPanel.BringToFront();
            HideProgress();
        }

        private void HideError()
        {
            // Restores the page and forces an immediate full repaint.
            _errorPanel.Visible = false;
            _web.Visible = true;
            ForceRepaint();
        }

        // —— 进度 ——
        private void ShowProgress()
        {
            // Each start resets the bar to 40 pixels, so overlapping navigations begin the
            // animation afresh.
            _progress.Visible = true;
            _progress.Controls[0].Width = 40;
            _progressTimer.Start();
        }

        private void HideProgress()
        {
            _progressTimer.Stop();
            _progress.Visible = false;
        }

        /// <summary>
        /// The bar grows 30 pixels per 120 ms tick and, once wider than the strip, drops to a third
        /// of the strip width, at least 40. For a 1280-pixel strip: 40, 70, ... 1270, 1300, then
        /// 426, and it grows again.
        /// </summary>
        private void ProgressTick(object sender, EventArgs e)
        {
            Control bar = _progress.Controls[0];
            bar.Width += 30;
            if (bar.Width > _progress.Width) bar.Width = Math.Max(40, _progress.Width / 3);
        }

        // —— 侧栏动画 ——
        private void ToggleDrawer()
        {
            if (_drawerOpen) CloseDrawer(); else OpenDrawer();
        }

        private void OpenDrawer()
        {
            // Opening shows and raises the drawer first so it is visible while it widens.
            _drawerOpen = true;
            _drawer.Visible = true;
            _drawer.BringToFront();
            _drawerTarget = DrawerWidth;
            _drawerTimer.Start();
        }

        private void CloseDrawer()
        {
            // A second close is ignored; the drawer stays visible until DrawerTick reaches zero.
            if (!_drawerOpen) return;
            _drawerOpen = false;
            _drawerTarget = 0;
            _drawerTimer.Start();
        }

        /// <summary>
        /// Moves the width 40 pixels per 15 ms tick and snaps once within 40 of the target. Opening
        /// from 0: 40, 80, ... 280, then 300 and stop on the 8th tick; closing from 300: 260, ...
        /// 20, then 0, hide and stop. Each step re-runs LayoutAll, so the page narrows or widens
        /// with it.
        /// </summary>
        private void DrawerTick(object sender, EventArgs e)
        {
            int delta = _drawerTarget - _drawer.Width;
            if (Math.Abs(delta) <= 40)
            {
                _drawer.Width = _drawerTarget;
                _drawerTimer.Stop();
                if (!_drawerOpen) _drawer.Visible = false;
                LayoutAll();
                return;
            }
            _drawer.Width += delta > 0 ? 40 : -40;
            LayoutAll();
        }

        // —— 下拉菜单 ——
        private void ShowMoreMenu(Control anchor)
        {
            // A fresh menu is built per click; items post their actions with BeginInvoke so the
            // dialog opens after the menu's click handling.
            var menu = new ContextMenuStrip { Font = Font, ShowImageMargin = false };
            menu.Items.Add("帮助", null, (s, e) => BeginInvoke(new Action(ShowHelp)));
            menu.Items.Add("退出", null, (s, e) => BeginInvoke(new Action(ConfirmExit)));
            // A new menu is made on each click, so the closed one is released once its click is handled.
            menu.Closed += (s, e) => menu.BeginInvoke(new Action(menu.Dispose));
            // Dark colours go only onto this new menu, so it matches the theme in force when it
            // opens.
            if (_dark)
            {
                menu.BackColor = Color.FromArgb(43, 43, 43);
                menu.ForeColor = Color.White;
                foreach (ToolStripItem item in menu.Items) item.ForeColor = Color.White;
            }
            // Placed 4 pixels below the anchor at x = anchor width minus menu width, clamped to 0,
            // so a menu wider than the button starts at the button's left edge.
            menu.Show(anchor, new Point(Math.Max(0, anchor.Width - menu.Width), anchor.Height + 4));
        }

        // —— 深色模式 ——
        private void ToggleDark(bool on)
        {
            // Stores the inverse as LightMode, saves at once, and restyles.
            _dark = on;
            _settings.LightMode = !on;
            _settings.Save();
            ApplyTheme();
        }

        private void ApplyTheme()
        {
            // Recomputes title, body, drawer and error colours from _dark, then restyles drawer
            // rows and passes the window handle and flag to Dwm.UseDarkTitleBar.
            Color titleColor = _dark ? Color.FromArgb(28, 28, 28) : Color.White;
            Color bodyColor = _dark ? Color.FromArgb(68, 68, 68) : Color.White;
            Color textColor = _dark ? Color.White : Color.FromArgb(67, 67, 67);
            Color drawerColor = _dark ? Color.FromArgb(43, 43, 43) : Color.White;
            _titleBar.BackColor = titleColor;
            _titleLabel.ForeColor = textColor;
            _body.BackColor = bodyColor;
            _drawer.BackColor = drawerColor;
            _errorPanel.BackColor = bodyColor;
            _errorLabel.ForeColor = textColor;
            BackColor = bodyColor;
            foreach (Control c in _titleBar.Controls)
                if (c is Button b) { b.BackColor = titleColor; b.ForeColor = textColor;
                    b.FlatAppearance.MouseOverBackColor = _dark ? Color.FromArgb(58, 58, 58) : Color.FromArgb(238, 238, 238); }
            RestyleDrawerRows(_drawer, _dark);
            Dwm.UseDarkTitleBar(Handle, _dark);
        }

        /// <summary>
        /// Walks the drawer tree recursively and recognises rows only by shape: panels 42 pixels
        /// tall with at least two children are item or switch rows, and panels 1 pixel tall are
        /// dividers. Inside a row, icon-font labels get the muted glyph colour and other labels the
        /// text colour, except the label named check. Changing those heights or that name breaks
        /// the match.
        /// </summary>
        private static void RestyleDrawerRows(Control parent, bool dark)
        {
            foreach (Control c in parent.Controls)
            {
                var p = c as Panel;
                if (p != null && p.Controls.Count >= 2 && p.Height == 42)
                {
                    foreach (Control k in p.Controls)
                    {
                        var lbl = k as Label;
                        if (lbl != null && lbl.Name != "check")
                        {
                            if (lbl.Font.Name == "Segoe MDL2 Assets")
                                lbl.ForeColor = dark ? Color.FromArgb(187, 187, 187) : Color.FromArgb(117, 117, 117);
                            else
                                lbl.ForeColor = dark ? Color.FromArgb(230, 230, 230) : Color.FromArgb(66, 66, 66);
                        }
                    }
                }
                if (p != null && p.Height == 1)
                    p.BackColor = dark ? Color.FromArgb(62, 62, 62) : Color.FromArgb(230, 230, 230);
                if (c.HasChildren) RestyleDrawerRows(c, dark);
            }
        }

        // —— 猫猫主题（页面背景换成猫图，深色模式下加暗色遮罩）——————————
        private void ToggleNeko(bool on)
        {
            // Turning off removes nothing from the current page; injected elements disappear only
            // when a new document loads.
            _neko = on;
            _settings.NekoTheme = on;
            _settings.Save();
            // The returned task is discarded; ApplyNekoThemeAsync catches its own script errors.
            if (on) { _ = ApplyNekoThemeAsync(_currentUrl); Toast("猫猫主题已开启"); }
            else { Toast("猫猫主题已关闭（重新加载后完全恢复）"); }
        }

        private async Task ApplyNekoThemeAsync(string url)
        {
            // Returns at once until OnShown has finished wiring the core.
            if (!_ready || _web.CoreWebView2 == null) return;
            // Mask opacity is .45 in dark mode and .0 otherwise, so light mode shows the image
            // unshaded.
            string maskAlpha = _dark ? ".45" : ".0";
            // The script removes any earlier __bgImg and __bgMask before adding new ones, so
            // repeated calls leave one copy; both are fixed, full-screen, behind page content
            // (z-index -2 and -1) and ignore pointer events.
            string js = "!function(){if(!document.body)return;['__bgImg','__bgMask'].forEach(function(i){var e=document.getElementById(i);if(e)e.remove();});" +
                "var i=document.createElement('img');i.id='__bgImg';i.src='" + NekoBgImage + "';" +
                "Object.assign(i.style,{position:'fixed',inset:0,width:'100%',height:'100%',objectFit:'cover',zIndex:-2,pointerEvents:'none'});" +
                "var m=document.createElement('div');m.id='__bgMask';" +
                "Object.assign(m.style,{position:'fixed',inset:0,background:'rgba(0,0,0," + maskAlpha + ")',zIndex:-1,pointerEvents:'none'});" +
                "document.body.prepend(m,i);document.documentElement.style.height='100%';document.body.style.minHeight='100%';}();";
            // Blur layer using the same replace-by-id pattern, added only in light mode.
            const string glassJs = "!function(){if(!document.body)return;var e=document.getElementById('__glassFrost');if(e)e.remove();" +
                "var t=document.createElement('div');t.id='__glassFrost';" +
                "Object.assign(t.style,{position:'fixed',inset:0,backdropFilter:'blur(2px) saturate(1.05)',webkitBackdropFilter:'blur(2px) saturate(1.05)',zIndex:'-1',pointerEvents:'none'});" +
                "document.body.prepend(t);}();";
            // Any script failure is ignored, leaving the page as it was.
            try
            {
                await _web.CoreWebView2.ExecuteScriptAsync(js);
                if (!_dark) await _web.CoreWebView2.ExecuteScriptAsync(glassJs);
                // Only on pages whose URL contains this host does a delayed script, 1600 ms later
                // in the page, swap cover images for the home image.
                if (url.IndexOf("kdocs.cn", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    await _web.CoreWebView2.ExecuteScriptAsync(
                        "setTimeout(function(){document.querySelectorAll('.cover-pic img').forEach(function(i){i.src='" +
                        NekoHomeImage + "';});},1600);");
                }
            }
            catch { }
        }

        // —— 通用对话框 ——
        private Form MakeDialog(string title, int width, int height)
        {
            // Fixed-size modal shell shared by every dialog; callers own it and dispose it with
            // using.
            return new Form
            {
                Text = title, FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent, MaximizeBox = false,
                MinimizeBox = false, ShowInTaskbar = false,
                ClientSize = new Size(width, height), Font = Font, BackColor = Color.White,
                AutoScaleMode = AutoScaleMode.Dpi,
            };
        }

        private static FlowLayoutPanel DialogButtons(params Button[] buttons)
        {
            // RightToLeft flow puts the first button at the right edge, so DialogButtons(cancel,
            // ok) shows cancel rightmost and ok to its left.
            var bar = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, Height = 56, FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(0, 10, 14, 10), WrapContents = false,
            };
            foreach (Button b in buttons)
            {
                b.AutoSize = true; b.MinimumSize = new Size(88, 30);
                b.Margin = new Padding(8, 0, 0, 0);
                bar.Controls.Add(b);
            }
            return bar;
        }

        private static Button FlatButton(string text, EventHandler onClick)
        {
            // Borderless accent-coloured text button used in every dialog footer.
            var b = new Button { Text = text, FlatStyle = FlatStyle.Flat, BackColor = Color.Transparent,
                ForeColor = Accent, Font = new Font("Microsoft YaHei UI", 9.5F), AutoSize = true,
                FlatAppearance = { BorderSize = 0 } };
            b.Click += onClick;
            return b;
        }

        // —— 帮助 ——
        private void ShowHelp()
        {
            // Shown modally and disposed when the using block ends.
            using (Form dlg = MakeDialog("帮助", 580, 340))
            {
                const string body =
                    "1.左上角 三条杠 为跳转菜单，可快速前往主站、网盘、投稿等页面。\r\n" +
                    "2.右上角 前进/后退/刷新 为网页控制按钮，三个点 里可以退出或再次查看本帮助。\r\n" +
                    "3.下载的文件会保存到 用户目录\\Downloads，可在下载栏或文件夹中打开。\r\n" +
                    "4.本 Windows 版使用系统 Edge WebView2 渲染，不内置浏览器内核。\r\n" +
                    "5.侧边栏可以开启深色模式与猫猫主题Nachoneko。\r\n" +
                    "6.侧边栏「关于」可以查看项目与工作室介绍、完整声明。\r\n\r\n" +
                    "当前版本：2.1（Windows 兼容模式）";
                var label = new Label { Text = body, Dock = DockStyle.Fill,
                    Padding = new Padding(20, 18, 20, 8), Font = new Font("Microsoft YaHei UI", 9.5F) };
                var okBtn = FlatButton("确定", (s, e) => dlg.Close());
                dlg.Controls.Add(label);
                dlg.Controls.Add(DialogButtons(okBtn));
                dlg.ShowDialog(this);
            }
        }

        // —— 关于（可滚动，含团队/工作室/声明）——
        private void ShowAbout()
        {
            // Builds a scrollable column of title, sections and a diagnostics block, then shows it
            // modally.
            using (Form dlg = MakeDialog("关于", 640, 620))
            {
                var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true,
                    Padding = new Padding(20, 12, 20, 12) };
                var content = new FlowLayoutPanel { Dock = DockStyle.Top, FlowDirection = FlowDirection.TopDown,
                    WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
                try
                {
                    string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "icon.png");
                    if (File.Exists(iconPath))
                    {
                        // Image.FromFile keeps the file open until the image is disposed, so it is
                        // disposed with the dialog; a missing or unreadable icon is just left out.
                        Image image = Image.FromFile(iconPath);
                        dlg.Disposed += (s, e) => image.Dispose();
                        content.Controls.Add(new PictureBox
                        {
                            Image = image, SizeMode = PictureBoxSizeMode.Zoom,
                            Size = new Size(72, 72), Margin = new Padding(0, 4, 0, 8),
                        });
                    }
                }
                catch { }
                content.Controls.Add(AboutTitle("十一资料站APP 兼容模式"));
                content.Controls.Add(AboutSub("2.1（Windows 兼容模式）"));
                content.Controls.Add(Section("关于十一资料站APP（兼容模式）",
                    "十一资料站APP 2.1 是「十一资料站」项目下属的官方客户端。\r\n" +
                    "十一资料站于 2026 年 6 月 1 日正式开始公测，归属 syvalio studio。\r\n" +
                    "十一资料站是一个免费公益资源共享平台，所有资源免费共享，不设任何付费内容。\r\n\r\n" +
                    "兼容模式基于原生 WinForms + WebView2，专为老显卡、异常显卡驱动等\r\n" +
                    "Flutter 标准版无法正常启动的环境准备，界面更朴素但兼容性更好。\r\n" +
                    "标准版（Flutter）与兼容模式的配置、数据分开保存，互不影响。\r\n\r\n" +
                    "本站所发布的一切资源均收集于互联网用户公开分享，版权归原作者所有，仅供学习与研究使用。"));
                content.Controls.Add(Section("Syvalio Studio（鸡太美工作室）",
                    "Syvalio Studio（鸡太美工作室）成立于 2025 年 10 月 1 日，与国同庆，是一支由福建在校学生组成的技术团队。\r\n" +
                    "我们怀揣着对技术的热爱，致力于将所学知识转化为实际价值。\r\n\r\n" +
                    "团队成员涵盖系统开发、硬件维修、服务器运维、新媒体运营等多个领域。" +
                    "我们相信技术可以改变生活，公益可以温暖人心。\r\n\r\n" +
                    "从 Windows 系统定制到手机硬件维修，从服务器搭建到公益学习资料分享，" +
                    "我们在不断探索中成长，用实际行动诠释年轻开发者的技术力量。\r\n\r\n" +
                    "官网：syvalio.top"));
                content.Controls.Add(Section("WELRARIO Tech Team（锦鳞科技团队）",
                    "WELRARIO Tech Team（锦鳞科技团队）是由两位热衷于为爱发电的高中生组成的团队，" +
                    "怀着对技术的热忱，努力让技术为生活带来价值。"));
                content.Controls.Add(Section("声明",
                    "十一资料站是一个免费公益资源共享平台，本站所发布的一切资源均收集于互联网用户公开分享，" +
                    "本站不对这些资源拥有任何版权，版权争议与本站无关，您必须在学习或使用后的24个小时之内，" +
                    "从您的设备中彻底删除上述内容。\r\n\r\n" +
                    "本站不对资源进行任何的制作和改造，仅限用于学习和研究目的；您不得将上述内容用于" +
                    "商业或者非法用途，否则后果由用户自负。\r\n\r\n" +
                    "本站内容如侵犯了您的合法权益，请及时联系我们，以便我们及时清理。"));
                // The diagnostics block adds the WebView2 version when available, the last
                // recorded error, and up to ten Log entries.
                string env = "界面：WinForms（兼容模式） · 网页内核：系统 WebView2 · 系统：Windows 桌面版";
                try
                {
                    string wv = CoreWebView2Environment.GetAvailableBrowserVersionString();
                    if (!string.IsNullOrEmpty(wv)) env += "\r\nWebView2 版本：" + wv;
                }
                catch { }
                if (!string.IsNullOrEmpty(_lastError)) env += "\r\n上次错误：" + _lastError;
                if (_diag.Count > 0) env += "\r\n" + string.Join("\r\n", _diag);
                content.Controls.Add(AboutSub(env));
                content.Controls.Add(AboutSub("© 2026 syvalio studio · 十一资料站"));
                scroll.Controls.Add(content);
                dlg.Controls.Add(scroll);
                dlg.Controls.Add(DialogButtons(FlatButton("关闭", (s, e) => dlg.Close())));
                dlg.ShowDialog(this);
            }
        }

        private static Control AboutTitle(string text)
        {
            return new Label { Text = text, AutoSize = true,
                Font = new Font("Microsoft YaHei UI", 15F, FontStyle.Bold),
                ForeColor = Color.FromArgb(33, 33, 33), Margin = new Padding(0, 0, 0, 2) };
        }

        private static Control AboutSub(string text)
        {
            return new Label { Text = text, AutoSize = true, MaximumSize = new Size(560, 0),
                Font = new Font("Microsoft YaHei UI", 8.5F),
                ForeColor = Color.FromArgb(117, 117, 117), Margin = new Padding(0, 0, 0, 10) };
        }

        private static Control Section(string title, string body)
        {
            // Sections are 576 wide with 14-pixel side padding, leaving 548 as the body label's
            // wrap width.
            var panel = new Panel { Width = 576, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Color.FromArgb(247, 247, 247), Margin = new Padding(0, 0, 0, 10),
                Padding = new Padding(14, 12, 14, 14) };
            var col = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
                WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            col.Controls.Add(new Label { Text = title, AutoSize = true,
                Font = new Font("Microsoft YaHei UI", 10.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(51, 51, 51), Margin = new Padding(0, 0, 0, 6) });
            col.Controls.Add(new Label { Text = body, AutoSize = true, MaximumSize = new Size(548, 0),
                Font = new Font("Microsoft YaHei UI", 9F),
                ForeColor = Color.FromArgb(66, 66, 66), Margin = new Padding(0) });
            panel.Controls.Add(col);
            return panel;
        }

        // —— 公众号二维码 ——
        private void ShowGzh()
        {
            // The path is relative to the executable folder and resolved by ShowImageDialog.
            ShowImageDialog("公众号", "assets/gzh_qrcode.jpg", "扫码关注「十一资料站」公众号");
        }

        private void ShowQqGroup()
        {
            // Shows the group image if present, otherwise a red missing-resource note, followed by
            // the group number and a join button.
            using (Form dlg = MakeDialog("官方QQ群", 360, 540))
            {
                FlowLayoutPanel col = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
                    WrapContents = false, Padding = new Padding(38, 14, 28, 8),
                };
                try
                {
                    string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "qq_group.jpg");
                    if (File.Exists(path))
                    {
                        Image image = Image.FromFile(path);
                        dlg.Disposed += (s, e) => image.Dispose();
                        col.Controls.Add(new PictureBox
                        {
                            Image = image, SizeMode = PictureBoxSizeMode.Zoom,
                            Size = new Size(280, 353), Margin = new Padding(0, 0, 0, 8),
                        });
                    }
                    else
                        col.Controls.Add(new Label { Text = "图片资源缺失：assets/qq_group.jpg",
                            AutoSize = true, ForeColor = Color.Firebrick });
                }
                catch (Exception ex)
                {
                    col.Controls.Add(new Label { Text = ex.Message, AutoSize = true });
                }
                col.Controls.Add(new Label { Text = "Syvalio Studio 用户群", AutoSize = true,
                    Font = new Font("Microsoft YaHei UI", 9.5F, FontStyle.Bold), Margin = new Padding(0, 0, 0, 2) });
                col.Controls.Add(new Label { Text = "群号：" + QqGroupNumber, AutoSize = true, Margin = new Padding(0, 0, 0, 2) });
                col.Controls.Add(new Label { Text = "扫码加群，或点击「一键加群」直接打开",
                    AutoSize = true, ForeColor = Color.Gray, Font = new Font("Microsoft YaHei UI", 8.5F) });
                Button closeBtn = FlatButton("关闭", (s, e) => dlg.Close());
                // The join link goes to the shell's default handler; a failure shows a toast
                // instead of raising.
                Button joinBtn = FlatButton("一键加群", (s, e) =>
                {
                    try { Process.Start(new ProcessStartInfo(QqJoinUrl) { UseShellExecute = true }); }
                    catch (Exception ex) { Toast("打开失败：" + ex.Message); }
                });
                dlg.Controls.Add(col);
                // With RightToLeft flow the close button is rightmost and the join button sits to
                // its left.
                dlg.Controls.Add(DialogButtons(closeBtn, joinBtn));
                dlg.ShowDialog(this);
            }
        }

        /// <summary>
        /// Any load failure becomes a text label in the dialog instead of an exception.
        /// </summary>
        private void ShowImageDialog(string title, string relativePath, string caption)
        {
            using (Form dlg = MakeDialog(title, 330, 420))
            {
                var col = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
                    WrapContents = false, Padding = new Padding(36, 16, 30, 8) };
                try
                {
                    // A forward-slash relative path becomes a path under the executable folder, with the
                    // platform's separator.
                    string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, relativePath.Replace('/', Path.DirectorySeparatorChar));
                    if (File.Exists(path))
                    {
                        Image image = Image.FromFile(path);
                        dlg.Disposed += (s, e) => image.Dispose();
                        col.Controls.Add(new PictureBox
                        {
                            Image = image, SizeMode = PictureBoxSizeMode.Zoom,
                            Size = new Size(248, 248), Margin = new Padding(0, 0, 0, 8),
                        });
                    }
                    else
                        col.Controls.Add(new Label { Text = "图片资源缺失：" + relativePath,
                            AutoSize = true, ForeColor = Color.Firebrick });
                }
                catch (Exception ex)
                {
                    col.Controls.Add(new Label { Text = ex.Message, AutoSize = true });
                }
                col.Controls.Add(new Label { Text = caption, AutoSize = true });
                dlg.Controls.Add(col);
                dlg.Controls.Add(DialogButtons(FlatButton("关闭", (s, e) => dlg.Close())));
                dlg.ShowDialog(this);
            }
        }

        // —— 退出 ——
        private void ConfirmExit()
        {
            using (Form dlg = MakeDialog("退出", 380, 180))
            {
                var label = new Label { Text = "确定退出喵？", Dock = DockStyle.Fill,
                    Font = new Font("Microsoft YaHei UI", 10.5F),
                    Padding = new Padding(22, 26, 20, 10) };
                Button cancel = FlatButton("取消", (s, e) => dlg.Close());
                // OK closes the dialog and then the main form, which raises FormClosing and saves
                // settings.
                Button ok = FlatButton("确定", (s, e) => { dlg.Close(); Close(); });
                dlg.Controls.Add(label);
                dlg.Controls.Add(DialogButtons(cancel, ok));
                dlg.ShowDialog(this);
            }
        }

        // —— 快捷键（Alt+←/→、Ctrl+R、Esc）——
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Alt+Left/Right move through history, Ctrl+R reloads, and Esc closes the drawer only
            // while it is open; each of these is marked handled.
            if (e.Alt && e.KeyCode == Keys.Left)
            {
                try { _web.CoreWebView2?.GoBack(); } catch { }
                e.Handled = true;
            }
            else if (e.Alt && e.KeyCode == Keys.Right)
            {
                try { _web.CoreWebView2?.GoForward(); } catch { }
                e.Handled = true;
            }
            else if (e.Control && e.KeyCode == Keys.R)
            {
                try { _web.CoreWebView2?.Reload(); } catch { }
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Escape && _drawerOpen)
            {
                CloseDrawer();
                e.Handled = true;
            }
        }

        // —— 短持续提示（~1.6s）——
        private void Toast(string message)
        {
            // Only one toast exists at a time: the previous one is closed first.
            HideToast();
            // Width is the text width plus 40, at least 220; 150-pixel text gives 220, 300-pixel
            // text gives 340.
            int width = Math.Max(220, TextRenderer.MeasureText(message, Font).Width + 40);
            var toast = new Form
            {
                FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual,
                ShowInTaskbar = false, BackColor = Color.FromArgb(48, 48, 48),
                Size = new Size(width, 40), TopMost = true,
            };
            toast.Controls.Add(new Label { Text = message, ForeColor = Color.White, Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Microsoft YaHei UI", 9.5F) });
            // Centred horizontally over the main window in screen coordinates, with its bottom 40
            // pixels above the window's bottom edge.
            toast.Location = new Point(Left + Math.Max(0, (Width - toast.Width) / 2),
                Top + Height - toast.Height - 40);
            // Owned by the main form; the timer is stopped and started so the new toast gets the
            // full 1600 ms.
            toast.Show(this);
            _toast = toast;
            _toastTimer.Stop();
            _toastTimer.Start();
        }

        private void HideToast()
        {
            // Close failures are ignored, and the reference is cleared either way.
            try { _toast?.Close(); } catch { }
            _toast = null;
        }
    }
}
