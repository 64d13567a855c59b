/*
 * Hosts the chat web client in a WebView2 window and bridges its pages to the transfer client and
 * the updater. Once the window has loaded, initialization creates one WebView2 environment and
 * filters navigation and pop-ups so that only http/https pages on the configured server's host
 * stay inside the app. It then injects the window.techqun bridge and navigates to the server.
 * Pages post JSON messages through that bridge, and WebMessage, shared by this window and every
 * secondary window, routes them to the embedded transfer form, the settings dialog or the update
 * path. An update downloads the installer to a temporary file, requires a valid Authenticode
 * signature, starts it and shuts the application down.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using TeldeTec.DownloadClient;
using WebView2Control = Microsoft.Web.WebView2.Wpf.WebView2;

namespace TeldeTec.Windows;

internal sealed class MainWindow : System.Windows.Window
{
    /// <summary>
    /// One static client serves every update download, so repeated updates reuse it instead of
    /// creating a new HttpClient each time.
    /// </summary>
    private static readonly HttpClient UpdateClient = new();
    private readonly WebView2Control _browser = new();
    private readonly ClientShellSettings _settings = ClientShellSettings.Load();
    /// <summary>
    /// Every transfer task from this window and its secondary windows lands on this one form, which
    /// is disposed together with the browser when the window closes.
    /// </summary>
    private readonly MainForm _transfer = new(string.Empty, integrated: true);
    /// <summary>
    /// Stays null until InitializeAsync sets it; navigation handlers are attached only after that,
    /// so OpenInternal can rely on it being set.
    /// </summary>
    private CoreWebView2Environment? _environment;

    internal MainWindow()
    {
        Title = "技术群";
        Width = 1280;
        Height = 820;
        MinWidth = 900;
        MinHeight = 600;
        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
        Background = System.Windows.Media.Brushes.White;
        Icon = TechTreeIcon.CreateImageSource();
        Content = _browser;
        // InitializeAsync catches its own failures, so no exception leaves this async handler.
        Loaded += async (_, _) => await InitializeAsync();
        Closed += (_, _) => { _browser.Dispose(); _transfer.Dispose(); };
    }

    private async Task InitializeAsync()
    {
        try
        {
            _browser.DefaultBackgroundColor = Color.FromArgb(243, 247, 245);
            // The user data folder sits in a WebView2 folder beside the settings file, and
            // secondary windows reuse this environment and therefore that folder.
            _environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Path.GetDirectoryName(ClientShellSettings.FilePath)!, "WebView2"));
            await _browser.EnsureCoreWebView2Async(_environment);
            var core = _browser.CoreWebView2;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            // Appending keeps the runtime's default user agent and adds the client token at its
            // end.
            core.Settings.UserAgent += " TechQun-Windows/0.5.1";
            // Unparseable addresses proceed untouched. Transfer links are cancelled and queued as
            // tasks, and off-host http/https pages are cancelled and opened in the system browser.
            // Any other scheme proceeds inside the WebView.
            core.NavigationStarting += (_, args) =>
            {
                if (!Uri.TryCreate(args.Uri, UriKind.Absolute, out var uri)) return;
                if (IsTransferLink(uri)) { args.Cancel = true; HandleTransfer(uri.ToString()); }
                else if ((uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) && !IsAllowed(uri)) { args.Cancel = true; OpenExternal(uri); }
            };
            core.NewWindowRequested += (_, args) =>
            {
                if (!Uri.TryCreate(args.Uri, UriKind.Absolute, out var uri)) return;
                // Marking the request handled stops WebView2 from opening its own pop-up. The page
                // then opens in an owned app window or goes through OpenExternal, which drops
                // schemes it doesn't handle.
                args.Handled = true;
                if (IsAllowed(uri)) OpenInternal(uri);
                else OpenExternal(uri);
            };
            core.WebMessageReceived += WebMessage;
            // This is awaited before Navigate so the first page already gets the bridge. The
            // injected script returns early when window.techqun already exists or the page has no
            // chrome.webview.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(SecondaryBridgeScript());
            core.Navigate(_settings.ServerUrl);
        }
        catch (Exception ex)
        {
            // On failure the window stays open with an empty browser, and only this message
            // reports the error.
            System.Windows.MessageBox.Show(this, ex.Message, "技术群加载失败", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// An argument that is not a transfer link still brings the window back: a minimized window is
    /// restored, shown and activated.
    /// </summary>
    internal void HandleExternalLaunch(string argument)
    {
        if (Uri.TryCreate(argument, UriKind.Absolute, out var uri) && IsTransferLink(uri)) HandleTransfer(argument);
        if (WindowState == System.Windows.WindowState.Minimized) WindowState = System.Windows.WindowState.Normal;
        Show();
        Activate();
    }

    internal static bool IsTransferLink(Uri uri) =>
        uri.Scheme.Equals("quareren-transfer", StringComparison.OrdinalIgnoreCase) || uri.Scheme.Equals("teldetec", StringComparison.OrdinalIgnoreCase);

    private bool IsAllowed(Uri uri) =>
        (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) && uri.Host.Equals(new Uri(_settings.ServerUrl).Host, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Each allowed pop-up becomes a window owned by this one. It shares the environment and is
    /// given the same predicates and handlers, including WebMessage.
    /// </summary>
    private void OpenInternal(Uri uri) =>
        new ClientBrowserWindow(_environment!, uri, IsAllowed, OpenInternal, OpenExternal, HandleTransfer, WebMessage) { Owner = this }.Show();

    // 只把 http/https 地址交给系统浏览器；快传链接交给内置快传，其他协议（file: 等）不打开。
    private void OpenExternal(Uri uri)
    {
        if (IsTransferLink(uri)) HandleTransfer(uri.ToString());
        else if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
    }

    private void HandleTransfer(string link) => _transfer.AddExternalTask(link);

    // 主窗口与每个新建窗口的网页消息：{ type, link, relativePaths, version, url }。
    private void WebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        try
        {
            using var message = JsonDocument.Parse(args.WebMessageAsJson);
            var root = message.RootElement;
            // A missing property or a JSON null gives "". A non-string value makes GetString
            // throw, which ends in the message box below.
            string Text(string name) => root.TryGetProperty(name, out var value) ? value.GetString() ?? "" : "";
            switch (Text("type"))
            {
                case "download-file":
                    // Cancelling the folder picker gives null, so no task is added.
                    if (ChooseSaveDirectory() is { } fileDirectory) _transfer.AddExternalFileTask(Text("link"), fileDirectory);
                    break;
                case "download-folder":
                    if (ChooseSaveDirectory() is { } folderDirectory) _transfer.AddExternalFolderTask(Text("link"), folderDirectory);
                    break;
                case "upload-files":
                    // Both lists come from the same files array in the bridge script, paths as
                    // CoreWebView2File objects and relativePaths in the JSON. A missing
                    // relativePaths property throws.
                    var paths = args.AdditionalObjects.OfType<CoreWebView2File>().Select(file => file.Path).ToList();
                    var relativePaths = root.GetProperty("relativePaths").EnumerateArray().Select(item => item.GetString() ?? "").ToList();
                    _transfer.AddExternalUploadTask(Text("link"), paths, relativePaths);
                    break;
                case "open-settings":
                    var settings = new ClientSettingsWindow(_settings.ServerUrl) { Owner = this };
                    // Only a confirmed dialog changes, saves and reloads the address. Secondary
                    // windows are left as they are.
                    if (settings.ShowDialog() != true) break;
                    _settings.ServerUrl = settings.ServerUrl;
                    _settings.Save();
                    // Only the main browser navigates to the new address.
                    _browser.CoreWebView2.Navigate(_settings.ServerUrl);
                    break;
                case "update-client":
                    var installer = new Uri(Text("url"));
                    if (!IsAllowed(installer)) throw new InvalidOperationException("更新地址不属于当前服务器");
                    if (installer.Scheme != Uri.UriSchemeHttps && !installer.IsLoopback) throw new InvalidOperationException("非本机更新地址必须使用 HTTPS");
                    // The message handler does not wait for the download; UpdateClientAsync
                    // reports its own errors.
                    _ = UpdateClientAsync(Text("version"), installer);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Every failure of a page request, including a malformed message, ends here as a
            // warning instead of an unhandled exception.
            System.Windows.MessageBox.Show(this, ex.Message, "操作失败", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }

    private string? ChooseSaveDirectory()
    {
        using var dialog = new FolderBrowserDialog { Description = "选择保存位置", UseDescriptionForTitle = true };
        return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dialog.SelectedPath : null;
    }

    private async Task UpdateClientAsync(string version, Uri installer)
    {
        var window = new ClientUpdateWindow(version) { Owner = this };
        window.Show();
        // A fresh GUID per attempt means two updates never write to the same temporary file.
        var path = Path.Combine(Path.GetTempPath(), $"TechQunSetup-{Guid.NewGuid():N}.exe");
        try
        {
            // ResponseHeadersRead lets the body stream in while progress is reported, and the
            // window's token cancels the request, the reads and the writes.
            using (var response = await UpdateClient.GetAsync(installer, HttpCompletionOption.ResponseHeadersRead, window.CancellationToken))
            {
                response.EnsureSuccessStatusCode();
                // This is null when the server sends no Content-Length, and it is passed on to
                // Report as it is.
                var total = response.Content.Headers.ContentLength;
                await using var source = await response.Content.ReadAsStreamAsync(window.CancellationToken);
                await using var target = File.Create(path);
                var buffer = new byte[81920];
                var watch = Stopwatch.StartNew();
                long received = 0;
                for (int count; (count = await source.ReadAsync(buffer, window.CancellationToken)) > 0;)
                {
                    await target.WriteAsync(buffer.AsMemory(0, count), window.CancellationToken);
                    received += count;
                    // The 0.001 s floor avoids dividing by zero. A first read of 81920 bytes at
                    // 0.0005 s gives 81920 / 0.001 = 81,920,000 bytes a second.
                    window.Report(received, total, received / Math.Max(0.001, watch.Elapsed.TotalSeconds));
                }
            }
            // The signature check comes after the block closes, so the target stream is disposed
            // and the file is complete before it is checked and started.
            if (!IsSignedInstaller(path)) throw new InvalidDataException("安装程序没有有效的数字签名，已停止更新");
            window.BeginInstalling();
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            // The application shuts down only after the installer process has been started.
            System.Windows.Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            // File.Delete does not throw for a file never created, so this cleanup holds for
            // failures before File.Create too. A cancellation closes the window without a message.
            File.Delete(path);
            window.Close();
            if (ex is not OperationCanceledException)
                System.Windows.MessageBox.Show(this, ex.Message, "客户端更新失败", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }

    // 安装程序须有 Windows 认可的 Authenticode 签名（WinVerifyTrust，WINTRUST_ACTION_GENERIC_VERIFY_V2，不弹界面）。
    private static bool IsSignedInstaller(string path)
    {
        var file = new WinTrustFileInfo { Size = Marshal.SizeOf<WinTrustFileInfo>(), FilePath = path };
        var filePointer = Marshal.AllocHGlobal(file.Size);
        // StructureToPtr copies FilePath into native memory. DestroyStructure in the finally block
        // releases that copy before FreeHGlobal frees the block itself.
        Marshal.StructureToPtr(file, filePointer, false);
        try
        {
            var data = new WinTrustData { Size = Marshal.SizeOf<WinTrustData>(), UiChoice = 2, UnionChoice = 1, File = filePointer };
            // Only a result of 0 counts as signed; every other status, including an unsigned file,
            // returns false.
            return WinVerifyTrust(IntPtr.Zero, new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"), ref data) == 0;
        }
        finally { Marshal.DestroyStructure<WinTrustFileInfo>(filePointer); Marshal.FreeHGlobal(filePointer); }
    }

    /// <summary>
    /// The field order and sizes have to match the native WINTRUST_FILE_INFO layout, because
    /// WinVerifyTrust reads this memory directly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public int Size;
        public string FilePath;
        public IntPtr File;
        public IntPtr KnownSubject;
    }

    /// <summary>
    /// This mirrors the native WINTRUST_DATA layout. Unset fields stay zero, and File points at the
    /// marshaled file info.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public int Size;
        public IntPtr PolicyCallbackData, SipClientData;
        public int UiChoice, RevocationChecks, UnionChoice;
        public IntPtr File;
        public int StateAction;
        public IntPtr StateData, UrlReference;
        public int ProviderFlags, UiContext;
        public IntPtr SignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr window, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WinTrustData data);

    // 每个页面加载前注入：页面通过 window.techqun 调用客户端。
    internal static string SecondaryBridgeScript() => """
        (() => {
          if (window.techqun || !window.chrome || !window.chrome.webview) return;
          const post = message => window.chrome.webview.postMessage(message);
          window.techqun = {
            downloadFile: link => post({ type: 'download-file', link }),
            downloadFolder: link => post({ type: 'download-folder', link }),
            uploadFiles: (link, files) => window.chrome.webview.postMessageWithAdditionalObjects(
              { type: 'upload-files', link, relativePaths: Array.from(files, file => file.webkitRelativePath || file.name) }, files),
            openSettings: () => post({ type: 'open-settings' }),
            updateClient: (version, url) => post({ type: 'update-client', version, url })
          };
        })();
        """;
}
