/*
 * Holds the hole-filling settings, kept as JSON at the default application-data path or a path the
 * caller chooses. `Load` clamps values and repairs nulls so a hand-edited file cannot give
 * out-of-range settings. `Options` turns the settings into a `HoleFillOptions`.
 */
using System.Text.Json;
namespace Dortebex.AncientBookRestoration.Services;
public sealed class HoleFillPreferences
{
    public int MaxArea { get; set; } = 110;
    public int AlphaThreshold { get; set; } = 128;
    public bool RepairGaps { get; set; } = false;
    public int GapRadius { get; set; } = 1;
    public bool Recursive { get; set; } = true;
    public bool OriginalOk { get; set; } = true;
    public string Output { get; set; } = "";
    public string Suffix { get; set; } = "_补孔";

    public static string DefaultPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Dortebex", "AncientBookRestoration", "hole-fill.json");
    public static HoleFillPreferences Load(string? path = null)
    {
        var preferences = File.Exists(path ?? DefaultPath)
            ? JsonSerializer.Deserialize<HoleFillPreferences>(File.ReadAllText(path ?? DefaultPath)) ?? new()
            : new();
        // Example: a stored `MaxArea` of 0 becomes 1, and an `AlphaThreshold` of 255 becomes 254.
        preferences.MaxArea = Math.Clamp(preferences.MaxArea, 1, 1_000_000);
        preferences.AlphaThreshold = Math.Clamp(preferences.AlphaThreshold, 1, 254);
        preferences.GapRadius = Math.Clamp(preferences.GapRadius, 1, 6);
        preferences.Output ??= ""; preferences.Suffix ??= "_补孔";
        // The output folder is created when loading. A path that cannot be created is reset to "".
        if (!string.IsNullOrWhiteSpace(preferences.Output))
        {
            try { Directory.CreateDirectory(Path.GetFullPath(preferences.Output)); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                or ArgumentException or NotSupportedException) { preferences.Output = ""; }
        }
        return preferences;
    }
    public void Save(string? path = null)
    {
        path ??= DefaultPath;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The data is written to a uniquely named temporary file and then moved over the target.
        // This keeps the settings file from being left half-written. The finally block removes the
        // temporary file if the write or move failed.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temporary, JsonSerializer.Serialize(this)); File.Move(temporary, path, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    /// <summary>
    /// A gap radius of 0 is passed when gap repair is off, even if `GapRadius` is set.
    /// </summary>
    public HoleFillOptions Options() => new(MaxArea, AlphaThreshold, RepairGaps ? GapRadius : 0);
}
