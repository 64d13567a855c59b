/*
 * Runs single TransferTaskCard downloads against the fixture's transfer server, whose lan route is
 * closed. Each card gets its own three-slot semaphore and a no-op callback, so the cards don't
 * depend on a MainForm. The tests cover cloud fallback and unique naming, resuming a part file, a
 * failed task and the folder-path guard.
 */
namespace TeldeTec.DownloadClient.Tests;

[Collection("Transfer")]
public sealed class DownloadTests(TransferServerFixture server)
{
    private TransferTaskCard Card(string task, string directory, string? relativeTarget = null) =>
        new(server.Task(task), directory, server.Client, new SemaphoreSlim(3, 3), () => { }, relativeTarget);

    [Fact]
    public void A_download_falls_back_to_cloud_is_checked_and_saved_under_a_unique_name() => Ui.Run(async () =>
    {
        var directory = server.NewFolder();
        var first = Card("/tasks/file/%E8%AF%B4%E6%98%8E.txt", directory);
        // The second card targets the same folder, so its file has to take the " (2)" name.
        var second = Card("/tasks/file/%E8%AF%B4%E6%98%8E.txt", directory);
        await first.StartAsync();
        await second.StartAsync();
        Assert.True(first.IsCompleted && second.IsCompleted);
        Assert.Equal("服务器中转", first.TransportType);
        Assert.Equal("技术群快传 · 说明", File.ReadAllText(Path.Combine(directory, "说明.txt")));
        Assert.Equal("技术群快传 · 说明", File.ReadAllText(Path.Combine(directory, "说明 (2).txt")));
    });

    /// <summary>
    /// The share file is 300,000 bytes. A 100,000-byte part asks for bytes=100000- and gets 206,
    /// while a 300,000-byte part asks from its end, which the server refuses with 416.
    /// </summary>
    [Theory]
    [InlineData(100_000, false, true)]  // the rest is asked from byte 100000 (206) and the whole passes SHA-256
    [InlineData(300_000, false, true)]  // the part is already whole: 416, then the check
    [InlineData(100_000, true, false)]  // a wrong beginning is kept by the Range request: SHA-256 fails, the part goes
    public void A_part_file_is_continued_with_a_range_request_and_checked(int partLength, bool corrupt, bool completes) => Ui.Run(async () =>
    {
        var directory = server.NewFolder();
        var target = Path.Combine(directory, "大.bin");
        var part = File.ReadAllBytes(Path.Combine(server.Share, "大.bin")).Take(partLength).ToArray();
        if (corrupt) part[0] ^= 0xFF;
        // The card resumes from a file named after the target with ".quareren.part".
        File.WriteAllBytes(target + ".quareren.part", part);
        var card = Card("/tasks/file/%E5%A4%A7.bin", directory, "大.bin");
        await card.StartAsync();
        Assert.Equal(completes, card.IsCompleted);
        Assert.Equal(completes, File.Exists(target) && File.ReadAllBytes(target).SequenceEqual(File.ReadAllBytes(Path.Combine(server.Share, "大.bin"))));
        Assert.False(File.Exists(target + ".quareren.part"));
    });

    [Fact]
    public void An_unknown_task_fails_with_the_servers_reason() => Ui.Run(async () =>
    {
        var card = Card("/tasks/file/nothing-here.txt", server.NewFolder());
        await card.StartAsync();
        Assert.True(card.HasFailed);
        // The server's 404 body carries this message, and the card shows it as the Tag of its
        // failure label.
        Assert.Contains(card.Controls.OfType<Label>(), label => label.Text == "下载失败" && (string?)label.Tag == "任务不存在或已经过期");
    });

    [Fact]
    public void Folder_paths_that_leave_the_folder_are_refused()
    {
        // A backslash is accepted and turned into the platform separator, while a climb above the
        // folder, a bare root and a ".." wrapped in spaces are all refused.
        Assert.Equal(Path.Combine("sub", "b.txt"), MainForm.SafeRelativePath("sub\\b.txt"));
        Assert.Throws<InvalidDataException>(() => MainForm.SafeRelativePath("sub/../../b.txt"));
        Assert.Throws<InvalidDataException>(() => MainForm.SafeRelativePath("/"));
        Assert.Throws<InvalidDataException>(() => MainForm.SafeRelativePath(" .. /b.txt"));
    }
}
