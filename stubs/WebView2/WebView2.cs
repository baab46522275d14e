// Stand-in for the WebView2 browser control (Microsoft.Web.WebView2), written for this project:
// the real control needs the Edge runtime, which can't run here. It keeps the navigation history
// and raises the navigation events for each Navigate, GoBack and GoForward; it renders nothing but
// the current address as text and runs no script. Only the members CabinetView uses.
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2EnvironmentOptions
    {
        public string? AdditionalBrowserArguments { get; set; }
    }

    public sealed class CoreWebView2Environment
    {
        internal string UserDataFolder { get; private set; } = "";

        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder,
            string? userDataFolder, CoreWebView2EnvironmentOptions? options) =>
            Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder ?? "" });

        public static string GetAvailableBrowserVersionString() => "stand-in";
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2WebErrorStatus { Unknown, ConnectionAborted, OperationCanceled }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; } = "";
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; } = "";
        public bool IsRedirected { get; internal set; }
    }

    public sealed class CoreWebView2ContentLoadingEventArgs : EventArgs { }
    public sealed class CoreWebView2SourceChangedEventArgs : EventArgs { }
    public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs { }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public sealed class CoreWebView2DownloadOperation
    {
        public string ResultFilePath { get; internal set; } = "";
        public CoreWebView2DownloadState State { get; internal set; }
        public event EventHandler<object>? StateChanged;
    }

    public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public CoreWebView2DownloadOperation DownloadOperation { get; } = new();
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; internal set; } = "";
        internal string Message { get; set; } = "";
        public string TryGetWebMessageAsString() => Message;
    }

    public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; } = "";
        public CoreWebView2PermissionState State { get; set; }
        public bool Handled { get; set; }
    }

    /// <summary>Страница без движка: история переходов и события навигации.</summary>
    public sealed class CoreWebView2
    {
        private readonly List<string> _history = new();
        private int _pos = -1;
        private readonly Action _changed;

        internal CoreWebView2(Action changed) { _changed = changed; }

        public CoreWebView2Settings Settings { get; } = new();
        public string Source => _pos >= 0 ? _history[_pos] : "about:blank";
        public bool CanGoBack => _pos > 0;
        public bool CanGoForward => _pos < _history.Count - 1;

        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2ContentLoadingEventArgs>? ContentLoading;
        public event EventHandler<object>? HistoryChanged;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;
        public event EventHandler<CoreWebView2SourceChangedEventArgs>? SourceChanged;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;

        public void Navigate(string uri)
        {
            // Новый переход обрезает историю «вперёд», как в браузере.
            if (_pos < _history.Count - 1) _history.RemoveRange(_pos + 1, _history.Count - _pos - 1);
            _history.Add(uri);
            Go(_history.Count - 1);
        }

        public void GoBack() { if (CanGoBack) Go(_pos - 1); }
        public void GoForward() { if (CanGoForward) Go(_pos + 1); }

        /// <summary>
        /// Every event is raised synchronously inside Navigate, GoBack or GoForward, so handlers
        /// have run before the call returns. The real control returns at once and raises them later
        /// on the message loop.
        /// </summary>
        private void Go(int pos)
        {
            NavigationStarting?.Invoke(this, new CoreWebView2NavigationStartingEventArgs { Uri = _history[pos] });
            _pos = pos;
            SourceChanged?.Invoke(this, new CoreWebView2SourceChangedEventArgs());
            ContentLoading?.Invoke(this, new CoreWebView2ContentLoadingEventArgs());
            HistoryChanged?.Invoke(this, EventArgs.Empty);
            _changed();
            // Always reports success. The real control sets IsSuccess to false and fills
            // WebErrorStatus when loading fails.
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = true });
        }

        /// <summary>Скрипты не выполняются: результат — JSON null.</summary>
        public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult("null");

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) =>
            Task.FromResult(Guid.NewGuid().ToString());
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    /// <summary>Элемент окна: рисует только адрес текущей страницы.</summary>
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public WebView2()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            // The environment is ignored, so its user data folder and browser arguments have no
            // effect.
            CoreWebView2 ??= new CoreWebView2(Invalidate);
            return Task.CompletedTask;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            TextRenderer.DrawText(e.Graphics, CoreWebView2?.Source ?? "", Font, ClientRectangle, ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
    }
}
