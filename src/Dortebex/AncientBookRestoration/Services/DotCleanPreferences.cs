/*
 * Holds the dot-cleaning settings with their defaults, kept as JSON in the user's application-data
 * folder. `Load` falls back to defaults, and `Save` writes every property.
 */
using System.Text.Json;
namespace Dortebex.AncientBookRestoration.Services;
public sealed class DotCleanPreferences
{
    public int Area { get; set; } = 110;
    public int Tolerance { get; set; } = 20;
    public int Distance { get; set; } = 8;
    public int ColorRatio { get; set; } = 35;
    public bool Red { get; set; } = false;
    public bool Yellow { get; set; } = false;
    public bool Blue { get; set; } = false;
    public bool Transparent { get; set; } = false;
    public string Background { get; set; } = "#FFFFFF";
    public bool Recursive { get; set; } = true;
    public bool OriginalOk { get; set; } = true;
    public string Output { get; set; } = "";
    public string Suffix { get; set; } = "_dortebex";
    static string SettingsPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Dortebex", "AncientBookRestoration", "dot-clean.json");
    /// <summary>
    /// A missing file, or one containing JSON null, gives defaults. Malformed JSON throws from the
    /// deserializer.
    /// </summary>
    public static DotCleanPreferences Load() => File.Exists(SettingsPath)
        ? JsonSerializer.Deserialize<DotCleanPreferences>(File.ReadAllText(SettingsPath)) ?? new() : new();
    public void Save()
    {
        // The settings folder is created first, since `WriteAllText` does not create folders.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this));
    }
}
