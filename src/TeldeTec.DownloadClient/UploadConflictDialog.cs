/*
 * Asks the user, in a modal dialog, what to do with an upload whose file name already exists, and
 * returns the chosen decision. Each of the four buttons stores its decision in a captured local
 * and closes the form. Closing the dialog any other way keeps the default.
 */
namespace TeldeTec.DownloadClient;

internal static class UploadConflictDialog
{
    internal static UploadConflictDecision Show(IWin32Window owner, string fileName)
    {
        // If the dialog is closed without pressing a button, this default applies and only this
        // file is skipped.
        var decision = UploadConflictDecision.SkipThis;
        using var dialog = new Form
        {
            Text = "发现同名文件", Width = 560, Height = 205,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            BackColor = Color.White, Font = new Font("Microsoft YaHei UI", 9)
        };
        var message = new Label
        {
            Dock = DockStyle.Fill, Padding = new Padding(24, 22, 24, 12),
            Text = $"网盘中已存在“{fileName}”。请选择本次上传的处理方式：",
            ForeColor = Color.FromArgb(34, 57, 48), AutoEllipsis = true
        };
        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 70, Padding = new Padding(18, 12, 18, 12),
            FlowDirection = FlowDirection.RightToLeft, WrapContents = false,
            BackColor = Color.FromArgb(246, 249, 247)
        };
        void Add(string text, UploadConflictDecision value, bool accent = false)
        {
            var button = new Button { Text = text, AutoSize = true, MinimumSize = new Size(96, 36), Margin = new Padding(7, 0, 0, 0) };
            MainForm.StyleButton(button, accent);
            // The handler sets the decision before closing the dialog, so Show returns it once
            // ShowDialog comes back.
            button.Click += (_, _) => { decision = value; dialog.DialogResult = DialogResult.OK; dialog.Close(); };
            actions.Controls.Add(button);
        }
        Add("全部跳过", UploadConflictDecision.SkipAll);
        Add("跳过此文件", UploadConflictDecision.SkipThis);
        Add("全部覆盖", UploadConflictDecision.OverwriteAll, true);
        Add("覆盖此文件", UploadConflictDecision.OverwriteThis, true);
        dialog.Controls.Add(message);
        dialog.Controls.Add(actions);
        // With no owner, the dialog opens unowned instead of centred over a parent window.
        if (owner is null) dialog.ShowDialog();
        else dialog.ShowDialog(owner);
        return decision;
    }
}
