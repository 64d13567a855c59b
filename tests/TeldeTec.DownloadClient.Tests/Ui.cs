namespace TeldeTec.DownloadClient.Tests;

internal static class Ui
{
    // One window thread for every test, as the client has (Mono's WinForms serves one such thread in a process).
    private static readonly SynchronizationContext Context = StartWindowThread();

    private static SynchronizationContext StartWindowThread()
    {
        SynchronizationContext? context = null;
        // The caller waits on this event until the thread has created its context; without it,
        // context could still be null when returned.
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            context = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(context);
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        // WinForms needs a single-threaded apartment thread.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return context!;
    }

    // Runs body on the window thread, where the client runs its cards, and waits for it.
    public static void Run(Func<Task> body)
    {
        var done = new TaskCompletionSource<bool>();
        Context.Post(async _ =>
        {
            // Failures are passed to done; left to escape, they would surface on the window thread
            // and the test would only time out.
            try { await body(); done.SetResult(true); }
            catch (Exception exception) { done.SetException(exception); }
        }, null);
        if (!done.Task.Wait(TimeSpan.FromSeconds(90))) throw new TimeoutException("the test's window thread did not finish");
    }

    public static async Task Until(Func<bool> condition)
    {
        for (var watch = System.Diagnostics.Stopwatch.StartNew(); !condition(); await Task.Delay(50))
            if (watch.Elapsed > TimeSpan.FromSeconds(30)) throw new TimeoutException("the transfer did not finish");
    }

    /// <summary>
    /// Depth-first: each control comes before its own children.
    /// </summary>
    public static IEnumerable<Control> Descendants(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child)));
}
