/*
 * Drives MainForm through its entry points against the fixture's server. The tests cover a folder
 * download, uploads whose name clashes are answered by a timer that clicks the dialogs, and a
 * second start handing its link over the named pipe. A separate test checks which server addresses
 * ClientShellSettings.Normalize accepts.
 */
using System.IO.Pipes;
using TeldeTec.Windows;

namespace TeldeTec.DownloadClient.Tests;

[Collection("Transfer")]
public sealed class MainFormTests(TransferServerFixture server)
{
    private static List<T> Cards<T>(Control form) => Ui.Descendants(form).OfType<T>().ToList();

    [Fact]
    public void A_folder_downloads_every_file_under_one_new_folder_with_its_paths() => Ui.Run(async () =>
    {
        using var form = new MainForm(string.Empty, integrated: true);
        var directory = server.NewFolder();
        // With this folder already present, the download has to create "相册 (2)" instead of merging
        // into it.
        Directory.CreateDirectory(Path.Combine(directory, "相册"));
        form.AddExternalFolderTask(server.Link("folder", "/tasks/folder/%E7%9B%B8%E5%86%8C"), directory);
        await Ui.Until(() => Cards<FolderTransferTaskCard>(form).Any(card => card.IsCompleted));
        Assert.Equal("a", File.ReadAllText(Path.Combine(directory, "相册 (2)", "a.txt")));
        Assert.Equal("bb", File.ReadAllText(Path.Combine(directory, "相册 (2)", "sub", "b.txt")));
    });

    [Fact]
    public void Files_and_a_folder_upload_and_names_that_exist_ask_to_overwrite_or_skip() => Ui.Run(async () =>
    {
        using var form = new MainForm(string.Empty, integrated: true);
        var local = server.NewFolder();
        Directory.CreateDirectory(Path.Combine(local, "资料", "sub"));
        string[] relativePaths = ["新.txt", "覆盖.txt", "跳过.txt", "资料/一.txt", "资料/sub/二.txt"];
        foreach (var relative in relativePaths) File.WriteAllText(Path.Combine(local, relative), "本地 " + relative);
        Directory.CreateDirectory(server.Inbox);
        File.WriteAllText(Path.Combine(server.Inbox, "覆盖.txt"), "旧");
        File.WriteAllText(Path.Combine(server.Inbox, "跳过.txt"), "旧");
        var answers = new Dictionary<string, string> { ["覆盖.txt"] = "覆盖此文件", ["跳过.txt"] = "跳过此文件" };
        // This WinForms timer ticks on the UI thread while the test awaits, so it can find and
        // click each conflict dialog. Each answered name is removed, so Assert.Empty later shows
        // that every expected dialog appeared once and was answered.
        using var timer = new System.Windows.Forms.Timer { Interval = 100, Enabled = true };
        timer.Tick += (_, _) =>
        {
            foreach (var dialog in Application.OpenForms.Cast<Form>().Where(open => open.Text == "发现同名文件").ToList())
            {
                // The clicked button is chosen by the file name the dialog shows, so the two
                // dialogs can appear in either order.
                var name = answers.Keys.Single(key => Ui.Descendants(dialog).Any(control => control.Text.Contains(key)));
                Ui.Descendants(dialog).OfType<Button>().Single(button => button.Text == answers[name]).PerformClick();
                answers.Remove(name);
            }
        };
        form.AddExternalUploadTask(server.Link("upload", "/tasks/upload"), relativePaths.Select(relative => Path.Combine(local, relative)).ToList(), relativePaths);
        await Ui.Until(() => Cards<ITransferStatus>(form).Count == 4 && Cards<ITransferStatus>(form).All(card => card.IsCompleted));
        Assert.Empty(answers);
        foreach (var relative in relativePaths.Where(relative => relative != "跳过.txt"))
            Assert.Equal("本地 " + relative, File.ReadAllText(Path.Combine(server.Inbox, relative)));
        Assert.Equal("旧", File.ReadAllText(Path.Combine(server.Inbox, "跳过.txt")));
    });

    [Fact]
    public void A_second_start_hands_its_link_to_the_window_whose_tabs_count_and_clear() => Ui.Run(async () =>
    {
        // The settings are saved before the form is created, because the form shows the saved
        // directory when it opens, as the next assertion checks.
        var settings = TransferSettings.Load();
        settings.SaveDirectory = server.NewFolder();
        settings.Save();
        using var form = new MainForm(string.Empty);
        form.Show();
        Assert.Contains(Ui.Descendants(form).OfType<TextBox>(), box => box.Text == settings.SaveDirectory);
        // The pipe client runs off the UI thread so the form stays free to accept the connection.
        // The link is flushed when the writer is disposed at the end of the lambda.
        await Task.Run(() =>
        {
            using var pipe = new NamedPipeClientStream(".", MainForm.SharedPipeName, PipeDirection.Out);
            pipe.Connect(5000);
            using var writer = new StreamWriter(pipe);
            writer.Write(server.Link("download", "/tasks/file/%E8%AF%B4%E6%98%8E.txt"));
        });
        await Ui.Until(() => Cards<TransferTaskCard>(form).Any(card => card.IsCompleted));
        Assert.True(File.Exists(Path.Combine(settings.SaveDirectory, "说明.txt")));
        var tabs = Ui.Descendants(form).OfType<Button>().ToList();
        Assert.Contains(tabs, tab => tab.Text == "下载 (1)");
        // The same button objects are checked again, because clearing changes their text in place.
        tabs.Single(button => button.Text == "清空下载记录").PerformClick();
        Assert.Contains(tabs, tab => tab.Text == "下载 (0)");
        Assert.Empty(Cards<TransferTaskCard>(form));
    });

    [Fact]
    public void The_shells_server_address_must_be_http_or_https_and_https_off_this_machine()
    {
        Assert.Equal("https://chat.example/", ClientShellSettings.Normalize(" chat.example/ ").ToString());
        Assert.Equal("http://127.0.0.1:5000/", ClientShellSettings.Normalize("http://127.0.0.1:5000").ToString());
        Assert.Throws<InvalidOperationException>(() => ClientShellSettings.Normalize("http://chat.example"));
        Assert.Throws<InvalidOperationException>(() => ClientShellSettings.Normalize("ftp://chat.example"));
    }
}
