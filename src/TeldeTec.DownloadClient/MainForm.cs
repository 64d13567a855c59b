/*
 * Lists upload and download transfer tasks as cards and turns launch links into new tasks. Links
 * come from the constructor argument, from a named pipe when the form runs standalone, or from the
 * internal AddExternal methods. ParseTaskUri takes an HTTP(S) task address from a link's query,
 * and the link's host decides whether a file download, a file or folder upload, or a folder
 * download starts. Every card gets the same HttpClient and the same three-slot semaphore, and
 * reports back through RefreshSummary, which recounts both tabs and shows only the selected
 * direction's cards. Standalone, the form keeps a tray icon and hides on close until exit is
 * chosen.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO.Pipes;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows.Forms;

namespace TeldeTec.DownloadClient;
internal sealed class MainForm : Form
{
    /// <summary>
    /// The listener in ListenAsync opens its pipe server under this name, so any sender must
    /// connect with the same string.
    /// </summary>
    internal const string SharedPipeName = "QuareRenFastTransfer.v1";
    /// <summary>
    /// Built once and shared by this form and every card it creates, so connection settings set in
    /// CreateClient apply to all transfers.
    /// </summary>
    private static readonly HttpClient Client = CreateClient();
    /// <summary>
    /// _parallel starts with 3 of 3 slots and the same instance is passed to every card; _tasks is
    /// the scrolling host whose child controls are the cards themselves.
    /// </summary>
    private readonly SemaphoreSlim _parallel = new(3, 3); private readonly Panel _tasks = new() { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(14) }; private readonly Label _summary = new() { AutoSize = true, ForeColor = Color.FromArgb(81, 103, 93), Text = "暂无传输任务" }; private readonly Button _clear = new() { Text = "清空列表", AutoSize = true, Enabled = false }; private readonly Button _uploadTab = new() { Text = "上传 (0)", AutoSize = true }; private readonly Button _downloadTab = new() { Text = "下载 (0)", AutoSize = true };
    /// <summary>
    /// _tray stays null in integrated mode. _exiting tells a real exit apart from a close that only
    /// hides the window. _lifetime stops the pipe listener. _showDownloads picks which direction's
    /// cards are visible.
    /// </summary>
    private readonly TextBox _savePath = new() { BorderStyle = BorderStyle.None, ReadOnly = true, TabStop = false }; private readonly NotifyIcon? _tray; private readonly CancellationTokenSource _lifetime = new(); private TransferSettings _settings; private bool _exiting; private readonly bool _integrated; private bool _showDownloads;
    public MainForm(string launchArgument, bool integrated = false)
    {
        Text = integrated ? "技术群 · 快传任务" : "技术群快传插件"; Width = 1080; Height = 620; MinimumSize = new Size(900, 460); StartPosition = FormStartPosition.CenterScreen;
        // Settings load here, before the footer reads SaveDirectory. The fill panel is added
        // before the header and footer because WinForms docks later-added controls first, so the
        // cards get only the space the header and footer leave.
        BackColor = Color.FromArgb(242, 247, 245); Font = new("Microsoft YaHei UI", 9); _integrated = integrated; _settings = TransferSettings.Load(); Controls.Add(_tasks);

        // The header is 122 high: 13 top padding + 57 text panel + 42 tab row + 9 bottom padding =
        // 121.
        Panel header = new() { Dock = DockStyle.Top, Height = 122, BackColor = Color.White, Padding = new Padding(24, 13, 20, 9) };
        Panel headerText = new() { Dock = DockStyle.Top, Height = 57 }; headerText.Controls.Add(new Label { Text = "技术群快传", Dock = DockStyle.Top, Height = 31, Font = new(Font.FontFamily, 17, FontStyle.Bold), ForeColor = Color.FromArgb(18, 89, 67) });
        headerText.Controls.Add(new Label { Text = "局域网优先 · 三任务并发 · 断点续传", Dock = DockStyle.Bottom, Height = 22, ForeColor = Color.FromArgb(103, 123, 113) });
        FlowLayoutPanel tabs = new() { Dock = DockStyle.Bottom, Height = 42, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(0, 4, 0, 0) };
        StyleTab(_uploadTab, true); StyleTab(_downloadTab, false); StyleButton(_clear); _clear.Margin = new Padding(18, 0, 0, 0);
        // The upload tab passes false and the download tab passes true, matching the meaning of
        // _showDownloads.
        _uploadTab.Click += (_, _) => SetTab(false); _downloadTab.Click += (_, _) => SetTab(true); _clear.Click += (_, _) => ClearTasks();
        tabs.Controls.Add(_uploadTab); tabs.Controls.Add(_downloadTab); tabs.Controls.Add(_clear); header.Controls.Add(headerText); header.Controls.Add(tabs);

        TableLayoutPanel footer = new() { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(14, 9, 18, 9), BackColor = Color.White, ColumnCount = 4, RowCount = 1 };
        // Four columns: a fixed 78 for the label, the rest for the path box, 54 for the browse
        // button and 180 for the summary text.
        footer.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 78)); footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 54)); footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180));
        Label pathLabel = new() { Text = "保存位置", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(45, 82, 68) };
        _savePath.Text = _settings.SaveDirectory; _savePath.Dock = DockStyle.Fill; _savePath.Margin = new Padding(0, 9, 8, 0); _savePath.BackColor = Color.White;
        Button browse = new() { Text = "📁", AccessibleName = "选择保存文件夹", Dock = DockStyle.Fill, Margin = new Padding(0, 0, 10, 0), Font = new Font("Segoe UI Emoji", 13) }; StyleButton(browse); new ToolTip().SetToolTip(browse, "选择保存文件夹"); browse.Click += (_, _) => ChooseFolder();
        _summary.Dock = DockStyle.Fill; _summary.TextAlign = ContentAlignment.MiddleRight;
        footer.Controls.Add(pathLabel, 0, 0); footer.Controls.Add(_savePath, 1, 0); footer.Controls.Add(browse, 2, 0); footer.Controls.Add(_summary, 3, 0); Controls.Add(footer); Controls.Add(header);

        // The tray menu and icon exist only when standalone; an integrated form never hides to the
        // tray.
        if (!integrated)
        {
            ContextMenuStrip menu = new(); menu.Items.Add("显示主窗口", null, (_, _) => RestoreWindow()); menu.Items.Add("退出", null, (_, _) => ExitApplication());
            _tray = new NotifyIcon { Icon = SystemIcons.Information, Text = "技术群快传插件", Visible = true, ContextMenuStrip = menu }; _tray.DoubleClick += (_, _) => RestoreWindow();
        }
        // Each resize restacks the cards to the new width. Closing is cancelled and turned into
        // hiding unless ExitApplication has set _exiting first.
        Resize += (_, _) => { RelayoutCards(); if (!_integrated && WindowState == FormWindowState.Minimized) HideToTray(); }; FormClosing += (_, eventArgs) => { if (!_exiting) { eventArgs.Cancel = true; HideToTray(); } };
        // By Shown the window handle exists, which the listener's BeginInvoke needs. The listener
        // task is not awaited and runs until _lifetime is cancelled.
        Shown += (_, _) => { if (!_integrated) ListenAsync(_lifetime.Token); if (!string.IsNullOrWhiteSpace(launchArgument)) AddLaunch(launchArgument); };
    }

    /// <summary>
    /// Redirects are followed and connecting gives up after 6 seconds. The overall timeout is
    /// infinite so that long transfers are not cut off by HttpClient's default 100 seconds.
    /// </summary>
    private static HttpClient CreateClient() { HttpClient client = new(new SocketsHttpHandler { AllowAutoRedirect = true, ConnectTimeout = TimeSpan.FromSeconds(6) }) { Timeout = Timeout.InfiniteTimeSpan }; client.DefaultRequestHeaders.UserAgent.ParseAdd("QuareRen-FastTransfer/1.3.5"); return client; }

    private async Task ListenAsync(CancellationToken token)
    {
        // Each pass serves one sender. It makes a fresh single-instance server, reads the whole
        // message, then loops to wait for the next one.
        while (!token.IsCancellationRequested)
        {
            try
            {
                using NamedPipeServerStream pipe = new(SharedPipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                // ReadToEndAsync finishes only when the sender closes its end, so a sender must
                // disconnect before its link is handled.
                await pipe.WaitForConnectionAsync(token); using var reader = new StreamReader(pipe); string value = await reader.ReadToEndAsync(token);
                // The await may resume off the UI thread, so adding the card and restoring the
                // window are posted to the form's thread.
                if (!string.IsNullOrWhiteSpace(value)) BeginInvoke(() => { AddLaunch(value.Trim()); RestoreWindow(); });
            }
            catch (OperationCanceledException) { break; } catch { await Task.Delay(500, token); }
        }
    }

    /// <summary>
    /// The Uri constructor throws on a malformed link before ParseTaskUri runs, and the catch below
    /// shows that message too.
    /// </summary>
    private void AddLaunch(string argument)
    {
        try {
            Uri source = new(argument);
            // Hosts are compared ignoring case, so a link with host "Folder" still reaches
            // AddFolderAsync. Upload and folder tasks start without being awaited, and each
            // reports its own errors.
            if (source.Host.Equals("upload", StringComparison.OrdinalIgnoreCase)) { _ = AddUploadAsync(ParseTaskUri(argument), false); return; }
            if (source.Host.Equals("upload-folder", StringComparison.OrdinalIgnoreCase)) { _ = AddUploadAsync(ParseTaskUri(argument), true); return; }
            if (source.Host.Equals("folder", StringComparison.OrdinalIgnoreCase)) { _ = AddFolderAsync(ParseTaskUri(argument)); return; }
            // Any host other than the three above is treated as a single-file download into the
            // current default directory.
            Uri taskUri = ParseTaskUri(argument); var card = new TransferTaskCard(taskUri, _settings.SaveDirectory, Client, _parallel, RefreshSummary, null); AddCard(card); card.StartAsync(); }
        catch (Exception exception) { MessageBox.Show(this, exception.Message, "无法创建快传任务", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    internal void AddExternalTask(string argument) { AddLaunch(argument); RestoreWindow(); }

    /// <summary>
    /// Unlike AddLaunch, this accepts only the download host and a caller-given directory, which
    /// must be fully qualified and is normalised by GetFullPath.
    /// </summary>
    internal void AddExternalFileTask(string argument, string saveDirectory) {
        try {
            Uri source = new(argument);
            if (!source.Host.Equals("download", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("文件下载链接无效");
            if (string.IsNullOrWhiteSpace(saveDirectory) || !Path.IsPathFullyQualified(saveDirectory)) throw new InvalidOperationException("保存位置无效");
            Uri taskUri = ParseTaskUri(argument);
            var card = new TransferTaskCard(taskUri, Path.GetFullPath(saveDirectory), Client, _parallel, RefreshSummary, null); AddCard(card); card.StartAsync(); RestoreWindow();
        }
        catch (Exception exception) { MessageBox.Show(this, exception.Message, "无法创建文件下载任务", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    internal void AddExternalUploadTask(string argument, IReadOnlyList<string> localPaths, IReadOnlyList<string> relativePaths) {
        try {
            Uri source = new(argument);
            if (!source.Host.Equals("upload", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("拖拽上传链接无效");
            // The two lists are matched by index, so they must have the same non-zero length,
            // capped at 5000 entries.
            if (localPaths.Count == 0 || localPaths.Count != relativePaths.Count || localPaths.Count > 5000) throw new InvalidOperationException("拖拽文件清单无效或数量过多");
            // Relative paths are switched to forward slashes. Entries are silently dropped if the
            // local path is not absolute or no longer exists, or if the relative path is blank;
            // for example, 4 dropped files with one since deleted leave 3.
            var files = localPaths.Select((path, index) => (path, relative: relativePaths[index].Replace('\\', '/'))).Where(item => Path.IsPathFullyQualified(item.path) && File.Exists(item.path) && !string.IsNullOrWhiteSpace(item.relative)).ToList();
            if (files.Count == 0) throw new InvalidOperationException("没有找到可上传的本地文件");
            _ = AddDroppedUploadsAsync(ParseTaskUri(argument), files); RestoreWindow();
        }
        catch (Exception exception) { MessageBox.Show(this, exception.Message, "无法创建拖拽快传任务", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    /// <summary>
    /// The upload bootstrap is fetched once, and every card created from this drop shares one
    /// UploadConflictPolicy instance.
    /// </summary>
    private async Task AddDroppedUploadsAsync(Uri taskUri, IReadOnlyList<(string path, string relative)> files) {
        try {
            using HttpResponseMessage response = await Client.GetAsync(taskUri);
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException(await TransferTaskCard.ErrorAsync(response, "上传任务无效或已经过期"));
            UploadBootstrap bootstrap = await response.Content.ReadFromJsonAsync<UploadBootstrap>(new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? throw new InvalidOperationException("上传任务数据无效");
            UploadConflictPolicy policy = new();
            // Files whose relative path has a slash are grouped by first segment, ignoring case,
            // giving one folder card per top folder. For example, "Docs/a.txt" and "docs/b/c.txt"
            // form one group whose key is the first-seen "Docs".
            foreach (var group in files.Where(file => file.relative.Contains('/')).GroupBy(file => file.relative.Split('/', 2)[0], StringComparer.OrdinalIgnoreCase).ToList()) {
                var groupFiles = group.ToList();
                // The local root is derived from the group's first file only.
                var card = new FolderUploadTaskCard(group.Key, LocalFolderRoot(groupFiles[0].path, groupFiles[0].relative), new Uri(bootstrap.InitUrl), groupFiles, Client, _parallel, RefreshSummary, policy);
                AddCard(card); card.StartAll();
            }
            // Files with no folder part each get their own upload card, with the relative name
            // passed as the remote name.
            foreach (var (path, relative) in files.Where(file => !file.relative.Contains('/'))) {
                var upload = new UploadTaskCard(new Uri(bootstrap.InitUrl), path, Client, _parallel, RefreshSummary, relative, policy); AddCard(upload); upload.StartAsync();
            }
            RefreshSummary();
        }
        catch (Exception exception) { MessageBox.Show(this, exception.Message, "拖拽快传上传失败", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    private async Task AddUploadAsync(Uri taskUri, bool folder)
    {
        try {
            using HttpResponseMessage response = await Client.GetAsync(taskUri);
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException(await TransferTaskCard.ErrorAsync(response, "上传任务无效或已经过期"));
            UploadBootstrap bootstrap = await response.Content.ReadFromJsonAsync<UploadBootstrap>(new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? throw new InvalidOperationException("上传任务数据无效");
            UploadConflictPolicy policy = new();
            if (folder) {
                using FolderBrowserDialog dialog = new() { Description = "选择要上传到“" + bootstrap.DirectoryName + "”的文件夹", UseDescriptionForTitle = true };
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // Relative paths are measured from the selected folder's parent so they begin with
                // its own name; choosing D:\Photos makes D:\Photos\trip\a.jpg into
                // "Photos/trip/a.jpg". A drive root has no parent and falls back to itself.
                string folderPath = dialog.SelectedPath, parent = Directory.GetParent(folderPath)?.FullName ?? folderPath;
                var files = Directory.EnumerateFiles(folderPath, "*", SearchOption.AllDirectories).ToList();
                if (files.Count > 0) {
                    var items = files.Select(file => (path: file, relative: Path.GetRelativePath(parent, file).Replace(Path.DirectorySeparatorChar, '/'))).ToList();
                    // Trailing separators are trimmed first so that GetFileName returns the folder
                    // name: "D:\Photos\" gives "Photos".
                    var card = new FolderUploadTaskCard(Path.GetFileName(folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)), folderPath, new Uri(bootstrap.InitUrl), items, Client, _parallel, RefreshSummary, policy); AddCard(card); card.StartAll();
                }
                else MessageBox.Show(this, "该文件夹中没有可上传文件。", "文件夹快传", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else {
                using OpenFileDialog dialog = new() { Multiselect = true, CheckFileExists = true, Title = "选择要上传到“" + bootstrap.DirectoryName + "”的文件" };
                // Cancelling either dialog returns before any card is added or the summary
                // refreshes.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                foreach (string filePath in dialog.FileNames) { var upload = new UploadTaskCard(new Uri(bootstrap.InitUrl), filePath, Client, _parallel, RefreshSummary, null, policy); AddCard(upload); upload.StartAsync(); }
            }
            RefreshSummary();
        }
        catch (Exception exception) { MessageBox.Show(this, exception.Message, "无法创建上传任务", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    /// <summary>
    /// Two requests run in order: the task address returns the manifest URL, and that URL returns
    /// the file list. A null saveDirectory means the current default.
    /// </summary>
    private async Task AddFolderAsync(Uri taskUri, string? saveDirectory = null)
    {
        try
        {
            using HttpResponseMessage taskResponse = await Client.GetAsync(taskUri);
            if (!taskResponse.IsSuccessStatusCode) throw new InvalidOperationException(await TransferTaskCard.ErrorAsync(taskResponse, "文件夹任务无效或已经过期"));
            FolderBootstrap bootstrap = await taskResponse.Content.ReadFromJsonAsync<FolderBootstrap>(new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? throw new InvalidOperationException("文件夹任务数据无效");
            using HttpResponseMessage manifestResponse = await Client.GetAsync(bootstrap.ManifestUrl);
            if (!manifestResponse.IsSuccessStatusCode) throw new InvalidOperationException(await TransferTaskCard.ErrorAsync(manifestResponse, "无法读取文件夹清单"));
            FolderManifest manifest = await manifestResponse.Content.ReadFromJsonAsync<FolderManifest>(new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? throw new InvalidOperationException("文件夹清单无效");
            // An empty manifest only shows a notice; no directory or card is created.
            if (manifest.Files.Count == 0) { MessageBox.Show(this, "该文件夹中没有可下载文件。", "文件夹快传", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            string directory = string.IsNullOrWhiteSpace(saveDirectory) ? _settings.SaveDirectory : Path.GetFullPath(saveDirectory);
            Directory.CreateDirectory(directory);
            // The manifest's folder name is sanitised and then given a numeric suffix if a folder
            // with that name already exists under the target directory.
            string folder = UniqueFolder(directory, SafePathSegment(manifest.FolderName));
            var card = new FolderTransferTaskCard(manifest.FolderName, folder, manifest.Files, directory, Client, _parallel, RefreshSummary);
            AddCard(card); card.StartAll();
        }
        catch (Exception exception) { MessageBox.Show(this, exception.Message, "无法创建文件夹任务", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    internal void AddExternalFolderTask(string argument, string saveDirectory)
    {
        try { Uri source = new(argument); if (!source.Host.Equals("folder", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("文件夹下载链接无效"); if (string.IsNullOrWhiteSpace(saveDirectory) || !Path.IsPathFullyQualified(saveDirectory)) throw new InvalidOperationException("保存位置无效"); Uri taskUri = ParseTaskUri(argument); _ = AddFolderAsync(taskUri, saveDirectory); RestoreWindow(); }
        catch (Exception exception) { MessageBox.Show(this, exception.Message, "无法创建文件夹下载任务", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    private static Uri ParseTaskUri(string argument)
    {
        // Only the two custom schemes are accepted. The query is split by hand, with
        // case-insensitive keys and unescaped values, and a key without '=' gets an empty value.
        if (!Uri.TryCreate(argument, UriKind.Absolute, out Uri? uri) || (uri.Scheme != "quareren-transfer" && uri.Scheme != "teldetec")) throw new InvalidOperationException("这不是有效的技术群快传链接");
        // A key repeated in the query makes ToDictionary throw, and every caller's catch shows
        // that as a message.
        Dictionary<string, string> query = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries).Select(item => item.Split('=', 2)).ToDictionary(item => Uri.UnescapeDataString(item[0]), item => item.Length > 1 ? Uri.UnescapeDataString(item[1]) : "", StringComparer.OrdinalIgnoreCase);
        if (!query.TryGetValue("task", out string? rawTask) || !Uri.TryCreate(rawTask, UriKind.Absolute, out Uri? taskUri)) throw new InvalidOperationException("快传链接缺少任务地址");
        // The task address must use HTTPS; plain HTTP is allowed only when its host is a loopback
        // address.
        if (taskUri.Scheme != Uri.UriSchemeHttps && !(taskUri.Scheme == Uri.UriSchemeHttp && taskUri.IsLoopback)) throw new InvalidOperationException("任务地址必须使用 HTTPS");
        return taskUri;
    }

    private void SaveDirectoryInput()
    {
        string path = Environment.ExpandEnvironmentVariables(_savePath.Text.Trim());
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)) throw new InvalidDataException("请输入完整的文件夹路径");
            Directory.CreateDirectory(path); _settings.SaveDirectory = Path.GetFullPath(path); _savePath.Text = _settings.SaveDirectory; _settings.Save();
        }
        catch (Exception exception) { _savePath.Text = _settings.SaveDirectory; MessageBox.Show(this, exception.Message, "保存位置无效", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    /// <summary>
    /// The new default is saved at once but affects only later tasks, because each card received
    /// its directory string when it was built.
    /// </summary>
    private void ChooseFolder()
    {
        using FolderBrowserDialog dialog = new() { InitialDirectory = _settings.SaveDirectory, Description = "当前默认目录：" + _settings.SaveDirectory + "\n请选择新的默认保存目录", UseDescriptionForTitle = true };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        _settings.SaveDirectory = dialog.SelectedPath; _savePath.Text = dialog.SelectedPath; _settings.Save();
    }

    /// <summary>
    /// Adding a card switches the tabs to that card's direction so the new task is visible; a
    /// control without ITransferStatus leaves the tab unchanged.
    /// </summary>
    private void AddCard(Control card) { _tasks.Controls.Add(card); if (card is ITransferStatus status) _showDownloads = status.Direction == TransferDirection.Download; StyleTab(_uploadTab, !_showDownloads); StyleTab(_downloadTab, _showDownloads); RelayoutCards(); RefreshSummary(); }
    /// <summary>
    /// Visible cards are stacked from y = 12 with 8-pixel gaps and a width of at least 560. With a
    /// 900-wide client area the width is 870; two 100-high cards end at y = 228, giving a scroll
    /// height of 242.
    /// </summary>
    private void RelayoutCards() { if (_tasks.IsDisposed) return; var cards = _tasks.Controls.Cast<Control>().Where(control => control.Visible).ToList(); int y = 12, width = Math.Max(560, _tasks.ClientSize.Width - 28 - 2); foreach (Control card in cards) { card.SetBounds(14, y, width, card.Height); y += card.Height + 8; } _tasks.AutoScrollMinSize = new Size(0, y + 14); }
    /// <summary>
    /// Invalid file-name characters become '_' and the result is trimmed. A value that is blank
    /// before trimming falls back to a fixed folder name.
    /// </summary>
    private static string SafePathSegment(string value)
    { char[] invalid = Path.GetInvalidFileNameChars(); string cleaned = new(value.Select(c => invalid.Contains(c) ? '_' : c).ToArray()); return string.IsNullOrWhiteSpace(cleaned) ? "网盘文件夹" : cleaned.Trim(); }
    internal static string SafeRelativePath(string value)
    {
        // Both slash kinds split the path and empty segments are dropped, so "a\\b//c" yields a,
        // b, c.
        string[] parts = value.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        // An empty path, or any segment that trims to "." or "..", is rejected, so no segment can
        // name the current or parent directory.
        if (parts.Length == 0 || parts.Any(part => part.Trim() is "." or "..")) throw new InvalidDataException("文件夹清单包含无效路径");
        return Path.Combine(parts.Select(SafePathSegment).ToArray());
    }
    private static string LocalFolderRoot(string localPath, string relativePath) {
        string root = Path.GetDirectoryName(localPath) ?? localPath;
        // The root climbs from the file's own directory by the relative depth minus two, which
        // reaches the local folder matching the first segment. For C:\x\Docs\b\c.txt with
        // "Docs/b/c.txt", three parts give one step up, from C:\x\Docs\b to C:\x\Docs.
        int extraDepth = Math.Max(0, relativePath.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries).Length - 2);
        for (int index = 0; index < extraDepth; index += 1) root = Directory.GetParent(root)?.FullName ?? root;
        return root;
    }
    /// <summary>
    /// Returns only the name, not a full path, trying "name (2)", "name (3)" and so on until no
    /// such directory exists.
    /// </summary>
    private static string UniqueFolder(string parent, string name) { if (!Directory.Exists(Path.Combine(parent, name))) return name; for (int suffix = 2;;suffix++) { string candidate = $"{name} ({suffix})"; if (!Directory.Exists(Path.Combine(parent, candidate))) return candidate; } }

    private void RefreshSummary()
    {
        // Cards may call this from worker threads, so it re-posts itself to the UI thread before
        // touching controls.
        if (InvokeRequired) { BeginInvoke(RefreshSummary); return; }
        var tasks = _tasks.Controls.Cast<Control>().OfType<ITransferStatus>().ToList();
        int uploadCount = tasks.Count(task => task.Direction == TransferDirection.Upload), downloadCount = tasks.Count(task => task.Direction == TransferDirection.Download);
        _uploadTab.Text = $"上传 ({uploadCount})"; _downloadTab.Text = $"下载 ({downloadCount})";
        // Card visibility follows the selected direction; RelayoutCards then stacks only the cards
        // left visible.
        foreach (Control control in _tasks.Controls) if (control is ITransferStatus managedTask) control.Visible = _showDownloads ? managedTask.Direction == TransferDirection.Download : managedTask.Direction == TransferDirection.Upload;
        var visibleTasks = tasks.Where(task => _showDownloads ? task.Direction == TransferDirection.Download : task.Direction == TransferDirection.Upload).ToList(); _clear.Enabled = visibleTasks.Count > 0; _clear.Text = _showDownloads ? "清空下载记录" : "清空上传记录";
        _summary.Text = visibleTasks.Count == 0 ? _showDownloads ? "暂无下载任务" : "暂无上传任务" : $"{(_showDownloads ? "下载" : "上传")} {visibleTasks.Count} 个任务";
        RelayoutCards();
    }

    private void SetTab(bool downloads) { _showDownloads = downloads; StyleTab(_uploadTab, !downloads); StyleTab(_downloadTab, downloads); RefreshSummary(); }

    private void ClearTasks()
    {
        // Only the selected tab's tasks are cleared. Confirmation is asked only when at least one
        // of them is still running.
        var removableTasks = _tasks.Controls.Cast<Control>().OfType<ITransferStatus>().Where(task => _showDownloads ? task.Direction == TransferDirection.Download : task.Direction == TransferDirection.Upload).ToList();
        if (removableTasks.Any(task => task.IsRunning) && MessageBox.Show(this, "仍有任务正在传输，确定清空并取消这些任务吗？", "清空任务列表", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        // Each task is cancelled before its card is removed from the panel and hidden.
        foreach (ITransferStatus task in removableTasks) { task.CancelTask(); if (task is Control card) { _tasks.Controls.Remove(card); card.Visible = false; } }
        RefreshSummary();
    }

    internal const int BrandR = 20, BrandG = 117, BrandB = 88;
    // 去掉控制字符与不可见的格式字符（零宽字符、方向控制符等），只留下可显示的文字。
    internal static string NoImeText(string value) => new(value.Where(c => !char.IsControl(c) && char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.Format).ToArray());
    /// <summary>
    /// An accent button uses the brand colour built from the three constants above with white text;
    /// otherwise it gets a pale fill with dark text.
    /// </summary>
    internal static void StyleButton(Button button, bool accent = false)
    { button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderSize = 0; button.BackColor = accent ? Color.FromArgb(BrandR, BrandG, BrandB) : Color.FromArgb(238, 245, 242); button.ForeColor = accent ? Color.White : Color.FromArgb(45, 82, 68); button.Cursor = Cursors.Hand; button.Padding = new Padding(9, 4, 9, 4); }
    /// <summary>
    /// One menu is shared by the root and every descendant it has at call time, so children added
    /// later do not get it. The menu is disposed together with the root.
    /// </summary>
    internal static void AttachDeleteMenu(Control root, Action delete)
    { ContextMenuStrip menu = new(); menu.Items.Add("删除任务", null, (_, _) => delete()); void Attach(Control control) { control.ContextMenuStrip = menu; foreach (Control child in control.Controls) Attach(child); } Attach(root); root.Disposed += (_, _) => menu.Dispose(); }
    /// <summary>
    /// The active tab gets blue bold text and the inactive one regular dark text; a new Font is
    /// made on every call.
    /// </summary>
    private static void StyleTab(Button button, bool active) { button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderSize = 0; button.BackColor = Color.White; button.ForeColor = active ? Color.FromArgb(25, 103, 234) : Color.FromArgb(42, 61, 53); button.Font = new Font("Microsoft YaHei UI", 10, active ? FontStyle.Bold : FontStyle.Regular); button.Padding = new Padding(4, 5, 4, 7); button.Margin = new Padding(0, 0, 22, 0); button.Cursor = Cursors.Hand; }
    internal static void RoundCard(Control control, int radius = 12)
    {
        void Apply()
        {
            // Sizes of one pixel or less are skipped, since the corner arcs would not fit.
            if (control.Width <= 1 || control.Height <= 1) return;
            using GraphicsPath path = new();
            // d is the corner diameter; with the default radius 12, each corner is a 24-pixel arc.
            int d = radius * 2;
            path.AddArc(0, 0, d, d, 180, 90);
            // The right and bottom arcs are offset by an extra pixel so the outline stays inside
            // the control's last row and column.
            path.AddArc(control.Width - d - 1, 0, d, d, 270, 90);
            path.AddArc(control.Width - d - 1, control.Height - d - 1, d, d, 0, 90);
            path.AddArc(0, control.Height - d - 1, d, d, 90, 90);
            path.CloseFigure();
            Region? previous = control.Region;
            control.Region = new Region(path);
            // The old region is disposed only after the new one is assigned, so the control always
            // has a live region.
            previous?.Dispose();
        }
        // The clip shape is rebuilt on every resize to match the new size.
        control.Resize += (_, _) => Apply();
        Apply();
    }
    private void HideToTray() { Hide(); _tray?.ShowBalloonTip(1200, "技术群快传插件", "插件正在后台运行，新的快传任务会自动加入队列。", ToolTipIcon.Info); }
    private void RestoreWindow() { Show(); WindowState = FormWindowState.Normal; Activate(); }
    /// <summary>
    /// _exiting is set before Close so that the FormClosing handler lets the form close. The
    /// listener is cancelled and the tray icon hidden first.
    /// </summary>
    private void ExitApplication() { _exiting = true; _lifetime.Cancel(); if (_tray is not null) _tray.Visible = false; Close(); }

    protected override void Dispose(bool disposing)
    {
        // The token is cancelled before the semaphore and the token source are disposed.
        if (disposing) { _lifetime.Cancel(); _parallel.Dispose(); _tray?.Dispose(); _lifetime.Dispose(); }
        base.Dispose(disposing);
    }
}
