/*
 * Shared setup for every test in the "Transfer" collection. It builds a temporary share tree,
 * picks a free loopback port and starts the built transfer server with dotnet. It then blocks
 * until the server answers and hands out task URIs, links and fresh folders. Test parallelization
 * is off assembly-wide, and Dispose kills the server and deletes the whole root.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TeldeTec.DownloadClient.Tests;

// Starts the stub transfer server (stubs/TransferServer) with its "lan" port closed, so every download falls back to
// "cloud"; keeps the client's settings in a folder of its own (XDG_DATA_HOME, read by Mono).
public sealed class TransferServerFixture : IDisposable
{
    private readonly Process _server;
    public readonly string Root = Path.Combine(Path.GetTempPath(), "teldetec-tests-" + Guid.NewGuid().ToString("N"));
    public readonly HttpClient Client = new();
    public readonly int Port;
    public string Share => Path.Combine(Root, "share");
    public string Inbox => Path.Combine(Root, "inbox");

    public TransferServerFixture()
    {
        Directory.CreateDirectory(Path.Combine(Share, "相册", "sub"));
        File.WriteAllText(Path.Combine(Share, "说明.txt"), "技术群快传 · 说明");
        // These 300,000 bytes of a repeating pattern are the file the resume tests cut parts from,
        // so the byte at each offset is known.
        File.WriteAllBytes(Path.Combine(Share, "大.bin"), Enumerable.Range(0, 300_000).Select(index => (byte)(index * 7)).ToArray());
        File.WriteAllText(Path.Combine(Share, "相册", "a.txt"), "a");
        File.WriteAllText(Path.Combine(Share, "相册", "sub", "b.txt"), "bb");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        // Port 0 makes the system pick a free loopback port. The probe stops before the server
        // binds it, and --no-lan keeps Port + 1 unbound.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var bin = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); // tests/<project>/bin/<configuration>/net48
        var repository = bin;
        while (!File.Exists(Path.Combine(repository.FullName, "TeldeTec.sln"))) repository = repository.Parent!;
        // The bin folder's parent is named after the build configuration, so the server build
        // matching the tests' configuration is started.
        var server = Path.Combine(repository.FullName, "stubs", "TransferServer", "bin", bin.Parent!.Name, "net10.0", "TransferServer.dll");
        _server = Process.Start(new ProcessStartInfo("dotnet", $"\"{server}\" \"{Share}\" \"{Inbox}\" --port {Port} --no-lan") { UseShellExecute = false, RedirectStandardOutput = true })!;
        // The loop polls every 200 ms. Any HTTP answer ends it, while connection failures arrive
        // as AggregateException from Result. After 30 s the filter no longer matches, the
        // exception escapes and the fixture fails.
        for (var watch = Stopwatch.StartNew(); ; Thread.Sleep(200))
        {
            try { using var answer = Client.GetAsync(Task("/tasks/upload")).Result; break; }
            catch (AggregateException) when (watch.Elapsed < TimeSpan.FromSeconds(30)) { }
        }
    }

    public Uri Task(string path) => new($"http://127.0.0.1:{Port}{path}");

    /// <summary>
    /// The link has the same shape as the one the server prints, with the task URI escaped into the
    /// task query value.
    /// </summary>
    public string Link(string kind, string path) => $"teldetec://{kind}?task={Uri.EscapeDataString(Task(path).AbsoluteUri)}";

    public string NewFolder()
    {
        var folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public void Dispose()
    {
        _server.Kill();
        Directory.Delete(Root, true);
    }
}

/// <summary>
/// The collection definition makes every class marked [Collection("Transfer")] share one fixture
/// instance and one server process.
/// </summary>
[CollectionDefinition("Transfer")]
public sealed class TransferCollection : ICollectionFixture<TransferServerFixture>;
