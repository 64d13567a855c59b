/*
 * Dialog for editing the server address. It validates input with ClientShellSettings.Normalize and
 * exposes the cleaned address only after a successful save.
 */
namespace TeldeTec.Windows;

public partial class ClientSettingsWindow : System.Windows.Window
{
    public string ServerUrl { get; private set; }

    public ClientSettingsWindow(string serverUrl)
    {
        InitializeComponent();
        ServerUrl = serverUrl;
        ServerInput.Text = serverUrl;
    }

    private void Save_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            ServerUrl = ClientShellSettings.Normalize(ServerInput.Text).ToString().TrimEnd('/');
            // Setting DialogResult closes the dialog. On invalid input, ServerUrl keeps its
            // earlier value and the window stays open.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(this, ex.Message, "服务器地址无效", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }
}
