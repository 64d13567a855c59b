// Stand-in transfer server (not the real TechQun server): serves the files and folders of <share-dir> as download
// tasks and stores uploads in <inbox-dir>, speaking the protocol the transfer client reads (camelCase JSON,
// errors as {"message": "…"}). The "cloud" route is --port, the "lan" route --port + 1, which --no-lan leaves closed.
// --ttl SECONDS: how long tasks stay valid (expired tasks answer 410); --rate KB: send at most KB kilobytes a second.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

var positional = args.Where(arg => !arg.StartsWith("--")).ToList();
if (positional.Count < 2) { Console.Error.WriteLine("usage: TransferServer <share-dir> <inbox-dir> [--port 8780] [--no-lan] [--ttl 86400] [--rate KB]"); return 2; }
string share = Path.GetFullPath(positional[0]), inbox = Path.GetFullPath(positional[1]);
int Option(string name, int fallback) { int index = Array.IndexOf(args, name); return index >= 0 && index + 1 < args.Length ? int.Parse(args[index + 1]) : fallback; }
int port = Option("--port", 8780), ttl = Option("--ttl", 86400), rate = Option("--rate", 0);
long expiresAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + ttl;
string cloud = $"http://127.0.0.1:{port}", lan = $"http://127.0.0.1:{port + 1}";
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
var uploads = new ConcurrentDictionary<string, (string RelativePath, long SizeBytes)>();
Directory.CreateDirectory(inbox);

var listener = new HttpListener();
listener.Prefixes.Add(cloud + "/");
if (!args.Contains("--no-lan")) listener.Prefixes.Add(lan + "/");
listener.Start();
string Link(string kind, string path) => $"teldetec://{kind}?task={Uri.EscapeDataString(cloud + path)}";
Console.WriteLine($"技术群快传 stand-in server: sharing {share}, storing uploads in {inbox}");
foreach (var entry in Directory.EnumerateFileSystemEntries(share).Order())
    Console.WriteLine(Directory.Exists(entry) ? Link("folder", "/tasks/folder/" + Escape(Path.GetFileName(entry))) : Link("download", "/tasks/file/" + Escape(Path.GetFileName(entry))));
Console.WriteLine(Link("upload", "/tasks/upload"));
Console.WriteLine(Link("upload-folder", "/tasks/upload"));
while (true)
{
    var context = await listener.GetContextAsync();
    _ = Task.Run(() => HandleAsync(context));
}

static string Escape(string relative) => string.Join("/", relative.Split('/').Select(Uri.EscapeDataString));

async Task HandleAsync(HttpListenerContext context)
{
    var (request, response) = (context.Request, context.Response);
    try
    {
        string path = request.Url!.AbsolutePath;
        string Rest(string prefix) => Uri.UnescapeDataString(path[prefix.Length..]);
        if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() > expiresAt) await ErrorAsync(response, 410, "任务已经过期");
        else if (request.HttpMethod == "GET" && path.StartsWith("/tasks/file/")) await FileTaskAsync(response, Rest("/tasks/file/"));
        else if (request.HttpMethod == "GET" && path.StartsWith("/files/")) await SendFileAsync(request, response, Rest("/files/"));
        else if (request.HttpMethod == "GET" && path.StartsWith("/tasks/folder/") && Shared(Rest("/tasks/folder/")) is { } folder && Directory.Exists(folder))
            await JsonAsync(response, new { operation = "download-folder", folderName = Path.GetFileName(folder), manifestUrl = cloud + "/manifests/" + Escape(Rest("/tasks/folder/")) });
        else if (request.HttpMethod == "GET" && path.StartsWith("/manifests/") && Shared(Rest("/manifests/")) is { } root && Directory.Exists(root))
            await JsonAsync(response, new
            {
                folderName = Path.GetFileName(root),
                files = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Order().Select(file => new
                {
                    relativePath = Path.GetRelativePath(root, file).Replace('\\', '/'),
                    sizeBytes = new FileInfo(file).Length,
                    taskUrl = cloud + "/tasks/file/" + Escape(Path.GetRelativePath(share, file).Replace('\\', '/'))
                })
            });
        else if (request.HttpMethod == "GET" && path == "/tasks/upload")
            await JsonAsync(response, new { expiresAt, operation = "upload", directoryName = Path.GetFileName(inbox), initUrl = cloud + "/uploads/init" });
        else if (request.HttpMethod == "POST" && path == "/uploads/init") await InitUploadAsync(request, response);
        else if (request.HttpMethod == "PUT" && path.StartsWith("/uploads/")) await ReceiveAsync(request, response, path["/uploads/".Length..]);
        else await ErrorAsync(response, 404, "任务不存在或已经过期");
    }
    catch (Exception exception) when (exception is HttpListenerException or IOException) { }
    finally { try { response.Close(); } catch { } }
}

// The full path of a relative path inside the share (or inbox), or null when it leaves it.
string? Shared(string relative, string? under = null)
{
    string parent = under ?? share, full = Path.GetFullPath(Path.Combine(parent, relative));
    return full.StartsWith(parent + Path.DirectorySeparatorChar) ? full : null;
}

async Task FileTaskAsync(HttpListenerResponse response, string relative)
{
    if (Shared(relative) is not { } file || !File.Exists(file)) { await ErrorAsync(response, 404, "任务不存在或已经过期"); return; }
    await using var stream = File.OpenRead(file);
    string url = "/files/" + Escape(relative);
    await JsonAsync(response, new
    {
        fileName = Path.GetFileName(file),
        sizeBytes = stream.Length,
        checksum = Convert.ToHexString(await SHA256.HashDataAsync(stream)).ToLowerInvariant(),
        expiresAt,
        routes = new[] { new { kind = "lan", label = "局域网线路", url = lan + url }, new { kind = "cloud", label = "云端线路", url = cloud + url } }
    });
}

async Task SendFileAsync(HttpListenerRequest request, HttpListenerResponse response, string relative)
{
    if (Shared(relative) is not { } file || !File.Exists(file)) { await ErrorAsync(response, 404, "文件不存在"); return; }
    await using var stream = File.OpenRead(file);
    long offset = 0;
    if (request.Headers["Range"] is { } range)
    {
        if (!range.StartsWith("bytes=") || !range.EndsWith('-') || !long.TryParse(range[6..^1], out offset) || offset >= stream.Length)
        {
            response.StatusCode = 416;
            response.AddHeader("Content-Range", $"bytes */{stream.Length}");
            return;
        }
        response.StatusCode = 206;
        response.AddHeader("Content-Range", $"bytes {offset}-{stream.Length - 1}/{stream.Length}");
    }
    response.AddHeader("Accept-Ranges", "bytes");
    response.ContentLength64 = stream.Length - offset;
    stream.Position = offset;
    var buffer = new byte[rate > 0 ? rate * 1024 / 10 : 81920];
    for (int count; (count = await stream.ReadAsync(buffer)) > 0;)
    {
        await response.OutputStream.WriteAsync(buffer.AsMemory(0, count));
        if (rate > 0) await Task.Delay(100);
    }
}

async Task InitUploadAsync(HttpListenerRequest request, HttpListenerResponse response)
{
    var body = await JsonSerializer.DeserializeAsync<JsonElement>(request.InputStream);
    string fileName = body.GetProperty("fileName").GetString() ?? "", relative = body.TryGetProperty("relativePath", out var value) && value.GetString() is { Length: > 0 } given ? given : fileName;
    long size = body.GetProperty("sizeBytes").GetInt64();
    bool overwrite = body.TryGetProperty("overwrite", out var flag) && flag.GetBoolean();
    if (Shared(relative, inbox) is not { } target || size < 0) { await ErrorAsync(response, 400, "上传路径无效"); return; }
    if (File.Exists(target) && !overwrite) { await ErrorAsync(response, 409, $"“{relative}”已经存在"); return; }
    string id = Guid.NewGuid().ToString("N");
    uploads[id] = (relative, size);
    await JsonAsync(response, new
    {
        fileName,
        sizeBytes = size,
        routes = new[] { new { kind = "lan", label = "局域网线路", url = $"{lan}/uploads/{id}" }, new { kind = "cloud", label = "云端线路", url = $"{cloud}/uploads/{id}" } }
    });
}

async Task ReceiveAsync(HttpListenerRequest request, HttpListenerResponse response, string id)
{
    if (!uploads.TryGetValue(id, out var upload)) { await ErrorAsync(response, 404, "上传任务不存在或已经过期"); return; }
    string target = Shared(upload.RelativePath, inbox)!, partial = target + "." + id + ".part";
    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
    await using (var file = File.Create(partial)) await request.InputStream.CopyToAsync(file);
    if (new FileInfo(partial).Length != upload.SizeBytes) { File.Delete(partial); await ErrorAsync(response, 400, "上传的文件大小不符"); return; }
    File.Move(partial, target, true);
    uploads.TryRemove(id, out _);
    await JsonAsync(response, new { fileName = Path.GetFileName(target), sizeBytes = upload.SizeBytes });
}

async Task JsonAsync(HttpListenerResponse response, object value)
{
    response.ContentType = "application/json; charset=utf-8";
    await JsonSerializer.SerializeAsync(response.OutputStream, value, json);
}

async Task ErrorAsync(HttpListenerResponse response, int status, string message)
{
    response.StatusCode = status;
    await JsonAsync(response, new { message });
}
