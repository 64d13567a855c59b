/*
 * Holds the client's server address and persists it as indented JSON under the local application
 * data folder. On load the address runs through the same Normalize validation used when it is
 * entered.
 */
using System.IO;
using System.Text.Json;

namespace TeldeTec.Windows;

internal sealed class ClientShellSettings
{
    public string ServerUrl { get; set; } = "https://server.example";

    internal static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TechQun",
        "WindowsClient",
        "settings.json");

    public static ClientShellSettings Load()
    {
        try
        {
            // A missing file, bad JSON or an address that Normalize rejects all land in the catch
            // and yield default settings.
            var settings = JsonSerializer.Deserialize<ClientShellSettings>(File.ReadAllText(FilePath)) ?? new ClientShellSettings();
            settings.ServerUrl = Normalize(settings.ServerUrl).ToString().TrimEnd('/');
            return settings;
        }
        catch
        {
            return new ClientShellSettings();
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    public static Uri Normalize(string value)
    {
        var normalized = value.Trim().TrimEnd('/');
        if (!normalized.Contains("://", StringComparison.Ordinal))
            normalized = "https://" + normalized;
        if (!Uri.TryCreate(normalized, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw new InvalidOperationException("服务器地址必须是有效的 HTTP 或 HTTPS 地址");
        if (uri.Scheme == Uri.UriSchemeHttp && !uri.IsLoopback)
            throw new InvalidOperationException("非本机服务器必须使用 HTTPS");
        return uri;
    }
}
