using System;
using System.Drawing;
using System.Dynamic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Text.Json.Serialization;
using Zalsavex.Plugin.Core.Win32;
using Zalsavex.Plugin.UI.WebView;

namespace Zalsavex.Plugin.UI;

public class WebViewHost : IDisposable
{
    // JSON converter allow to parsing nested objects to ExpandoObject
    private static readonly JsonSerializerOptions jsonOptions = new()
    {
        Converters = { new ExpandoObjectConverter() }
    };

    private const int AutoRecoveryDelayMs = 1000;

    private readonly string uri;
    private readonly WebView2EnvironmentProvider environmentProvider;
    private readonly ILogger logger;
    private readonly Size? originalSize;

    private volatile WebView2 webView;
    private volatile bool initialized;
    private CoreWebView2MemoryUsageTargetLevel memoryUsageTargetLevel;
    private bool disposed;
    private bool initializationStarted;
    private bool browserExited;

    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<IntPtr> BrowserHandleChanged;

    /// <summary>
    /// The <see cref="Panel"/> that contains the <see cref="WebView2"/> control.
    /// </summary>
    public Panel Content { get; }

    /// <summary>
    /// Gets the window handle of the browser content.
    /// </summary>
    public IntPtr BrowserHandle => webView.IsHandleCreated ? webView.Handle : IntPtr.Zero;

    /// <summary>
    /// Constructs a new instance.
    /// </summary>
    /// <param name="uri">The <see cref="Uri"/> to display in the browser.</param>
    /// <param name="size">The optional size of the content.</param>
    public WebViewHost(string uri, Size? size, WebView2EnvironmentProvider environmentProvider, ILogger logger, bool isMemoryUsageActive = true)
    {
        this.uri = uri;
        this.environmentProvider = environmentProvider;
        this.logger = logger;
        // Inactive hosts start at Low so background panels use less memory from the first page
        // load.
        memoryUsageTargetLevel = isMemoryUsageActive ? CoreWebView2MemoryUsageTargetLevel.Normal : CoreWebView2MemoryUsageTargetLevel.Low;
        originalSize = size;
        Content = new Panel
        {
            BackColor = Color.Transparent
        };
        // Forcing handle creation now lets the WebView2 child be created and attached before the
        // panel is shown.
        Content.CreateControl();
        if (size is not null)
        {
            Content.Size = size.Value;
        }
        else
        {
            // Without an explicit size the panel fills its parent and DPI resizing is skipped.
            Content.Dock = DockStyle.Fill;
        }
        webView = CreateWebView2();
        Content.Controls.Add(webView);
    }

    /// <summary>
    /// Notifies the host that it has been attached to a parent window handle and
    /// can begin CoreWebView2 initialization. Must be called from the STA thread
    /// after the parent handle is set.
    /// </summary>
    public void NotifyHostAttached()
    {
        if (disposed || initializationStarted)
        {
            return;
        }
        // The flag makes repeated attach notifications harmless; initialization starts at most
        // once per host, and later retries come only from recovery.
        initializationStarted = true;
        // Fire-and-forget: InitializeAsync catches its own exceptions and schedules recovery, so
        // nothing is lost by not awaiting.
        _ = InitializeAsync();
    }

    /// <summary>
    /// Executes a JavaScript code on the current webview.
    /// </summary>
    public async Task<string> ExecuteAsync(string javaScript)
    {
        Func<Task<string>> execute = async () =>
        {
            // Before initialization completes, or after a crash or disposal clears the flag,
            // scripts are skipped and an empty string is returned instead of touching a missing
            // CoreWebView2.
            if (initialized)
            {
                return await webView.CoreWebView2.ExecuteScriptAsync(javaScript);
            }
            else
            {
                return string.Empty;
            }
        };
        // A WebView2 control's core must be used on its UI thread; when called from another thread
        // the lambda runs via Invoke, which returns its Task as object, so the cast and await
        // unwrap the script result.
        return webView.InvokeRequired ? await (Task<string>) webView.Invoke(execute) : await execute();
    }

    public void Navigate(string url)
    {
        // Null-conditional: calls before initialization or after a browser exit are ignored.
        webView.CoreWebView2?.Navigate(url);
    }

    public void ShowDevTools()
    {
        webView.CoreWebView2?.OpenDevToolsWindow();
    }

    /// <summary>
    /// Pauses or resumes WebView2's JS/layout/render activity while keeping the
    /// page state intact. Active=Normal, Inactive=Low.
    /// </summary>
    public void SetMemoryUsageActive(bool isActive)
    {
        memoryUsageTargetLevel = isActive
            ? CoreWebView2MemoryUsageTargetLevel.Normal
            : CoreWebView2MemoryUsageTargetLevel.Low;
        ApplyMemoryUsageTargetLevel();
    }

    /// <summary>
    /// Extracts the web message as expanded of <see cref="CoreWebView2WebMessageReceivedEventArgs"/>. 
    /// </summary>
    public static dynamic ConvertWebMessage(CoreWebView2WebMessageReceivedEventArgs e)
    {
        // WebMessageAsJson is always JSON, so nested objects become ExpandoObject instances
        // readable through dynamic access.
        return JsonSerializer.Deserialize<ExpandoObject>(e.WebMessageAsJson, jsonOptions);
    }

    public virtual void Dispose()
    {
        if (disposed)
        {
            return;
        }
        disposed = true;
        // Clearing the flag makes later ExecuteAsync calls return empty and stops memory-level
        // changes; pending recovery tasks check disposed and exit.
        initialized = false;
        UnsubscribeWebView2Events(webView);
        GC.SuppressFinalize(this);
    }

    private WebView2 CreateWebView2()
    {
        var wv = new WebView2
        {
            DefaultBackgroundColor = Color.Transparent,
            Dock = DockStyle.Fill
        };
        wv.CreateControl();
        wv.HandleCreated += OnBrowserHandleCreated;
        wv.CoreWebView2InitializationCompleted += OnCoreWebView2InitializationCompleted;
        wv.NavigationCompleted += OnNavigationCompleted;
        wv.WebMessageReceived += OnWebMessageReceived;
        return wv;
    }

    private void UnsubscribeWebView2Events(WebView2 wv)
    {
        wv.HandleCreated -= OnBrowserHandleCreated;
        wv.CoreWebView2InitializationCompleted -= OnCoreWebView2InitializationCompleted;
        wv.NavigationCompleted -= OnNavigationCompleted;
        wv.WebMessageReceived -= OnWebMessageReceived;
        try
        {
            if (wv.CoreWebView2 != null)
            {
                wv.CoreWebView2.ProcessFailed -= OnProcessFailed;
            }
        }
        catch (Exception ex)
        {
            // The core is no longer reachable once its browser process has exited.
            logger.LogDebug(ex, "WebView2 core was not reachable while detaching ProcessFailed.");
        }
    }

    private void OnCoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
    {
        if (!e.IsSuccess)
        {
            // Failed initialization leaves CoreWebView2 null, so recovery retries on the same
            // control unless a browser exit was also recorded.
            logger.LogError(e.InitializationException, "WebView2 core initialization failed. Scheduling auto-recovery in {DelayMs} ms.", AutoRecoveryDelayMs);
            if (!disposed)
            {
                _ = AutoRecoverAsync();
            }
            return;
        }        
        logger.LogDebug("Web View Host is initialized.");
        if (originalSize is not null)
        {
            // The requested size is in logical pixels; at 150% scaling a 400x300 size becomes
            // 600x450. Fractions are truncated by the int casts.
            var scaling = NativeMethods.GetDpiScale(webView.Handle);
            var docSize = scaling.IsEqualTo(1.0) ? originalSize.Value : new Size((int)(originalSize.Value.Width * scaling), (int)(originalSize.Value.Height * scaling));
            Content.Size = docSize;
        }
        // Set before the settings below so ExecuteAsync and memory-level changes work as soon as
        // the core is ready.
        initialized = true;

        webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
        webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
        webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
        webView.CoreWebView2.Settings.IsReputationCheckingRequired = false;
        webView.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
        webView.CoreWebView2.Settings.IsPinchZoomEnabled = false;
        webView.CoreWebView2.Settings.IsZoomControlEnabled = false;

        // Re-create the Web Host for all crash / process exit requires of for being able to re-call some logic  
        webView.CoreWebView2.ProcessFailed += OnProcessFailed;
    }

    /// <summary>
    /// Handles explicit process failures with the appropriate recovery strategy:
    /// browser process exit -> full host re-creation; render process exit -> 
    /// page reload; unresponsive -> passive logging (no recovery action).
    /// </summary>
    private void OnProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
    {
        switch (e.ProcessFailedKind)
        {
            case CoreWebView2ProcessFailedKind.BrowserProcessExited:
                // Browser process exit usually closes the WebView2 host, so recover with a NEW wrapped control
                logger.LogError("WebView2 browser process exited. Reason={Reason}. Scheduling full re-initialization in {DelayMs} ms.", e.Reason,  AutoRecoveryDelayMs);
                // Cleared immediately so scripts and memory-level changes stop targeting the dead
                // core until recovery finishes.
                initialized = false;
                browserExited = true;
                if (!disposed)
                {
                    _ = AutoRecoverAsync();
                }
                break;
            case CoreWebView2ProcessFailedKind.RenderProcessExited:
                // Render process exit is generally recoverable with a page reload
                logger.LogError("WebView2 render process exited. Reason={Reason}. Scheduling reload in {DelayMs} ms.", e.Reason, AutoRecoveryDelayMs);
                initialized = false;
                if (!disposed)
                {
                    _ = RenderRecoverAsync();
                }
                break;
            case CoreWebView2ProcessFailedKind.RenderProcessUnresponsive:
                // Non-fatal: log and let the platform resume/retry on its own
                logger.LogWarning("WebView2 render process is unresponsive.");
                break;
            default:
                // All other process failure kinds are considered non-critical and auto-recoverable.
                logger.LogWarning("WebView2 non-critical process failure (auto-recoverable). Kind={Kind}, Reason={Reason}.",  e.ProcessFailedKind, e.Reason);
                break;
        }
    }

    private async Task InitializeAsync()
    {
        try
        {
            await InitializeWebViewAsync();
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "WebView2 initialization failed. Scheduling auto-recovery in {DelayMs} ms.", AutoRecoveryDelayMs);
            _ = AutoRecoverAsync();
        }
    }

    private async Task InitializeWebViewAsync()
    {
        var environment = await environmentProvider.GetEnvironment();
        await webView.EnsureCoreWebView2Async(environment);
        webView.CoreWebView2.Navigate(uri);
    }

    /// <summary>
    /// Recovers from a WebView2 browser process exit by re-creating the WebView2 control
    /// (the platform closes the host on BrowserProcessExited, which can throw
    /// "the editor was closed" if we ignore it) and re-running initialization.
    /// </summary>
    private async Task AutoRecoverAsync()
    {
        try
        {
            // The delay gives the failed browser processes time to shut down before retrying;
            // disposal during the wait is checked afterwards so a disposed host is never revived.
            await Task.Delay(AutoRecoveryDelayMs);
            if (disposed)
            {
                return;
            }

            // A browser process exit leaves the old control unusable, so a new control is needed
            // before initialization can run again; a plain init failure reuses the existing
            // control.
            if (browserExited)
            {
                logger.LogInformation("WebView2 auto-recovery: recreating WebView2 control after browser process exit.");
                await RecreateWebView2Async();
                // Cleared only after the new control exists, so if recreation throws, the next
                // recovery attempt still knows it must recreate.
                browserExited = false;
            }

            logger.LogInformation("WebView2 auto-recovery: retrying initialization.");
            await InitializeWebViewAsync();
            logger.LogInformation("WebView2 auto-recovery succeeded.");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "WebView2 auto-recovery failed.");
        }
    }

    /// <summary>
    /// Removes the current WebView2 control and its subscriptions, then creates and adds a new one.
    /// Must run on the UI thread. Used to recover from WebView2 browser process exit.
    /// </summary>
    private Task<bool> RecreateWebView2Async()
    {
        var tcs = new TaskCompletionSource<bool>();
        // Control creation and removal must happen on the thread that owns Content; the completion
        // source lets callers await the result either way.
        void recreate()
        {
            try
            {
                var old = webView;
                // Handlers are detached first so late events from the dying control cannot reach
                // this host or fire alongside the new control's events.
                UnsubscribeWebView2Events(old);
                Content.Controls.Remove(old);
                // The new control re-raises HandleCreated, so BrowserHandleChanged subscribers
                // learn the new window handle.
                webView = CreateWebView2();
                Content.Controls.Add(webView);
                // Dispose the old control to release WebView2 unmanaged resources and handle.
                // Handled in try block because WebView2 internally releases it already but its host might shut down before.
                old.Dispose();
                tcs.TrySetResult(true);
            }
            catch (Exception e)
            {
                tcs.TrySetException(e);
            }
        }
        if (Content.InvokeRequired)
        {
            Content.Invoke((Action)recreate);
        }
        else
        {
            recreate();
        }
        return tcs.Task;
    }

    private async Task RenderRecoverAsync()
    {
        try
        {
            await Task.Delay(AutoRecoveryDelayMs);
            if (disposed)
            {
                return;
            }

            logger.LogInformation("WebView2 render recovery: reloading.");
            // Set before navigating so scripts from the reloaded page's NavigationCompleted
            // handler are not skipped; the core object survived, only the renderer restarted.
            initialized = true;
            webView.CoreWebView2?.Navigate(uri);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "WebView2 render recovery failed.");
        }
    }

    private void ApplyMemoryUsageTargetLevel()
    {
        void apply() => webView.CoreWebView2.MemoryUsageTargetLevel = memoryUsageTargetLevel;
        // A level chosen before initialization is kept in the field and applied after each
        // navigation completes.
        if (!initialized || webView.CoreWebView2 == null)
        {
            return;
        }
        if (webView.InvokeRequired)
        {
            webView.Invoke((Action)apply);
        }
        else
        {
            apply();
        }
    }

    private void OnBrowserHandleCreated(object sender, System.EventArgs e)
    {
        BrowserHandleChanged?.Invoke(this, ((Control) sender).Handle);
    }

    private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        WebMessageReceived?.Invoke(this, e);
    }

    private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // Injected after each navigation since a reload or new page discards earlier listeners;
        // page messages use EventName so the add-in can tell body height changes, key presses and
        // the footer click apart.
        var js = @"
                const resizeObserver = new ResizeObserver(entries => {
                  console.log('Body height changed:', entries[0].target.clientHeight)
                  const dataToSend = {
                    EventName: 'bodyHeightChanged',
                    Data: {
                        ContentHeight: entries[0].target.clientHeight
                    }
                  }
                  window.chrome.webview.postMessage(dataToSend)
                })
                // Start observing a DOM node.
                resizeObserver.observe(document.body)
                // Start listening keydown events in capture phase so web app stopPropagation does not prevent them.
                document.addEventListener('keydown', (event) => {
                    if (event.key === 'Delete')
                    {
                        window.chrome.webview.postMessage({ EventName: 'deleteKeydown' })
                    }
                    else if (event.key === 'Escape')
                    {
                        window.chrome.webview.postMessage({ EventName: 'escapeKeydown' })
                    }
                    else if (event.key === 'Enter')
                    {
                        window.chrome.webview.postMessage({ EventName: 'enterKeydown' })
                    }
                }, true);
                [...document.querySelectorAll('span')].find(el => /^\u00A9 \d{4} Zalsavex$/.test((el.textContent || '').trim()))?.addEventListener('click', () => window.chrome.webview.postMessage({ EventName: 'copyrightClickedEvent' }));";
        _ = ExecuteAsync(js);
        // Re-applied after every navigation because a recreated control or reloaded page starts at
        // the default level.
        ApplyMemoryUsageTargetLevel();
        NavigationCompleted?.Invoke(this, e);
    }
}
