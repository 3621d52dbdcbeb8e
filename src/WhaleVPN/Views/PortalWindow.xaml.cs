/*
 * Hosts the portal site in a WebView2 control, but fetches each page's HTML itself, adds a base
 * tag so relative links resolve against the portal base URL, and loads it with NavigateToString.
 * Navigations to portal URLs are cancelled and sent back through that same fetch, while other URLs
 * load normally. Pages talk to the client through web messages: handing an account to the main
 * window, proxying form POSTs whose replies come back through a JavaScript callback, opening links
 * and exiting. Closing this window also closes a hidden main window unless the close started from
 * the portal's exit message.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media;

namespace WhaleVPN.Views;

public partial class PortalWindow : Window
{
    private readonly string _homeUrl;
    private readonly MainWindow _mainWindow;
    /// <summary>
    /// A separate client from ApiService's, without its default headers, used for page fetches and
    /// proxied POSTs.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(12) };

    public PortalWindow(string homeUrl, MainWindow mainWindow)
    {
        InitializeComponent();
        _homeUrl = homeUrl;
        _mainWindow = mainWindow;
        Loaded += PortalWindow_Loaded;
        Closed += PortalWindow_Closed;
    }

    [DllImport("gdi32.dll")]
    static extern IntPtr CreateRoundRectRgn(int x1, int y1, int x2, int y2, int cx, int cy);
    [DllImport("user32.dll")]
    static extern int SetWindowRgn(IntPtr hWnd, IntPtr hRgn, bool bRedraw);

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        IntPtr h = new WindowInteropHelper(this).Handle;
        // WPF sizes are device-independent, so they are scaled to pixels: Width 900 at 150% gives
        // 1350 px and a 24 px corner.
        double dpi = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
        int w = (int)(this.Width * dpi), ht = (int)(this.Height * dpi), cr = (int)(16 * dpi);
        SetWindowRgn(h, CreateRoundRectRgn(0, 0, w, ht, cr, cr), true);
    }

    private async void PortalWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // The browser is told to use no proxy server.
        var options = new CoreWebView2EnvironmentOptions("--no-proxy-server --proxy-bypass-list=<-loopback> --disable-features=BlockInsecurePrivateNetworkRequests");
        var userDataFolder = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Whale2", "WebView2");
        var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder, options);
        // CoreWebView2 is null until this completes, so every setting and handler below must come
        // after it.
        await Web.EnsureCoreWebView2Async(env);
        Web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
        Web.CoreWebView2.Settings.AreDevToolsEnabled = false;
        Web.CoreWebView2.Settings.IsStatusBarEnabled = false;
        // Hides the native loading overlay once any page, including the loading page itself,
        // finishes.
        Web.CoreWebView2.NavigationCompleted += (_, _) => NativeLoading.Visibility = Visibility.Collapsed;
        // Only the pages that the client itself loads (NavigateToString, so about:blank) or the
        // portal's own site may send messages; an outside site that a link opens may not.
        Web.CoreWebView2.WebMessageReceived += (_, args) =>
        {
            if (args.Source.StartsWith("about:blank", StringComparison.OrdinalIgnoreCase) || NormalizePortalUrl(args.Source) != null)
                HandleWebMessage(args.WebMessageAsJson);
        };
        Web.CoreWebView2.NavigationStarting += async (_, args) =>
        {
            string? normalized = NormalizePortalUrl(args.Uri);
            // Non-portal URLs and about:blank, which string-loaded pages report, navigate
            // normally; skipping about:blank keeps NavigateToString from being intercepted again
            // in an endless loop.
            if (normalized == null) return;
            args.Cancel = true;
            await LoadHtmlAsync(normalized);
        };

        await LoadHtmlAsync(_homeUrl);
    }

    private async Task LoadHtmlAsync(string url)
    {
        // Both the native overlay and an in-browser spinner page show while the HTML is fetched.
        NativeLoading.Visibility = Visibility.Visible;
        ShowLoadingPage();
        try
        {
            string html = await _http.GetStringAsync(url);
            // TrimEnd plus "/" makes the base end in exactly one slash whether or not the
            // configured URL already has one.
            string baseUrl = AppConfig.PcClientBaseUrl.TrimEnd('/') + "/";
            // Only a bare, case-insensitive "<head>" tag matches; a head tag with attributes gets
            // no base tag, and relative links on that page are left unresolved.
            if (html.Contains("<head>", StringComparison.OrdinalIgnoreCase))
            {
                html = html.Replace("<head>", $"<head><base href=\"{baseUrl}\">", StringComparison.OrdinalIgnoreCase);
            }

            Web.CoreWebView2.NavigateToString(html);
        }
        catch (Exception ex)
        {
            // The message and URL are HTML-encoded before being placed into the error page markup.
            string error = System.Net.WebUtility.HtmlEncode(ex.Message);
            Web.CoreWebView2.NavigateToString($@"<!doctype html><html><head><meta charset='utf-8'><style>body{{font-family:Microsoft YaHei;background:#eff6ff;color:#1e293b;padding:32px}}.box{{background:#fff;border-radius:16px;padding:24px;box-shadow:0 10px 30px rgba(37,99,235,.12)}}h2{{color:#1e40af}}</style></head><body><div class='box'><h2>内嵌页面加载失败</h2><p>{error}</p><p>{System.Net.WebUtility.HtmlEncode(url)}</p><p>请确认网站 http://whale.vendor.example 正在运行。</p></div></body></html>");
        }
    }

    private void ShowLoadingPage()
    {
        // Guards calls made before the WebView2 core exists.
        if (Web.CoreWebView2 == null) return;
        Web.CoreWebView2.NavigateToString(@"<!doctype html><html><head><meta charset='utf-8'><style>html,body{margin:0;height:100%;font-family:Microsoft YaHei;background:#eff6ff;color:#1e40af}.wrap{height:100%;display:flex;align-items:center;justify-content:center;flex-direction:column;gap:14px}.spinner{width:46px;height:46px;border-radius:50%;border:4px solid #bfdbfe;border-top-color:#2563eb;animation:s .8s linear infinite}@keyframes s{to{transform:rotate(360deg)}}.txt{font-size:14px;font-weight:800}</style></head><body><div class='wrap'><div class='spinner'></div><div class='txt'>加载中...</div></div></body></html>");
    }

    /// <summary>
    /// Returns the URL to load for portal addresses and null for everything else. URLs under the
    /// portal base or the fixed portal host pass as they are, about:blank is refused, and a
    /// relative URI is resolved against the base with one trailing slash, so "page.html" becomes
    /// base + "/page.html". Absolute URLs on other hosts give null.
    /// </summary>
    private string? NormalizePortalUrl(string uri)
    {
        // 官网内嵌域名优先放行
        if (uri.StartsWith(AppConfig.PcClientBaseUrl, StringComparison.OrdinalIgnoreCase))
            return uri;
        if (uri.StartsWith("http://whale.vendor.example/", StringComparison.OrdinalIgnoreCase))
            return uri;
        if (uri.StartsWith("about:blank", StringComparison.OrdinalIgnoreCase)) return null;
        if (Uri.TryCreate(uri, UriKind.RelativeOrAbsolute, out var parsed) && !parsed.IsAbsoluteUri)
            return new Uri(new Uri(AppConfig.PcClientBaseUrl.TrimEnd('/') + "/"), uri).ToString();
        return null;
    }

    private async void HandleWebMessage(string json)
    {
        // async void, so every exception is swallowed here rather than reaching the dispatcher.
        try
        {
            var msg = ParsePortalMessage(json);
            if (msg == null) return;

            if (msg.Action == "connect" && !string.IsNullOrWhiteSpace(msg.Account) && !string.IsNullOrWhiteSpace(msg.Password))
            {
                // Type 1 stays 1; any other value, including a missing type read as 0, becomes 3.
                int portalType = msg.Type == 1 ? 1 : 3;
                if (_mainWindow.WindowState == WindowState.Minimized)
                    _mainWindow.WindowState = WindowState.Normal;
                _mainWindow.Show();
                _mainWindow.ShowInTaskbar = true;
                _mainWindow.Activate();
                _mainWindow.Focus();
                _mainWindow.SetPortalAccount(msg.Account, msg.Password, portalType, msg.ExpireAt, this);
                Hide();
                // 强制前台
                _mainWindow.Topmost = true;
                _mainWindow.Topmost = false;
            }
            else if (msg.Action == "post" && !string.IsNullOrWhiteSpace(msg.Url) && msg.RequestId != null)
            {
                await HandlePortalPostAsync(msg);
            }
            else if (msg.Action == "openExternal" && !string.IsNullOrWhiteSpace(msg.Url))
            {
                // Only portal URLs, including relative ones resolved to the base, are opened in
                // the default browser.
                string? normalized = NormalizePortalUrl(msg.Url);
                if (normalized != null)
                {
                    System.Diagnostics.Process.Start(
                        new System.Diagnostics.ProcessStartInfo(normalized) { UseShellExecute = true });
                }
            }
            else if (msg.Action == "openOfficialWebsite")
            {
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo("https://www.vendor.example") { UseShellExecute = true });
            }
            else if (msg.Action == "exitClient")
            {
                // The Closed handler reads IsClosingFromPortal to decide whether it also closes
                // the main window.
                _mainWindow.ForceExitFromPortal();
                Close();
            }
        }
        catch { }
    }

    private async Task HandlePortalPostAsync(PortalMessage msg)
    {
        // The URL is checked again, so only portal addresses are posted to.
        string? url = NormalizePortalUrl(msg.Url!);
        if (url == null || msg.RequestId == null) return;

        // Missing data posts an empty form.
        var data = msg.Data ?? new Dictionary<string, string>();
        using var content = new FormUrlEncodedContent(data);

        string response;
        try
        {
            var res = await _http.PostAsync(url, content);
            // The body is returned whatever the HTTP status; only exceptions produce the synthetic
            // Code 500 JSON below.
            response = await res.Content.ReadAsStringAsync();
        }
        catch (Exception ex)
        {
            response = JsonSerializer.Serialize(new { Code = 500, Message = "网络错误：" + ex.Message, Data = new { } });
        }

        // Both values are JSON-serialized so they become JavaScript string literals, for example
        // __pcReceive("r1", "{\"a\":1}"); the page must parse the second argument itself, and the
        // call does nothing if __pcReceive is undefined.
        string js = $"window.__pcReceive && window.__pcReceive({JsonSerializer.Serialize(msg.RequestId)}, {JsonSerializer.Serialize(response)});";
        await Web.CoreWebView2.ExecuteScriptAsync(js);
    }

    private PortalMessage? ParsePortalMessage(string json)
    {
        try
        {
            // A page that posts a string makes WebMessageAsJson a quoted JSON string, which is
            // unwrapped once before parsing the message inside.
            if (json.StartsWith("\""))
            {
                string? inner = JsonSerializer.Deserialize<string>(json);
                if (!string.IsNullOrWhiteSpace(inner))
                    return JsonSerializer.Deserialize<PortalMessage>(inner);
            }
            // A blank inner string falls through to here, where parsing a string as an object
            // fails and null is returned.
            return JsonSerializer.Deserialize<PortalMessage>(json);
        }
        catch { return null; }
    }

    private class PortalMessage
    {
        [JsonPropertyName("action")] public string? Action { get; set; }
        [JsonPropertyName("account")] public string? Account { get; set; }
        [JsonPropertyName("password")] public string? Password { get; set; }
        [JsonPropertyName("type")] public int Type { get; set; }
        [JsonPropertyName("expireAt")] public string? ExpireAt { get; set; }
        [JsonPropertyName("url")] public string? Url { get; set; }
        [JsonPropertyName("requestId")] public string? RequestId { get; set; }
        [JsonPropertyName("data")] public Dictionary<string, string>? Data { get; set; }
    }

    private void PortalWindow_Closed(object? sender, EventArgs e)
    {
        // Leaves the main window alone when it is showing or when the portal's exit message
        // started the close.
        if (!_mainWindow.IsVisible && !_mainWindow.IsClosingFromPortal)
        {
            _mainWindow.Close();
        }
    }

    private void TitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, hence the check.
        if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            DragMove();
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
