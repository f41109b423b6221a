/*
 * Hosts a WebView2 control inside a WinForms Panel (Content), loads a fixed URI, and exposes
 * script execution, navigation and the control's events to callers. The constructor only builds
 * the controls; NotifyHostAttached starts the asynchronous setup, once. When the core finishes
 * initializing, its handler scales the size for DPI, turns off browser UI features and starts
 * watching for process failures. A failed setup or a browser-process exit leads to a delayed retry
 * that can rebuild the control, while a render-process exit only reloads the URI. Each completed
 * navigation injects a script that posts body-height and key events back as web messages, then
 * reapplies the memory target.
 */
using System.Drawing;
using System.Dynamic;
using System.Text.Json;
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
    /// <summary>
    /// Volatile because recovery replaces this instance while other members may read it from other
    /// threads.
    /// </summary>
    private volatile WebView2 webView;
    /// <summary>
    /// True only between a successful core initialization (or a render reload) and a process
    /// failure or Dispose. While it is false, ExecuteAsync returns an empty string and the memory
    /// level is not applied.
    /// </summary>
    private volatile bool initialized;
    /// <summary>
    /// Stored so the level can be applied later, once the core exists and after each navigation.
    /// </summary>
    private CoreWebView2MemoryUsageTargetLevel memoryUsageTargetLevel;

    private readonly string uri;
    private readonly WebView2EnvironmentProvider environmentProvider;
    private readonly ILogger logger;
    /// <summary>
    /// Null means the panel fills its parent; otherwise the panel takes this size, which is later
    /// rescaled for DPI.
    /// </summary>
    private readonly Size? originalSize;

    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<IntPtr> BrowserHandleChanged;

    public Panel Content { get; }

    /// <summary>
    /// Returns IntPtr.Zero until the current control has a window handle; after recreation it
    /// refers to the new control.
    /// </summary>
    public IntPtr BrowserHandle => webView.IsHandleCreated ? webView.Handle : IntPtr.Zero;

    /// <summary>
    /// Lets ConvertWebMessage deserialize nested message objects into ExpandoObject instances.
    /// </summary>
    private static readonly JsonSerializerOptions jsonOptions = new()
    {
        Converters = { new ExpandoObjectConverter() }
    };

    public WebViewHost(string uri, Size? size, WebView2EnvironmentProvider environmentProvider, ILogger logger, bool isMemoryUsageActive = true)
    {
        this.uri = uri;
        this.environmentProvider = environmentProvider;
        this.logger = logger;
        memoryUsageTargetLevel = isMemoryUsageActive
            ? CoreWebView2MemoryUsageTargetLevel.Normal
            : CoreWebView2MemoryUsageTargetLevel.Low;
        originalSize = size;

        Content = new()
        {
            BackColor = Color.Transparent
        };
        Content.CreateControl();

        // A given size fixes the panel; without one, the panel docks to fill its parent.
        if (size != null)
        {
            Content.Size = size.Value;
        }
        else
        {
            Content.Dock = DockStyle.Fill;
        }

        // Only created and added here; the core is not initialized until NotifyHostAttached.
        webView = CreateWebView2();
        Content.Controls.Add(webView);
    }

    /// <summary>
    /// Starts the WebView2 initialization once Content has been placed in its
    /// final visible location.
    /// </summary>
    public void NotifyHostAttached()
    {
        // Later calls, and calls after Dispose, do nothing. The task is not awaited, because
        // InitializeAsync handles its own failures.
        if (disposed || initializationStarted)
        {
            return;
        }

        initializationStarted = true;
        _ = InitializeAsync();
    }

    private bool disposed;
    private bool initializationStarted;
    private bool browserExited;

    public async Task<string> ExecuteAsync(string javaScript)
    {
        // Runs on the UI thread and returns the JSON-encoded script result from
        // ExecuteScriptAsync, or an empty string before initialization.
        async Task<string> InvokeScriptExecuteOnUIThread()
        {
            if (!initialized)
            {
                return string.Empty;
            }
            return await webView.CoreWebView2.ExecuteScriptAsync(javaScript);
        }

        // Off the UI thread, Invoke runs the local function on the control's thread and hands back
        // its Task, which is awaited here.
        return await (webView.InvokeRequired ? (Task<string>)webView.Invoke((Func<Task<string>>)InvokeScriptExecuteOnUIThread) : InvokeScriptExecuteOnUIThread());
    }

    public void Navigate(string url)
    {
        // Before the core exists, the navigation is silently dropped.
        webView.CoreWebView2?.Navigate(url);
    }

    public void ShowDevTools()
    {
        webView.CoreWebView2?.OpenDevToolsWindow();
    }

    public void SetMemoryUsageActive(bool isActive)
    {
        memoryUsageTargetLevel = isActive
            ? CoreWebView2MemoryUsageTargetLevel.Normal
            : CoreWebView2MemoryUsageTargetLevel.Low;

        ApplyMemoryUsageTargetLevel();
    }

    /// <summary>
    /// Turns the message JSON into an ExpandoObject so handlers can read fields such as EventName
    /// through dynamic.
    /// </summary>
    public static object ConvertWebMessage(CoreWebView2WebMessageReceivedEventArgs e)
    {
        return JsonSerializer.Deserialize<ExpandoObject>(e.WebMessageAsJson, jsonOptions);
    }

    /// <summary>
    /// Setting disposed makes pending recovery tasks stop after their delay. Clearing initialized
    /// makes later ExecuteAsync calls return empty.
    /// </summary>
    public virtual void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        initialized = false;
        UnsubscribeWebView2Events(webView);

        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// ProcessFailed is not hooked here because the core does not exist yet; it is attached when
    /// initialization completes.
    /// </summary>
    private WebView2 CreateWebView2()
    {
        var wv = new WebView2()
        {
            DefaultBackgroundColor = Color.Transparent
        };
        wv.Dock = DockStyle.Fill;
        wv.CreateControl();
        wv.HandleCreated += OnBrowserHandleCreated;
        wv.CoreWebView2InitializationCompleted += OnCoreWebView2InitializationCompleted;
        wv.NavigationCompleted += OnNavigationCompleted;
        wv.WebMessageReceived += OnWebMessageReceived;
        return wv;
    }

    /// <summary>
    /// Mirrors the subscriptions from CreateWebView2 and the ProcessFailed hookup, so a replaced
    /// control no longer calls into this host.
    /// </summary>
    private void UnsubscribeWebView2Events(WebView2 wv)
    {
        wv.HandleCreated -= OnBrowserHandleCreated;
        wv.CoreWebView2InitializationCompleted -= OnCoreWebView2InitializationCompleted;
        wv.NavigationCompleted -= OnNavigationCompleted;
        wv.WebMessageReceived -= OnWebMessageReceived;
        try
        {
            if (wv.CoreWebView2 is not null)
            {
                wv.CoreWebView2.ProcessFailed -= OnProcessFailed;
            }
        }
        catch (Exception ex)
        {
            // The core may no longer be reachable once its browser process has exited.
            logger.LogDebug(ex, "WebView2 core was not reachable while detaching ProcessFailed.");
        }
    }

    /// <summary>
    /// A failed initialization is logged and retried after AutoRecoveryDelayMs unless the host is
    /// already disposed.
    /// </summary>
    private void OnCoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
    {
        if (!e.IsSuccess)
        {
            logger.LogError(e.InitializationException, "WebView2 core initialization failed. Scheduling auto-recovery in {DelayMs} ms.", AutoRecoveryDelayMs);
            if (!disposed)
            {
                _ = AutoRecoverAsync();
            }
            return;
        }

        logger.LogDebug($"Web View Host is initialized.");

        if (originalSize != null)
        {
            // Example: a scale of 1.5 turns 400x300 into 600x450. A scale within 1e-10 of 1 keeps
            // the original size.
            var dpiScale = NativeMethods.GetDpiScale(webView.Handle);
            var size = dpiScale.IsEqualTo(1d, 1e-10) ? originalSize.Value : new Size((int)(originalSize.Value.Width * dpiScale), (int)(originalSize.Value.Height * dpiScale));
            Content.Size = size;
        }

        // Set before the settings are applied, so scripts and memory changes are accepted from
        // this point on.
        initialized = true;

        webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
        webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
        webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
        webView.CoreWebView2.Settings.IsReputationCheckingRequired = false;
        webView.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
        webView.CoreWebView2.Settings.IsPinchZoomEnabled = false;
        webView.CoreWebView2.Settings.IsZoomControlEnabled = false;

        // Attached only now, because CoreWebView2 is null until initialization succeeds.
        webView.CoreWebView2.ProcessFailed += OnProcessFailed;
    }

    private void OnProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
    {
        switch (e.ProcessFailedKind)
        {
            case CoreWebView2ProcessFailedKind.BrowserProcessExited:
                logger.LogError("WebView2 browser process exited. Reason={Reason}. Scheduling full re-initialization in {DelayMs} ms.", e.Reason, AutoRecoveryDelayMs);
                initialized = false;
                // Tells AutoRecoverAsync that the whole control must be rebuilt before
                // initializing again.
                browserExited = true;
                if (!disposed)
                {
                    _ = AutoRecoverAsync();
                }
                break;
            case CoreWebView2ProcessFailedKind.RenderProcessExited:
                logger.LogError("WebView2 render process exited. Reason={Reason}. Scheduling reload in {DelayMs} ms.", e.Reason, AutoRecoveryDelayMs);
                // The control survives a render-process exit, so RenderRecoverAsync only navigates
                // back to the URI.
                initialized = false;
                if (!disposed)
                {
                    _ = RenderRecoverAsync();
                }
                break;
            // Unresponsive renderers and all other failure kinds are only logged; nothing is
            // recovered.
            case CoreWebView2ProcessFailedKind.RenderProcessUnresponsive:
                logger.LogWarning("WebView2 render process is unresponsive.");
                break;
            default:
                logger.LogWarning("WebView2 non-critical process failure (auto-recoverable). Kind={Kind}, Reason={Reason}.", e.ProcessFailedKind, e.Reason);
                break;
        }
    }

    /// <summary>
    /// Catches failures from obtaining the environment, from EnsureCoreWebView2Async or from the
    /// first navigation, then schedules a retry.
    /// </summary>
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
        // The environment comes from the shared provider, and the page is loaded only after the
        // core is ready.
        var environment = await environmentProvider.GetEnvironment();
        await webView.EnsureCoreWebView2Async(environment);
        webView.CoreWebView2.Navigate(uri);
    }

    private const int AutoRecoveryDelayMs = 1000;

    /// <summary>
    /// Makes one delayed attempt. If that attempt throws, it is only logged, and this method
    /// schedules nothing further.
    /// </summary>
    private async Task AutoRecoverAsync()
    {
        try
        {
            await Task.Delay(AutoRecoveryDelayMs);

            if (disposed)
            {
                return;
            }

            if (browserExited)
            {
                logger.LogInformation("WebView2 auto-recovery: recreating WebView2 control after browser process exit.");
                await RecreateWebView2Async();
                // Cleared only after recreation succeeds, so a failed rebuild leaves the flag set
                // for the next recovery.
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
    /// Control.Invoke is synchronous, so the returned task is already completed, or faulted with
    /// the recreation error.
    /// </summary>
    private Task<bool> RecreateWebView2Async()
    {
        var tcs = new TaskCompletionSource<bool>();

        void performRecreate()
        {
            try
            {
                // The old control is detached and removed before the new one is added, and it is
                // disposed only once the replacement is in place.
                var oldWebView = webView;
                UnsubscribeWebView2Events(oldWebView);
                Content.Controls.Remove(oldWebView);

                webView = CreateWebView2();
                Content.Controls.Add(webView);

                oldWebView.Dispose();
                tcs.TrySetResult(true);
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        }

        if (Content.InvokeRequired)
        {
            Content.Invoke(performRecreate);
        }
        else
        {
            performRecreate();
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
            // Marked ready before the reload finishes, so scripts may run against the page while
            // it is still loading.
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
        void apply()
        {
            webView.CoreWebView2.MemoryUsageTargetLevel = memoryUsageTargetLevel;
        }

        // Before initialization this does nothing; the stored level is applied after the next
        // navigation completes.
        if (!initialized || webView.CoreWebView2 == null)
        {
            return;
        }

        if (webView.InvokeRequired)
        {
            webView.Invoke(apply);
        }
        else
        {
            apply();
        }
    }

    private void OnBrowserHandleCreated(object sender, EventArgs e)
    {
        // Raised for every control this host creates, including replacements, so listeners can
        // pick up the new handle.
        BrowserHandleChanged?.Invoke(this, ((Control)sender).Handle);
    }

    private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        WebMessageReceived?.Invoke(this, e);
    }

    private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        var executeScript = @"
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

        // Not awaited. While initialized is false, ExecuteAsync returns an empty string and the
        // script is not run.
        _ = ExecuteAsync(executeScript);
        ApplyMemoryUsageTargetLevel();

        // Subscribers are raised after the script has been queued and the memory target applied.
        NavigationCompleted?.Invoke(this, e);
    }
}
