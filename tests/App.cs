using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TaldeZo.Tests
{
    /// <summary>
    /// The main window as Program starts it, with the user's clicks and keys, and no saved settings
    /// before or after. All windows of the tests live on one UI thread: Mono's WinForms is not safe
    /// across threads.
    /// </summary>
    internal sealed class App : IDisposable
    {
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        private static readonly BlockingCollection<Action> UiWork = StartUiThread();
        public readonly MainForm Form;

        private static BlockingCollection<Action> StartUiThread()
        {
            var work = new BlockingCollection<Action>();
            var thread = new Thread(() => { foreach (Action action in work.GetConsumingEnumerable()) action(); })
                { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        // Runs a test's body on the UI thread, with the main window started (and shown, unless show is false).
        public static void Run(Action<App> body, bool show = true)
        {
            ExceptionDispatchInfo failure = null;
            using (var done = new ManualResetEventSlim())
            {
                UiWork.Add(() =>
                {
                    try { using (var app = new App(show)) body(app); }
                    catch (Exception ex) { failure = ExceptionDispatchInfo.Capture(ex); }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            failure?.Throw();
        }

        private App(bool show)
        {
            ResetSettings();
            Form = new MainForm();
            if (show) { Form.Show(); Pump(); }
        }

        // Back to the defaults, as if nothing was saved. Mono's Reset only resets values already read.
        private static void ResetSettings()
        {
            var settings = new Settings();
            bool unused = settings.LightMode;
            settings.Reset();
        }

        public static string Url(string name) =>
            (string)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        // The title bar's forward, back, reload and more buttons, in that order.
        public Control Nav => Get<Panel>("_titleBar").Controls[2];

        public CoreWebView2 Core => Get<WebView2>("_web").CoreWebView2;

        public T Get<T>(string field) => (T)typeof(MainForm).GetField(field, Private).GetValue(Form);

        public string ToastText => Get<Form>("_toast")?.Controls[0].Text;

        public static void Pump(int ms = 150)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(5); }
        }

        public static void Click(Control c)
        {
            typeof(Control).GetMethod("OnClick", Private).Invoke(c, new object[] { EventArgs.Empty });
            Pump();
        }

        public void Click(string text) => Click(Find(Form, text));

        public void Key(Keys keys)
        {
            typeof(Control).GetMethod("OnKeyDown", Private).Invoke(Form, new object[] { new KeyEventArgs(keys) });
            Pump();
        }

        public static Control Find(Control root, string text)
        {
            foreach (Control c in root.Controls)
            {
                if (c.Text == text) return c;
                Control inner = Find(c, text);
                if (inner != null) return inner;
            }
            return null;
        }

        public static bool Shows(Control root, Func<Control, bool> match) =>
            root.Controls.Cast<Control>().Any(c => match(c) || Shows(c, match));

        // Clicks button and returns the menu that it opens; a test closes what it leaves open.
        public static ContextMenuStrip ClickForMenu(Control button)
        {
            var filter = new MenuFilter();
            Application.AddMessageFilter(filter);
            Click(button);
            Pump(300);
            Application.RemoveMessageFilter(filter);
            return filter.Menu;
        }

        private sealed class MenuFilter : IMessageFilter
        {
            public ContextMenuStrip Menu;

            public bool PreFilterMessage(ref Message m)
            {
                var menu = Control.FromHandle(m.HWnd) as ContextMenuStrip;
                if (menu != null && menu.Visible) Menu = menu;
                return false;
            }
        }

        // Runs inspect on the modal dialog titled title once it is open, then presses its button.
        public static void OnDialog(string title, Action<Form> inspect, string button)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                Form dlg = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title && f.Visible);
                if (dlg == null) return;
                timer.Stop();
                inspect(dlg);
                Click(Find(dlg, button));
            };
            timer.Start();
        }

        public void Dispose()
        {
            if (!Form.IsDisposed) Form.Close();
            Form.Dispose();
            Pump(50);
            ResetSettings();
            CoreWebView2Environment.SimulateNoRuntime(false);
        }
    }
}
