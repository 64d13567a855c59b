/*
 * Hosts one extra WebView2 browser window that reuses a CoreWebView2 environment handed in by its
 * creator and leaves routing decisions to the supplied callbacks. Loading the window starts
 * asynchronous setup, which configures settings, hooks events, injects the bridge script and then
 * navigates to the start address. Closing the window disposes the browser. Navigations and popup
 * requests are checked against the allow rule, so transfer links, disallowed web pages and new
 * windows are handed back to the creator instead of opening here.
 */
using System.Drawing;
using Microsoft.Web.WebView2.Core;
using WebView2Control = Microsoft.Web.WebView2.Wpf.WebView2;

namespace TeldeTec.Windows;

internal sealed class ClientBrowserWindow : System.Windows.Window
{
    private readonly WebView2Control _browser = new();
    private readonly CoreWebView2Environment _environment;
    private readonly Uri _initialUri;
    private readonly Func<Uri, bool> _isAllowed;
    private readonly Action<Uri> _openInternal;
    private readonly Action<Uri> _openExternal;
    private readonly Action<string> _handleTransfer;
    private readonly Action<object?, CoreWebView2WebMessageReceivedEventArgs> _webMessage;

    internal ClientBrowserWindow(
        CoreWebView2Environment environment,
        Uri initialUri,
        Func<Uri, bool> isAllowed,
        Action<Uri> openInternal,
        Action<Uri> openExternal,
        Action<string> handleTransfer,
        Action<object?, CoreWebView2WebMessageReceivedEventArgs> webMessage)
    {
        _environment = environment;
        _initialUri = initialUri;
        _isAllowed = isAllowed;
        _openInternal = openInternal;
        _openExternal = openExternal;
        _handleTransfer = handleTransfer;
        _webMessage = webMessage;
        Title = "技术群 · 新建窗口";
        Width = 1160;
        Height = 780;
        MinWidth = 820;
        MinHeight = 560;
        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
        Background = System.Windows.Media.Brushes.White;
        Icon = TechTreeIcon.CreateImageSource();
        Content = _browser;
        Loaded += async (_, _) => await InitializeAsync();
        Closed += (_, _) => _browser.Dispose();
    }

    private async Task InitializeAsync()
    {
        try
        {
            _browser.DefaultBackgroundColor = Color.FromArgb(243, 247, 245);
            // Everything below uses CoreWebView2, which is null until this await completes.
            await _browser.EnsureCoreWebView2Async(_environment);
            var core = _browser.CoreWebView2;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = true;
            core.Settings.UserAgent += " TechQun-Windows/0.5.1";
            core.NavigationStarting += NavigationStarting;
            core.NewWindowRequested += NewWindowRequested;
            core.WebMessageReceived += (sender, args) => _webMessage(sender, args);
            // The title is set through Dispatcher.Invoke, and a blank document title falls back to
            // the default caption the constructor sets.
            core.DocumentTitleChanged += (_, _) => Dispatcher.Invoke(() => Title = string.IsNullOrWhiteSpace(core.DocumentTitle) ? "技术群 · 新建窗口" : core.DocumentTitle + " · 技术群");
            // The bridge script is registered before Navigate so that it also runs in the first
            // document loaded.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(MainWindow.SecondaryBridgeScript());
            core.Navigate(_initialUri.ToString());
        }
        catch (Exception ex)
        {
            // Any setup failure is shown to the user, and the window closes instead of staying
            // blank.
            System.Windows.MessageBox.Show(this, ex.Message, "新建窗口加载失败", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            Close();
        }
    }

    private void NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs args)
    {
        // Addresses that do not parse as absolute URIs are left to proceed unchanged.
        if (!Uri.TryCreate(args.Uri, UriKind.Absolute, out var uri)) return;
        if (MainWindow.IsTransferLink(uri))
        {
            args.Cancel = true;
            _handleTransfer(uri.ToString());
            return;
        }
        // Only http and https addresses face the allow check, so other schemes that are not
        // transfer links still continue inside this window.
        if ((uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) && !_isAllowed(uri))
        {
            args.Cancel = true;
            _openExternal(uri);
        }
    }

    private void NewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs args)
    {
        if (!Uri.TryCreate(args.Uri, UriKind.Absolute, out var uri)) return;
        // Marking the request handled stops WebView2 from opening its own popup. Unlike
        // NavigationStarting, no scheme check happens here, so the allow rule alone picks internal
        // or external.
        args.Handled = true;
        if (_isAllowed(uri)) _openInternal(uri);
        else _openExternal(uri);
    }
}
