/*
 * Fetches a JSON download task from a URI, then downloads the file it describes into a folder and
 * shows progress on a WinForms card. StartAsync takes a slot from the shared semaphore and reads
 * the task. DownloadAsync then tries each route in order. DownloadRouteAsync streams into a
 * ".quareren.part" file, resuming from its current length, and VerifyAsync checks the SHA-256 if
 * one is given before moving the file into place. Pause, Resume and CancelTask work through one
 * CancellationTokenSource that is replaced on every start, and the owner is told of each state
 * change through the _changed callback.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace TeldeTec.DownloadClient;

internal sealed partial class TransferTaskCard : Panel, ITransferStatus
{
    private readonly Uri _taskUri;
    private readonly string _directory;
    /// <summary>
    /// When set, the file goes to this path under _directory instead of a name taken from the task,
    /// and ContainedTarget checks that it stays inside.
    /// </summary>
    private readonly string? _relativeTarget;
    private readonly HttpClient _client;
    /// <summary>
    /// Held for the whole of one StartAsync run, from the task fetch to the end of the download,
    /// and released in its finally block only if it was acquired.
    /// </summary>
    private readonly SemaphoreSlim _parallel;
    private readonly Action _changed;
    private readonly Label _name, _status, _transferType, _metrics;
    private readonly ProgressBar _progress;
    private readonly Button _pause, _delete, _open;
    private readonly Label _date;
    /// <summary>
    /// Pause and CancelTask cancel the current source, which ends whichever await the run is in;
    /// StartAsync creates a new one each time.
    /// </summary>
    private CancellationTokenSource _cancellation;
    private string? _completedFile;
    /// <summary>
    /// Cached on the first attempt so a resume or retry reuses the same path and its part file;
    /// otherwise UniqueTarget would see the part file and pick a "(2)" name.
    /// </summary>
    private string? _targetPath;
    private bool _paused;
    public TransferDirection Direction => TransferDirection.Download;
    public bool IsRunning { get; private set; }
    public bool IsCompleted { get; private set; }
    internal bool HasFailed { get; private set; }
    internal long TransferredBytes { get; private set; }
    internal long TotalBytes { get; private set; }
    internal double SpeedBytesPerSecond { get; private set; }
    internal string TransportType { get; private set; } = "正在识别线路";
    public TransferTaskCard(Uri taskUri, string directory, HttpClient client, SemaphoreSlim parallel, Action changed, string? relativeTarget)
    {
        // The height matches the separator line that Paint draws at y=131.
        Height = 132;
        Margin = new Padding(0, 0, 0, 14);
        BackColor = Color.Transparent;
        DoubleBuffered = true;
        _taskUri = taskUri;
        _directory = directory;
        _relativeTarget = relativeTarget;
        _client = client;
        _parallel = parallel;
        _changed = changed;
        _cancellation = new CancellationTokenSource();

        _name = Label(MainForm.NoImeText("连接到下载任务…"), 34, 18, 420, 24, FontStyle.Bold, 12f, true);
        _status = Label("正在连接服务器", 34, 48, 320, 22, FontStyle.Regular, 10f);
        _transferType = Label("", 356, 48, 126, 24, FontStyle.Bold, 9f);
        _transferType.ForeColor = Color.FromArgb(MainForm.BrandR, MainForm.BrandG, MainForm.BrandB);
        _transferType.TextAlign = ContentAlignment.MiddleCenter;
        _transferType.BackColor = Color.FromArgb(222, 244, 235);
        _date = Label(DateTime.Now.ToString("yyyy-MM-dd HH:mm"), 514, 17, 126, 21, FontStyle.Regular, 9f);
        _date.TextAlign = ContentAlignment.MiddleRight;
        _metrics = Label("等待建立连接", 34, 78, 420, 20, FontStyle.Regular, 8.5f);
        _progress = new ProgressBar { Left = 34, Top = 106, Width = 606, Height = 4, Style = ProgressBarStyle.Continuous };
        _pause = TaskButton("暂停", 258, 38, 9.5f, 16, 12, 104, 34);
        _delete = TaskButton("删除", 374, 38, 9.5f, 494, 12, 81, 34);
        _open = TaskButton("打开", 468, 38, 9.5f, 396, 12, 76, 34);
        _open.Enabled = false;

        Controls.AddRange([_name, _status, _transferType, _date, _metrics, _progress, _pause, _delete, _open]);
        Paint += (_, e) => e.Graphics.DrawLine(new Pen(Color.FromArgb(224, 233, 227)), 2, 131, Width - 6, 131);
        // One button toggles the run: while running it pauses, otherwise it calls Resume, which
        // does nothing unless the task is paused or failed.
        _pause.Click += (_, _) =>
        {
            if (IsRunning) Pause();
            else Resume();
        };
        // Cancels any run, then detaches the card and notifies the owner; the part file is left on
        // disk.
        _delete.Click += (_, _) =>
        {
            CancelTask();
            Parent?.Controls.Remove(this);
            Visible = false;
            _changed();
        };
        _open.Click += (_, _) =>
        {
            // Opens Explorer with the finished file selected; the button is only enabled after a
            // successful download.
            if (_completedFile != null) Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{_completedFile}\"") { UseShellExecute = true });
        };
    }
    public async Task StartAsync()
    {
        // A completed card never restarts, and a running card with progress above zero is left
        // alone.
        if (IsCompleted || (IsRunning && _progress.Value > 0)) return;
        IsRunning = true;
        HasFailed = false;
        // A cancelled source cannot be reset, so a fresh one is needed after a pause.
        _cancellation.Dispose();
        _cancellation = new CancellationTokenSource();
        _status.ForeColor = Color.FromArgb(81, 103, 93);
        SetButtonText(_pause, "暂停");
        _pause.Enabled = true;
        SetText(_status, "连接中");
        _changed();
        // Cancellation during WaitAsync throws before a slot is taken, so the finally block must
        // not release in that case.
        var acquired = false;
        try
        {
            SetText(_status, "连接中");
            await _parallel.WaitAsync(_cancellation.Token);
            acquired = true;
            using var response = await _client.GetAsync(_taskUri, _cancellation.Token);
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException(await ErrorAsync(response, "任务无效或已经过期"));
            var task = await JsonSerializer.DeserializeAsync<DownloadTask>(
                await response.Content.ReadAsStreamAsync(_cancellation.Token),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true },
                _cancellation.Token) ?? throw new InvalidOperationException("任务数据无效");
            // A negative size or an empty route list rejects the task before any folder or file is
            // created.
            if (task.SizeBytes < 0 || task.Routes.Count == 0) throw new InvalidOperationException("任务信息不完整");

            TotalBytes = task.SizeBytes;
            SetText(_name, task.FileName);
            SetText(_status, "下载中");
            Directory.CreateDirectory(_directory);
            await DownloadAsync(task, _cancellation.Token);
            // Reaching here means some route downloaded and verified the file, so the totals are
            // set to the full size and the card becomes terminal.
            IsCompleted = true;
            TransferredBytes = task.SizeBytes;
            SetProgress(100);
            SetText(_status, FormatBytes(task.SizeBytes));
            SetButtonText(_pause, "已下载");
            _open.Enabled = true;
            _pause.Enabled = false;
        }
        catch (OperationCanceledException)
        {
            // A cancellation from Pause shows the paused text with the bytes so far; CancelTask
            // clears _paused first, so its cancellation ends silently.
            if (_paused)
            {
                SetText(_status, $"已暂停 · {ProgressText(TransferredBytes, TotalBytes)}");
                SetButtonText(_pause, "继续");
            }
        }
        catch (Exception ex)
        {
            // The message is kept in the status label's Tag, and HasFailed lets the button's
            // Resume call retry the run.
            HasFailed = true;
            SetText(_status, "下载失败");
            _status.Tag = ex.Message;
            _status.ForeColor = Color.FromArgb(177, 66, 58);
            _paused = true;
        }
        finally
        {
            if (acquired) _parallel.Release();
            IsRunning = false;
            _changed();
        }
    }

    private async Task DownloadAsync(DownloadTask task, CancellationToken token)
    {
        // Without a relative target, the task's file name is sanitised and made unique; with one,
        // the relative path must resolve inside _directory.
        var target = _targetPath ??= _relativeTarget is null
            ? UniqueTarget(_directory, SafeFileName(task.FileName))
            : ContainedTarget(_directory, _relativeTarget);
        // Creates any subfolders that a relative target names.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var errors = new List<string>();
        // Routes are tried in list order; the first one that downloads and verifies wins, and
        // later routes are never contacted.
        foreach (var route in task.Routes)
        {
            try
            {
                await DownloadRouteAsync(task, route, target, token);
                await VerifyAsync(task, target, token);
                _completedFile = target;
                return;
            }
            catch (OperationCanceledException) { throw; }
            catch (TimeoutException ex)
            {
                errors.Add($"{route.Label}：{ex.Message}");
                SetText(_status, $"{route.Label}长时间无进度，正在切换线路…");
            }
            catch (Exception ex)
            {
                errors.Add($"{route.Label}：{ex.Message}");
                SetText(_status, $"{route.Label}不可用，正在切换线路…");
            }
        }
        // For example, two failed routes give "所有线路均不可用。A：…；B：…", which StartAsync shows as a
        // failure.
        throw new InvalidOperationException($"所有线路均不可用。{string.Join("；", errors)}");
    }

    private async Task DownloadRouteAsync(DownloadTask task, DownloadRoute route, string target, CancellationToken token)
    {
        SetTransportType(route.Kind);
        // LAN routes give up after 12 seconds without data; every other kind waits 45 seconds.
        var inactivityTimeout = route.Kind.Equals("lan", StringComparison.OrdinalIgnoreCase)
            ? TimeSpan.FromSeconds(12)
            : TimeSpan.FromSeconds(45);
        using var routeCancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The linked source fires on either the caller's token or inactivity; each received chunk
        // restarts the timer, so it measures silence rather than total time.
        routeCancellation.CancelAfter(inactivityTimeout);
        var routeToken = routeCancellation.Token;
        var partial = $"{target}.quareren.part";
        // The resume offset is the part file's length; for example, 300 MB on disk for a 1 GB task
        // sends "Range: bytes=314572800-".
        long offset = File.Exists(partial) ? new FileInfo(partial).Length : 0;
        // A part file larger than the task cannot belong to it, so it is discarded.
        if (offset > task.SizeBytes) { File.Delete(partial); offset = 0; }
        using var request = new HttpRequestMessage(HttpMethod.Get, route.Url);
        if (offset > 0) request.Headers.Range = new RangeHeaderValue(offset, null);
        SetText(_status, offset > 0 ? $"{route.Label} · 从 {FormatBytes(offset)} 续传" : $"{route.Label} · 正在连接");
        try
        {
        using var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, routeToken);
        // 条件续传到本地文件尾部时会得到 416；文件已经完整，直接进入校验。
        if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && offset == task.SizeBytes) return;
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException(await ErrorAsync(response, $"HTTP {(int)response.StatusCode}"));
        // A server that ignores Range answers 200 with the whole body, so the part file is dropped
        // and written again from the start.
        if (offset > 0 && response.StatusCode != HttpStatusCode.PartialContent)
        {
            File.Delete(partial);
            offset = 0;
        }

        using var source = await response.Content.ReadAsStreamAsync(routeToken);
        using var destination = new FileStream(partial, offset == 0 ? FileMode.Create : FileMode.Append,
            FileAccess.Write, FileShare.Read, 1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        var buffer = new byte[1024 * 1024];
        // received starts at offset so the progress counts earlier sessions, while routeStart
        // keeps those bytes out of the speed.
        var received = offset;
        var watch = Stopwatch.StartNew();
        var routeStart = offset;
        var last = TimeSpan.Zero;
        while (true)
        {
            var count = await source.ReadAsync(buffer, routeToken);
            if (count == 0) break;
            await destination.WriteAsync(buffer.AsMemory(0, count), routeToken);
            received += count;
            routeCancellation.CancelAfter(inactivityTimeout);
            // Limits UI updates to about four per second.
            if (watch.Elapsed - last > TimeSpan.FromMilliseconds(250))
            {
                last = watch.Elapsed;
                // For example, 20 MB received in 2 seconds on this route gives 10 MB/s; Math.Max
                // avoids dividing by zero right at the start.
                Update(received, task.SizeBytes, (received - routeStart) / Math.Max(0.001, watch.Elapsed.TotalSeconds));
            }
        }
        await destination.FlushAsync(routeToken);
        // A short body, such as a connection closed at 900 MB of 1 GB, raises IOException and
        // keeps the part file, so the next route resumes from 900 MB.
        if (received != task.SizeBytes)
            throw new IOException($"连接提前中断（{FormatBytes(received)} / {FormatBytes(task.SizeBytes)}）");
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            throw new TimeoutException("连接或传输超时");
        }
    }

    private async Task VerifyAsync(DownloadTask task, string target, CancellationToken token)
    {
        var partial = $"{target}.quareren.part";
        // Without a checksum, the part file is moved into place unverified.
        if (!string.IsNullOrWhiteSpace(task.Checksum))
        {
            SetText(_status, "正在校验文件完整性…");
            using var stream = File.OpenRead(partial);
            // The hash is compared as hex, ignoring case, against the task's checksum.
            if (!Convert.ToHexString(await SHA256.HashDataAsync(stream, token))
                .Equals(task.Checksum, StringComparison.OrdinalIgnoreCase))
            {
                // The read handle must be closed before deleting; the deletion makes the next
                // route start from zero.
                stream.Dispose();
                File.Delete(partial);
                throw new InvalidDataException("完整性校验失败");
            }
        }
        // Overwrites any existing file at the target path.
        File.Move(partial, target, true);
    }

    private void Update(long received, long total, double speed)
    {
        // Calls from other threads are queued to the UI thread and applied there.
        if (InvokeRequired) { BeginInvoke(() => Update(received, total, speed)); return; }
        TransferredBytes = received;
        TotalBytes = total;
        SpeedBytesPerSecond = speed;
        // The percentage uses integer arithmetic, so 512 MB of 2 GB gives 25, and a zero total
        // shows 0.
        SetProgress(total <= 0 ? 0 : (int)Math.Clamp(received * 100 / total, 0, 100));
        SetText(_status, $"下载中 · {ProgressText(received, total)} · {FormatBytes((long)speed)}/s");
        _changed();
    }

    private void SetTransportType(string kind)
    {
        // Any kind other than "lan" is labelled as a server relay.
        var text = kind.Equals("lan", StringComparison.OrdinalIgnoreCase)
            ? "局域网传输"
            : "服务器中转";
        TransportType = text;
        SetText(_transferType, text);
        _changed();
    }

    private void SetProgress(int value)
    {
        if (InvokeRequired) { BeginInvoke(() => SetProgress(value)); return; }
        _progress.Value = value;
    }

    internal void Pause()
    {
        // Only a running, unfinished task can pause; cancelling the source ends the current await,
        // and StartAsync's catch then shows the paused state.
        if (!IsRunning || IsCompleted) return;
        _paused = true;
        _cancellation.Cancel();
    }

    internal void Resume()
    {
        // Only a paused or failed task restarts; StartAsync runs with a new token and resumes from
        // the part file.
        if (IsCompleted || (!_paused && !HasFailed)) return;
        _paused = false;
        _ = StartAsync();
    }

    public void CancelTask()
    {
        // _paused is cleared first so that StartAsync's cancellation handler shows no paused text.
        _paused = false;
        _cancellation.Cancel();
    }

    private static void SetText(Label label, string value)
    {
        // Off the UI thread the text change is queued with BeginInvoke rather than applied
        // directly.
        if (label.InvokeRequired) { label.BeginInvoke(() => label.Text = value); return; }
        label.Text = value;
    }

    private static void SetButtonText(Button button, string value)
    {
        if (button.InvokeRequired) { button.BeginInvoke(() => button.Text = value); return; }
        button.Text = value;
    }

    /// <summary>
    /// Adds " (2)", " (3)" and so on to the stem until neither the file nor its part file exists;
    /// for example, report.pdf becomes "report (2).pdf".
    /// </summary>
    private static string UniqueTarget(string directory, string name)
    {
        var path = Path.Combine(directory, name);
        if (!File.Exists(path) && !File.Exists($"{path}.quareren.part")) return path;
        var stem = Path.GetFileNameWithoutExtension(name);
        var ext = Path.GetExtension(name);
        for (var index = 2; ; index++)
        {
            path = Path.Combine(directory, $"{stem} ({index}){ext}");
            if (!File.Exists(path) && !File.Exists($"{path}.quareren.part")) return path;
        }
    }
    /// <summary>
    /// Both paths are made full and compared with a trailing separator, so "..\x" is rejected and a
    /// sibling folder such as C:\dl2 does not match the root C:\dl.
    /// </summary>
    private static string ContainedTarget(string directory, string relative)
    {
        var root = Path.GetFullPath(string.IsNullOrEmpty(directory) ? "." : directory);
        var full = Path.GetFullPath(Path.Combine(root, relative));
        var prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("目标路径无效");
        return Path.Combine(directory, relative);
    }
    /// <summary>
    /// Each invalid character becomes an underscore, and a name that is empty after trimming falls
    /// back to a fixed default.
    /// </summary>
    private static string SafeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var name = new string(value.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(name) ? "技术群快传文件" : name;
    }
    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit reaches TB; for example, 1536
    /// gives "1.5 KB", and negative values show as "0 B".
    /// </summary>
    internal static string FormatBytes(long value)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double result = Math.Max(0, value);
        var unit = 0;
        for (; result >= 1024 && unit < units.Length - 1; result /= 1024, unit++) { }
        return $"{result:0.##} {units[unit]}";
    }
    /// <summary>
    /// For example, 1 GB done of 4 GB gives "1 GB / 4 GB · 25%"; an unknown total shows only the
    /// byte count.
    /// </summary>
    internal static string ProgressText(long value, long total) =>
        total > 0 ? $"{FormatBytes(value)} / {FormatBytes(total)} · {Math.Clamp(value * 100 / Math.Max(1, total), 0, 100)}%" : FormatBytes(value);
    /// <summary>
    /// Returns the body's JSON "message" property; an unparsable body, a missing message or a
    /// non-string value all give the fallback.
    /// </summary>
    internal static async Task<string> ErrorAsync(HttpResponseMessage response, string fallback)
    {
        try
        {
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            return document.RootElement.TryGetProperty("message", out var message) ? message.GetString() ?? fallback : fallback;
        }
        catch { return fallback; }
    }
}
