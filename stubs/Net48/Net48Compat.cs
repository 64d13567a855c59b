// Stand-in for .NET 8 APIs that no package gives on net48: compiled into the transfer client's net48 build only.
using System.IO;
using System.Net.Http;
using System.Windows.Forms;

namespace TeldeTec.DownloadClient;

// net48 has no SocketsHttpHandler: HttpClientHandler does the work; its connect phase is bounded by the operating
// system, and stalled transfers by the cards' own inactivity timers.
internal sealed class SocketsHttpHandler : HttpClientHandler
{
    public TimeSpan ConnectTimeout { get; set; }
}

internal static class Net48Extensions
{
    extension(Path)
    {
        // A path is fully qualified when it names its drive or share and starts at its root ("C:\…", "\\server\…"; "/…" on Unix).
        public static bool IsPathFullyQualified(string path) =>
            Path.DirectorySeparatorChar == '/' ? path.StartsWith("/", StringComparison.Ordinal)
            : path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && IsSeparator(path[2])
              || path.Length >= 2 && IsSeparator(path[0]) && IsSeparator(path[1]);
    }

    private static bool IsSeparator(char c) => c == '\\' || c == '/';

    extension(FolderBrowserDialog dialog)
    {
        // The net48 dialog opens at SelectedPath.
        public string InitialDirectory { get => dialog.SelectedPath; set => dialog.SelectedPath = value; }

        // The net48 dialog shows Description inside the dialog and keeps its own title: nothing to switch.
        public bool UseDescriptionForTitle { get => false; set { } }
    }
}
