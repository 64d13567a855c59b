/*
 * Keeps the client to one running instance. The first process takes a named mutex, shows the main
 * window and listens on a named pipe. Any later process forwards its first command-line argument,
 * or an activation marker, through that pipe and exits. The listener hands each received line to
 * the main window on the UI thread until exit cancels it.
 */
using System.IO;
using System.IO.Pipes;

namespace TeldeTec.Windows;

public partial class App : System.Windows.Application
{
    private const string MutexName = "TeldeTec.Windows.Singleton.2026";
    private const string PipeName = "TeldeTec.Windows.LaunchPipe.2026";
    private Mutex? _mutex;
    private CancellationTokenSource? _pipeCancellation;

    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);
        _mutex = new Mutex(true, MutexName, out var createdNew);
        // The marker stands for a launch with no arguments. Locally it is not passed on, but when
        // it arrives over the pipe it reaches HandleExternalLaunch like any other line.
        var launchArgument = e.Args.FirstOrDefault() ?? "__activate__";
        if (!createdNew)
        {
            try
            {
                using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
                // Waits up to 1500 ms for the first instance. Any failure to connect or write is
                // ignored, and this process still shuts down.
                client.Connect(1500);
                using var writer = new StreamWriter(client) { AutoFlush = true };
                writer.WriteLine(launchArgument);
            }
            catch { }
            Shutdown();
            return;
        }
        var window = new MainWindow();
        MainWindow = window;
        window.Show();
        if (launchArgument != "__activate__")
            window.HandleExternalLaunch(launchArgument);
        _pipeCancellation = new CancellationTokenSource();
        _ = ListenForLaunchesAsync(window, _pipeCancellation.Token);
    }

    private async Task ListenForLaunchesAsync(MainWindow window, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // The server allows a single instance and is recreated on each pass, so
                // connections are served one at a time with one line read from each.
                await using var server = new NamedPipeServerStream(
                    PipeName,
                    PipeDirection.In,
                    1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(cancellationToken);
                using var reader = new StreamReader(server);
                var message = await reader.ReadLineAsync(cancellationToken);
                if (!string.IsNullOrWhiteSpace(message))
                    await Dispatcher.InvokeAsync(() => window.HandleExternalLaunch(message));
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // After other errors the loop pauses 500 ms. The continuation swallows the
                // cancellation thrown by Delay, so the loop condition ends the loop instead of an
                // exception.
                await Task.Delay(500, cancellationToken).ContinueWith(_ => { }, TaskScheduler.Default);
            }
        }
    }

    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        _pipeCancellation?.Cancel();
        // ReleaseMutex throws when this process does not own the mutex, as in a second instance,
        // so that error is ignored.
        try { _mutex?.ReleaseMutex(); }
        catch { }
        _mutex?.Dispose();
        base.OnExit(e);
    }
}
