/*
 * Groups a folder's per-file transfers under one card, so the folder is shown and controlled as a
 * single task. Each child card calls RefreshTotals back, which rebuilds the folder's flags, byte
 * totals, speed and status line from all of its children. Download children come from manifest
 * entries placed under safe relative paths, and upload children come from local file pairs.
 * StartAll launches every child at once, and the shared semaphore limits how many of them actually
 * transfer.
 */
namespace TeldeTec.DownloadClient;

// 文件夹卡片：每个文件一个子任务，卡片显示整个文件夹的进度，暂停/继续/删除作用于全部子任务。
internal abstract class FolderTaskCard(string folderName, TransferDirection direction, Action changed) : TaskCard(folderName, direction, changed)
{
    protected readonly List<ITransferStatus> Children = [];

    protected void RefreshTotals()
    {
        // Children call back from worker threads, so the recount is posted to the UI thread before
        // any card state is touched.
        if (InvokeRequired) { BeginInvoke(RefreshTotals); return; }
        IsRunning = Children.Any(child => child.IsRunning);
        // All() is true on an empty list, so a folder with no files shows as completed.
        IsCompleted = Children.All(child => child.IsCompleted);
        HasFailed = Children.Any(child => child.HasFailed);
        TransferredBytes = Children.Sum(child => child.TransferredBytes);
        TotalBytes = Children.Sum(child => child.TotalBytes);
        // Only running children add to the speed, so paused or finished files don't inflate it;
        // for example, children running at 1 MB/s and 3 MB/s give 4 MB/s.
        SpeedBytesPerSecond = Children.Where(child => child.IsRunning).Sum(child => child.SpeedBytesPerSecond);
        string transports = string.Join(" / ", Children.Where(child => child.IsRunning && child.TransportType.Length > 0).Select(child => child.TransportType).Distinct());
        // The last route label is kept when nothing is running, so a paused folder still shows its
        // previous route.
        if (transports.Length > 0) TransportType = transports;
        int done = Children.Count(child => child.IsCompleted), failed = Children.Count(child => child.HasFailed);
        string files = $"{done}/{Children.Count} 个文件";
        // Completed wins over running, and running wins over failed, so a folder with some failed
        // files shows as running while others still transfer.
        if (IsCompleted) ShowState($"已完成 · {files} · {TransferTaskCard.FormatBytes(TotalBytes)}", "已完成", false);
        else if (IsRunning) ShowState($"{(Direction == TransferDirection.Download ? "下载中" : "上传中")} · {files} · {ProgressText()}", "暂停");
        else if (failed > 0) ShowState($"{failed} 个文件失败 · {files}", "重试", true, $"{failed} 个文件传输失败，点击“重试”继续。");
        else ShowState($"已暂停 · {files} · {ProgressText()}", "继续");
        Changed();
    }

    public override void Pause() { foreach (var child in Children) child.Pause(); }
    public override void Resume() { foreach (var child in Children) child.Resume(); }
    public override void CancelTask() { foreach (var child in Children) child.CancelTask(); }
}

internal sealed class FolderTransferTaskCard : FolderTaskCard
{
    public FolderTransferTaskCard(string folderName, string folder, IReadOnlyList<FolderManifestFile> files, string directory, HttpClient client, SemaphoreSlim parallel, Action changed)
        : base(folderName, TransferDirection.Download, changed)
    {
        foreach (var file in files)
            Children.Add(new TransferTaskCard(new Uri(file.TaskUrl), directory, client, parallel, RefreshTotals, Path.Combine(folder, MainForm.SafeRelativePath(file.RelativePath))));
    }

    internal void StartAll() { foreach (TransferTaskCard child in Children) _ = child.StartAsync(); }
}

internal sealed class FolderUploadTaskCard : FolderTaskCard
{
    public FolderUploadTaskCard(string folderName, string localRoot, Uri initUri, IReadOnlyList<(string path, string relative)> files, HttpClient client, SemaphoreSlim parallel, Action changed, UploadConflictPolicy policy)
        : base(folderName, TransferDirection.Upload, changed)
    {
        new ToolTip().SetToolTip(this, localRoot);
        foreach (var (path, relative) in files) Children.Add(new UploadTaskCard(initUri, path, client, parallel, RefreshTotals, relative, policy));
    }

    internal void StartAll() { foreach (UploadTaskCard child in Children) _ = child.StartAsync(); }
}
