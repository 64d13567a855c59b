/*
 * Base panel for upload and folder cards that lays out the name, status, route badge, progress bar
 * and the pause and delete buttons. It exposes transfer state through ITransferStatus, with
 * setters that only subclasses can use. Subclasses update these properties and then call
 * ShowState, which renders them on the UI thread. The pause button chooses between Pause and
 * Resume from IsRunning at the moment of the click.
 */
namespace TeldeTec.DownloadClient;

// 上传卡片与文件夹卡片共用的外观与状态：名称、状态、线路、进度条、暂停/继续与删除。
internal abstract class TaskCard : Panel, ITransferStatus
{
    private readonly Label _name, _status, _transferType;
    private readonly ProgressBar _progress;
    private readonly Button _pause;
    protected readonly Action Changed;
    public TransferDirection Direction { get; }
    public bool IsRunning { get; protected set; }
    public bool IsCompleted { get; protected set; }
    public bool HasFailed { get; protected set; }
    public long TransferredBytes { get; protected set; }
    public long TotalBytes { get; protected set; }
    public double SpeedBytesPerSecond { get; protected set; }
    public string TransportType { get; protected set; } = "";

    protected TaskCard(string title, TransferDirection direction, Action changed)
    {
        Height = 132; BackColor = Color.Transparent; DoubleBuffered = true; Direction = direction; Changed = changed;
        _name = TransferTaskCard.Label(MainForm.NoImeText(title), 34, 18, 420, 24, FontStyle.Bold, 12f, true);
        _status = TransferTaskCard.Label("等待开始", 34, 48, 320, 22, FontStyle.Regular, 10f, true);
        _transferType = TransferTaskCard.Label("", 356, 48, 126, 24, FontStyle.Bold, 9f);
        _transferType.ForeColor = Color.FromArgb(MainForm.BrandR, MainForm.BrandG, MainForm.BrandB); _transferType.TextAlign = ContentAlignment.MiddleCenter; _transferType.BackColor = Color.FromArgb(222, 244, 235);
        _progress = new ProgressBar { Left = 34, Top = 106, Width = 606, Height = 4, Style = ProgressBarStyle.Continuous };
        _pause = TransferTaskCard.TaskButton("暂停", 258, 38, 9.5f, 16, 12, 104, 34);
        var delete = TransferTaskCard.TaskButton("删除", 374, 38, 9.5f, 494, 12, 81, 34);
        Controls.AddRange([_name, _status, _transferType, _progress, _pause, delete]);
        // Draws a separator one pixel above the bottom edge of the 132-high card.
        Paint += (_, e) => e.Graphics.DrawLine(new Pen(Color.FromArgb(224, 233, 227)), 2, 131, Width - 6, 131);
        _pause.Click += (_, _) => { if (IsRunning) Pause(); else Resume(); };
        // Cancels first, then detaches the card, then calls Changed, so the owner's recount no
        // longer includes this card.
        delete.Click += (_, _) => { CancelTask(); Parent?.Controls.Remove(this); Visible = false; Changed(); };
        MainForm.AttachDeleteMenu(this, delete.PerformClick);
    }

    public abstract void Pause();
    public abstract void Resume();
    public abstract void CancelTask();

    // 在界面线程上显示状态；reason 为失败原因，鼠标悬停在状态上时显示。
    protected void ShowState(string status, string pauseText, bool pauseEnabled = true, string? reason = null)
    {
        if (InvokeRequired) { BeginInvoke(() => ShowState(status, pauseText, pauseEnabled, reason)); return; }
        _status.Text = status; _status.Tag = reason; _status.ForeColor = reason is null ? Color.FromArgb(81, 103, 93) : Color.FromArgb(177, 66, 58);
        _transferType.Text = TransportType; _pause.Text = pauseText; _pause.Enabled = pauseEnabled;
        // Multiplies in long before clamping, so large byte counts stay in range; for example, 300
        // of 1200 bytes gives 25. With no known size, the bar is full only when the task is
        // completed.
        _progress.Value = TotalBytes <= 0 ? (IsCompleted ? 100 : 0) : (int)Math.Clamp(TransferredBytes * 100 / TotalBytes, 0, 100);
    }

    /// <summary>
    /// Speed is appended only while the task is running and the rate is positive.
    /// </summary>
    protected string ProgressText() => TransferTaskCard.ProgressText(TransferredBytes, TotalBytes) + (IsRunning && SpeedBytesPerSecond > 0 ? $" · {TransferTaskCard.FormatBytes((long)SpeedBytesPerSecond)}/s" : "");
}
