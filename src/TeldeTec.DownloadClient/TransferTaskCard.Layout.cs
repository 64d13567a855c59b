/*
 * Maps several ITransferStatus members explicitly onto the card's own members. It also supplies
 * the shared label and right-aligned rounded button builders that every card type uses.
 */
namespace TeldeTec.DownloadClient;

internal sealed partial class TransferTaskCard
{
    void ITransferStatus.Pause() => Pause();
    void ITransferStatus.Resume() => Resume();
    bool ITransferStatus.HasFailed => HasFailed;
    long ITransferStatus.TransferredBytes => TransferredBytes;
    long ITransferStatus.TotalBytes => TotalBytes;
    double ITransferStatus.SpeedBytesPerSecond => SpeedBytesPerSecond;
    string ITransferStatus.TransportType => TransportType;

    /// <summary>
    /// One tooltip serves every label built here, showing the failure reason beside whichever label
    /// the mouse is over.
    /// </summary>
    private static readonly ToolTip Reasons = new();

    // 标签的 Tag 保存失败原因，鼠标悬停时显示。
    internal static Label Label(string text, int left, int top, int width, int height, FontStyle style, float size, bool ellipsis = false)
    {
        var label = new Label
        {
            Text = text, Left = left, Top = top, Width = width, Height = height, AutoEllipsis = ellipsis, BackColor = Color.Transparent,
            Font = new Font("Microsoft YaHei UI", size, style), ForeColor = style == FontStyle.Bold ? Color.FromArgb(34, 57, 48) : Color.FromArgb(81, 103, 93)
        };
        label.MouseEnter += (_, _) => { if (label.Tag is string reason) Reasons.Show(reason, label, 0, label.Height); };
        label.MouseLeave += (_, _) => Reasons.Hide(label);
        return label;
    }

    // 按钮靠卡片右侧对齐（right 为按钮右缘到卡片右缘的距离），卡片较窄时不越过 minLeft。
    internal static Button TaskButton(string text, int right, int top, float size, int minLeft, int radius, int width, int height)
    {
        var button = new Button { Text = text, Top = top, Width = width, Height = height, Font = new Font("Microsoft YaHei UI", size) };
        MainForm.StyleButton(button);
        MainForm.RoundCard(button, radius);
        void Place() { if (button.Parent is { } card) button.Left = Math.Max(minLeft, card.Width - right - width); }
        // The button is placed when it gets a parent and again on each resize of that parent. For
        // example, a 700-wide card with right 258 and width 104 puts it at 338, and it never goes
        // left of minLeft.
        button.ParentChanged += (_, _) => { if (button.Parent is { } card) card.Resize += (_, _) => Place(); Place(); };
        return button;
    }
}
