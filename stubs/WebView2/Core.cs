// Stand-in for the Edge WebView2 runtime: no browser engine, no script engine. Navigation keeps a
// back/forward history and raises the page events; the Simulate* calls raise what only a page or the
// browser process could start, for tests and tries.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions { }

    public class CoreWebView2Environment
    {
        private static bool _noRuntime;

        public static string GetAvailableBrowserVersionString()
        {
            // The stub returns this assembly's own version, not the version of an installed Edge
            // runtime as WebView2 does.
            return _noRuntime ? null : typeof(CoreWebView2Environment).Assembly.GetName().Version.ToString();
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder,
            string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            // All three arguments are ignored in this stub; WebView2 uses the folders and options
            // to set up the browser environment.
            return Task.FromResult(new CoreWebView2Environment());
        }

        // A machine with no runtime installed.
        public static void SimulateNoRuntime(bool missing)
        {
            _noRuntime = missing;
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
    }

    public enum CoreWebView2WebErrorStatus { Unknown, Timeout, ConnectionAborted, CannotConnect, HostNameNotResolved }

    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2DownloadOperation
    {
        public string ResultFilePath { get; internal set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public CoreWebView2DownloadOperation DownloadOperation { get; internal set; }
        public string ResultFilePath { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; }
    }

    public class CoreWebView2
    {
        private readonly Control _view;
        private readonly List<string> _history = new List<string>();
        private int _index = -1;

        internal CoreWebView2(Control view)
        {
            _view = view;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        // Every script handed to ExecuteScriptAsync, in order.
        public List<string> ExecutedScripts { get; } = new List<string>();

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        public void Navigate(string uri)
        {
            Load(uri, -1, null);
        }

        public void GoBack()
        {
            if (_index > 0) Load(_history[_index - 1], _index - 1, null);
        }

        public void GoForward()
        {
            if (_index < _history.Count - 1) Load(_history[_index + 1], _index + 1, null);
        }

        public void Reload()
        {
            Load(Source, _index, null);
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            ExecutedScripts.Add(javaScript);
            // Scripts never run in this stub, so every call completes with the JSON text null,
            // unlike WebView2, which returns the script's result as JSON.
            return Task.FromResult("null");
        }

        // entry: the history index the load lands on, or -1 for a new entry that drops the forward part.
        private void Load(string uri, int entry, CoreWebView2WebErrorStatus? failure)
        {
            // Here the events fire synchronously inside Navigate, GoBack, GoForward and Reload,
            // while WebView2 raises them later, once the browser acts on the request.
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            if (failure == null)
            {
                if (entry < 0)
                {
                    _history.RemoveRange(_index + 1, _history.Count - _index - 1);
                    _history.Add(uri);
                    entry = _history.Count - 1;
                }
                _index = entry;
                Source = uri;
                _view.Invalidate();
            }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs
            {
                IsSuccess = failure == null, WebErrorStatus = failure ?? CoreWebView2WebErrorStatus.Unknown,
            });
        }

        // A load of uri that fails with the given status.
        public void SimulateFailedNavigation(string uri, CoreWebView2WebErrorStatus status)
        {
            Load(uri, -1, status);
        }

        // A page asking for a new window (target="_blank", window.open).
        public void SimulateNewWindowRequest(string uri)
        {
            NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = uri });
        }

        // A download that the browser proposes to save under proposedPath; returns where it goes.
        public string SimulateDownload(string proposedPath)
        {
            var e = new CoreWebView2DownloadStartingEventArgs
            {
                DownloadOperation = new CoreWebView2DownloadOperation { ResultFilePath = proposedPath },
                ResultFilePath = proposedPath,
            };
            DownloadStarting?.Invoke(this, e);
            e.DownloadOperation.ResultFilePath = e.ResultFilePath;
            return e.ResultFilePath;
        }

        // The browser process failing.
        public void SimulateProcessFailure(CoreWebView2ProcessFailedKind kind)
        {
            ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs { ProcessFailedKind = kind });
        }
    }
}
