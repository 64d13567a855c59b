/*
 * Shows download progress for an update and offers cancellation through a token that callers read
 * from CancellationToken. Report refreshes the display at each progress step. Once BeginInstalling
 * runs, neither the cancel button nor closing the window can cancel any more.
 */
namespace TeldeTec.Windows;

public partial class ClientUpdateWindow : System.Windows.Window
{
    private readonly CancellationTokenSource _cancellation = new();
    private bool _installing;

    public CancellationToken CancellationToken => _cancellation.Token;

    public ClientUpdateWindow(string version)
    {
        InitializeComponent();
        TitleText.Text = "正在下载技术群 " + version;
    }

    public void Report(long receivedBytes, long? totalBytes, double bytesPerSecond)
    {
        // A null or zero total means the size is unknown, so the bar becomes indeterminate.
        // Otherwise 512 KB of 1024 KB gives 50%, capped at 100.
        if (totalBytes is > 0)
        {
            DownloadProgress.IsIndeterminate = false;
            DownloadProgress.Value = Math.Min(100, receivedBytes * 100.0 / totalBytes.Value);
            StatusText.Text = $"已下载 {DownloadProgress.Value:0}%";
            DetailText.Text = $"{FormatSize(receivedBytes)} / {FormatSize(totalBytes.Value)} · {FormatSize((long)bytesPerSecond)}/s";
        }
        else
        {
            DownloadProgress.IsIndeterminate = true;
            StatusText.Text = "正在下载安装程序…";
            DetailText.Text = $"已下载 {FormatSize(receivedBytes)} · {FormatSize((long)bytesPerSecond)}/s";
        }
    }

    public void BeginInstalling()
    {
        _installing = true;
        TitleText.Text = "下载完成";
        StatusText.Text = "正在启动安装程序，客户端将自动关闭…";
        DetailText.Text = "安装完成后会自动重新打开技术群。";
        DownloadProgress.IsIndeterminate = false;
        DownloadProgress.Value = 100;
        CancelButton.IsEnabled = false;
    }

    private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        _cancellation.Cancel();
        CancelButton.IsEnabled = false;
        StatusText.Text = "正在取消更新…";
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Closing during the download counts as a cancel, while after BeginInstalling the token is
        // left alone.
        if (!_installing) _cancellation.Cancel();
        base.OnClosing(e);
    }

    /// <summary>
    /// Picks the largest unit the size reaches and shows two decimals: 1536 bytes gives "1.50 KB",
    /// and 500 gives "500 B".
    /// </summary>
    private static string FormatSize(long bytes) =>
        bytes >= 1024 * 1024 * 1024 ? $"{bytes / 1024d / 1024 / 1024:0.00} GB" :
        bytes >= 1024 * 1024 ? $"{bytes / 1024d / 1024:0.00} MB" :
        bytes >= 1024 ? $"{bytes / 1024d:0.00} KB" : $"{bytes} B";
}
