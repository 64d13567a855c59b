/*
 * Uploads one local file. StartAsync takes a slot from the shared semaphore, registers the upload
 * through InitAsync, and then tries each returned route in order with PutAsync until one succeeds.
 * A new cancellation source is made for each start. Pause and CancelTask cancel it, and the
 * _paused flag decides whether that cancellation shows as paused or ends silently. Failures are
 * shown through ShowState and Changed, and a failed card can be resumed.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace TeldeTec.DownloadClient;

internal sealed class UploadTaskCard : TaskCard
{
    private readonly Uri _initUri;
    private readonly string _filePath;
    private readonly string _relativePath;
    private readonly HttpClient _client;
    private readonly SemaphoreSlim _parallel;
    private readonly UploadConflictPolicy _policy;
    /// <summary>
    /// Replaced on every start, so a token cancelled by an earlier pause doesn't end the new
    /// attempt.
    /// </summary>
    private CancellationTokenSource _cancellation = new();
    /// <summary>
    /// _paused marks a user pause or a failure and lets Resume restart the upload. _overwrite stays
    /// set once a conflict is resolved as overwrite, so later retries send overwrite true.
    /// </summary>
    private bool _paused, _overwrite;

    public UploadTaskCard(Uri initUri, string filePath, HttpClient client, SemaphoreSlim parallel, Action changed, string? relativePath, UploadConflictPolicy policy)
        : base(relativePath ?? Path.GetFileName(filePath), TransferDirection.Upload, changed)
    {
        _initUri = initUri;
        _filePath = filePath;
        _relativePath = relativePath ?? Path.GetFileName(filePath);
        _client = client;
        _parallel = parallel;
        _policy = policy;
        // The size is read once here; it is sent to the server at registration and becomes the
        // completion total.
        TotalBytes = new FileInfo(filePath).Length;
    }

    public async Task StartAsync()
    {
        // Guards against double starts from repeated Resume clicks or StartAll.
        if (IsCompleted || IsRunning) return;
        IsRunning = true;
        HasFailed = false;
        _cancellation.Dispose();
        _cancellation = new CancellationTokenSource();
        var token = _cancellation.Token;
        ShowState("连接中", "暂停");
        Changed();
        // A cancellation while waiting for a slot must not release a slot that was never taken.
        var acquired = false;
        try
        {
            await _parallel.WaitAsync(token);
            acquired = true;
            var task = await InitAsync(token);
            var errors = new List<string>();
            foreach (var route in task.Routes)
            {
                try
                {
                    await PutAsync(route, token);
                    IsCompleted = true;
                    TransferredBytes = TotalBytes;
                    ShowState($"已上传 · {TransferTaskCard.FormatBytes(TotalBytes)}", "已上传", false);
                    return;
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                catch (Exception ex)
                {
                    errors.Add($"{route.Label}：{(ex is OperationCanceledException ? "连接或传输超时" : ex.Message)}");
                    ShowState($"{route.Label}不可用，正在切换线路…", "暂停");
                }
            }
            throw new InvalidOperationException($"所有线路均不可用。{string.Join("；", errors)}");
        }
        catch (UploadSkippedException)
        {
            IsCompleted = true;
            ShowState("已跳过同名文件", "已跳过", false);
        }
        catch (OperationCanceledException)
        {
            // Without _paused, for example after a delete, the cancellation leaves the status as
            // it was.
            if (_paused) ShowState($"已暂停 · {ProgressText()}", "继续");
        }
        catch (Exception ex)
        {
            HasFailed = true;
            // A failed card also counts as paused, so the retry button goes through Resume into a
            // fresh start.
            _paused = true;
            ShowState("上传失败", "重试", true, ex.Message);
        }
        finally
        {
            // The slot is released only if it was taken. IsRunning is cleared so progress reports
            // that arrive later are ignored.
            if (acquired) _parallel.Release();
            IsRunning = false;
            Changed();
        }
    }

    // 登记上传；同名文件已存在（409）时按冲突策略覆盖或跳过。
    private async Task<UploadTask> InitAsync(CancellationToken token)
    {
        // Sends at most two requests. A 409 without overwrite asks the policy: overwrite repeats
        // the request with overwrite true, and skip ends the start as skipped.
        while (true)
        {
            using var response = await _client.PostAsJsonAsync(_initUri, new { fileName = Path.GetFileName(_filePath), sizeBytes = TotalBytes, relativePath = _relativePath, overwrite = _overwrite }, token);
            if (response.StatusCode == HttpStatusCode.Conflict && !_overwrite)
            {
                // The card must already be on a form, because FindForm supplies the owner of the
                // conflict prompt.
                var decision = await _policy.ResolveAsync(FindForm()!, _relativePath, token);
                if (decision is UploadConflictDecision.SkipThis or UploadConflictDecision.SkipAll) throw new UploadSkippedException();
                _overwrite = true;
                continue;
            }
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException(await TransferTaskCard.ErrorAsync(response, "上传任务无效或已经过期"));
            var task = await response.Content.ReadFromJsonAsync<UploadTask>(new JsonSerializerOptions { PropertyNameCaseInsensitive = true }, token) ?? throw new InvalidOperationException("上传任务数据无效");
            // A task with no routes is rejected here; otherwise StartAsync would fail with an
            // empty all-routes error.
            return task.Routes.Count == 0 ? throw new InvalidOperationException("上传任务信息不完整") : task;
        }
    }

    private async Task PutAsync(DownloadRoute route, CancellationToken token)
    {
        TransportType = route.Kind.Equals("lan", StringComparison.OrdinalIgnoreCase) ? "局域网传输" : "服务器中转";
        ShowState($"{route.Label} · 正在连接", "暂停");
        // This limits inactivity, not total time, because every written chunk pushes the deadline
        // back. A LAN route fails after 12 s without progress, and a relay route after 45 s.
        var inactivityTimeout = route.Kind.Equals("lan", StringComparison.OrdinalIgnoreCase) ? TimeSpan.FromSeconds(12) : TimeSpan.FromSeconds(45);
        using var routeCancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
        routeCancellation.CancelAfter(inactivityTimeout);
        var watch = Stopwatch.StartNew();
        var progress = new Progress<long>(sent =>
        {
            if (!IsRunning) return;
            TransferredBytes = sent;
            // Average speed since this route began; for example, 6 MB sent after 2 s gives 3 MB/s.
            // The 0.001 floor avoids dividing by zero.
            SpeedBytesPerSecond = sent / Math.Max(0.001, watch.Elapsed.TotalSeconds);
            ShowState($"上传中 · {ProgressText()}", "暂停");
            Changed();
        });
        // Each chunk first extends the deadline and then reports. Progress posts each report to
        // the synchronization context captured when it was created.
        using var request = new HttpRequestMessage(HttpMethod.Put, route.Url) { Content = new FileContent(_filePath, sent => { routeCancellation.CancelAfter(inactivityTimeout); ((IProgress<long>)progress).Report(sent); }) };
        using var response = await _client.SendAsync(request, routeCancellation.Token);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException(await TransferTaskCard.ErrorAsync(response, $"HTTP {(int)response.StatusCode}"));
    }

    public override void Pause()
    {
        if (!IsRunning || IsCompleted) return;
        _paused = true;
        _cancellation.Cancel();
    }

    public override void Resume()
    {
        // Only a paused or failed upload restarts; a running or completed one is left alone.
        if (IsCompleted || (!_paused && !HasFailed)) return;
        _paused = false;
        _ = StartAsync();
    }

    public override void CancelTask()
    {
        // Clearing _paused makes the resulting cancellation end silently instead of showing the
        // paused state.
        _paused = false;
        _cancellation.Cancel();
    }

    // 分块发送本地文件，每块之后报告已发送的字节数。
    private sealed class FileContent(string path, Action<long> sent) : HttpContent
    {
        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
            var buffer = new byte[256 * 1024];
            long total = 0;
            // Reads 256 KB chunks and reports the running total after each write; for example, a
            // 600 KB file reports 256, 512, then 600 KB.
            for (int count; (count = await file.ReadAsync(buffer, 0, buffer.Length)) > 0;)
            {
                await stream.WriteAsync(buffer, 0, count);
                sent(total += count);
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            // The length is read when the request is sent, so it carries a Content-Length.
            length = new FileInfo(path).Length;
            return true;
        }
    }
}
