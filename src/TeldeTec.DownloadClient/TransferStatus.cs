/*
 * Common view of one transfer's direction, progress, speed and route, with pause, resume and
 * cancel; folder cards aggregate their children through it.
 */
namespace TeldeTec.DownloadClient;

internal enum TransferDirection { Upload, Download }

internal interface ITransferStatus
{
    TransferDirection Direction { get; }
    bool IsRunning { get; }
    bool IsCompleted { get; }
    bool HasFailed { get; }
    long TransferredBytes { get; }
    long TotalBytes { get; }
    double SpeedBytesPerSecond { get; }
    string TransportType { get; }
    void Pause();
    void Resume();
    void CancelTask();
}
