/*
 * Plain data shapes read through System.Text.Json: download tasks with their routes, upload and
 * folder bootstraps, and folder manifests; string and list properties start non-null, so fields
 * absent from the JSON keep these defaults.
 */
using System.Text.Json.Serialization;

namespace TeldeTec.DownloadClient;

internal sealed class DownloadTask
{
    public string FileName { get; set; } = "下载文件";

    /// <summary>
    /// AllowReadingFromString accepts the size either as a JSON number or as a quoted numeric
    /// string, so "1048576" and 1048576 both read as 1048576.
    /// </summary>
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public long SizeBytes { get; set; }

    /// <summary>
    /// No default, so an absent checksum stays null.
    /// </summary>
    public string? Checksum { get; set; }

    /// <summary>
    /// Unlike SizeBytes, a quoted string is not accepted here; absent means 0.
    /// </summary>
    public long ExpiresAt { get; set; }

    public List<DownloadRoute> Routes { get; set; } = [];
}

internal sealed class DownloadRoute
{
    public string Kind { get; set; } = "cloud";

    public string Label { get; set; } = "下载线路";

    public string Url { get; set; } = "";
}

internal sealed class UploadBootstrap
{
    public long ExpiresAt { get; set; }

    public string Operation { get; set; } = "upload";

    public string DirectoryName { get; set; } = "网盘";

    public string InitUrl { get; set; } = "";
}

internal sealed class UploadTask
{
    public string FileName { get; set; } = "上传文件";

    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public long SizeBytes { get; set; }

    /// <summary>
    /// Upload routes reuse the DownloadRoute shape.
    /// </summary>
    public List<DownloadRoute> Routes { get; set; } = [];
}

internal sealed class FolderBootstrap
{
    public string Operation { get; set; } = "download-folder";

    public string FolderName { get; set; } = "网盘文件夹";

    public string ManifestUrl { get; set; } = "";
}

internal sealed class FolderManifest
{
    public string FolderName { get; set; } = "网盘文件夹";

    public List<FolderManifestFile> Files { get; set; } = [];
}

internal sealed class FolderManifestFile
{
    public string RelativePath { get; set; } = "";

    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public long SizeBytes { get; set; }

    public string TaskUrl { get; set; } = "";
}
