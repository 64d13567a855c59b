/*
 * Hands the link argument to an already running instance over the shared named pipe and exits. If
 * no instance answers within 300 ms, shown as a timeout or I/O error, this process opens the
 * window itself with that link.
 */
using System.IO.Pipes;

namespace TeldeTec.DownloadClient;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        string link = args.FirstOrDefault() ?? "";
        try
        {
            using var pipe = new NamedPipeClientStream(".", MainForm.SharedPipeName, PipeDirection.Out);
            pipe.Connect(300);
            using var writer = new StreamWriter(pipe);
            writer.Write(link);
            return;
        }
        catch (Exception exception) when (exception is TimeoutException or IOException) { }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm(link));
    }
}
