/*
 * Keeps the main window's settings with their defaults and moves them through a JSON file: Load
 * falls back to defaults when the file is missing or holds JSON null, and Save creates the folder
 * before writing.
 */
using System.Text.Json;
namespace Dortebex.AncientBookRestoration.Services;
/// <summary>The 抠图导字 settings that the main window remembers between runs.</summary>
public sealed class UserPreferences
{
    public bool IgnoreCircles { get; set; } = true;
    public bool BrushEnabled { get; set; } = false;
    public int Padding { get; set; } = 8;
    public string ExportDirectory { get; set; } = "";
    public bool DiscardSmall { get; set; } = false;
    public int MinPixels { get; set; } = 60;
    public bool EnableOcrOnExport { get; set; } = false;

    public static string DefaultPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Dortebex", "AncientBookRestoration", "settings.json");
    public static UserPreferences Load(string path)
    {
        var preferences = File.Exists(path) ? JsonSerializer.Deserialize<UserPreferences>(File.ReadAllText(path)) ?? new() : new();
        // An explicit null in the file overrides the empty-string initializer, so the empty string
        // is put back here.
        preferences.ExportDirectory ??= "";
        return preferences;
    }
    public void Save(string path)
    {
        // GetFullPath gives a bare file name a directory that can be created.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(this));
    }
}
