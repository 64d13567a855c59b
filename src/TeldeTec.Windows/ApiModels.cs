/*
 * Data shapes the Windows client exchanges with its server: the stored session with both tokens
 * and their expiry values, refresh and auth replies, messages, file access links and the error
 * envelope. DeviceIdentity keeps a per-device id in a file beside the client settings. It reuses
 * that id when it is valid and replaces it otherwise.
 */
using System.IO;

namespace TeldeTec.Windows;

public sealed class StoredSession
{
    public string ServerUrl { get; set; } = "";
    public string AccessToken { get; set; } = "";
    public long AccessTokenExpiresAt { get; set; }
    public string RefreshToken { get; set; } = "";
    public long RefreshTokenExpiresAt { get; set; }
}

public class RefreshResponse
{
    public string AccessToken { get; set; } = "";
    public long AccessTokenExpiresAt { get; set; }
    public string RefreshToken { get; set; } = "";
    public long RefreshTokenExpiresAt { get; set; }
}

/// <summary>
/// Auth replies carry the same token fields as a refresh reply.
/// </summary>
public sealed class AuthResponse : RefreshResponse;

// The server's start-up data for this device; no caller reads a field of it yet.
public sealed class BootstrapResponse;

public sealed class MessagesResponse
{
    public List<MessageDto> Messages { get; set; } = [];
}

public sealed class MessageDto
{
    public string Id { get; set; } = "";
    public string Content { get; set; } = "";
    public string? ClientMessageId { get; set; }
}

public sealed class SendMessageResponse
{
    public MessageDto Message { get; set; } = new();
}

public sealed class FileAccessDto
{
    public string Url { get; set; } = "";
}

internal sealed class ApiErrorEnvelope
{
    public ApiError? Error { get; set; }

    internal sealed class ApiError
    {
        public string? Message { get; set; }
        public string? Code { get; set; }
    }
}

internal static class DeviceIdentity
{
    private static string FilePath => Path.Combine(Path.GetDirectoryName(ClientShellSettings.FilePath)!, "device-id");

    // 本设备的标识：第一次使用时生成，保存在客户端设置文件旁边。
    public static string GetOrCreate()
    {
        try
        {
            var existing = File.ReadAllText(FilePath).Trim();
            // Only a 32-hex-digit GUID in "N" form is reused; anything else, including an empty
            // file, is overwritten with a new id.
            if (Guid.TryParseExact(existing, "N", out _)) return existing;
        }
        catch (IOException) { }
        var id = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, id);
        return id;
    }
}
