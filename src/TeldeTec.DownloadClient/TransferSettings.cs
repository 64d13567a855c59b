/*
 * Stores the download folder, which defaults to the user's Downloads folder, as indented JSON
 * under local application data. Load falls back to defaults on any read or parse failure,
 * including a missing file or a JSON null. Save creates the folder first.
 */
using System.Text.Json;

namespace TeldeTec.DownloadClient;

internal sealed class TransferSettings
{
    public string SaveDirectory { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TechQun",
        "FastTransfer",
        "settings.json");

    public static TransferSettings Load()
    {
        try
        {
            return JsonSerializer.Deserialize<TransferSettings>(File.ReadAllText(FilePath)) ?? new TransferSettings();
        }
        catch
        {
            return new TransferSettings();
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
