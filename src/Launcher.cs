/*
 * Holds the launcher's window size presets and its preferences, loaded from and saved to a JSON
 * file.
 */
using System.Text.Json;

namespace RalriRix;

internal record LauncherSize(string Name, int Width, int Height)
{
    public static readonly LauncherSize[] All =
    {
        new("Small", 800, 500), new("Medium", 960, 600), new("Large", 1100, 688)
    };
    public override string ToString() => string.Concat(Name, "  ·  ", Width, " × ", Height);
}

internal record LauncherPreferences(string? ClientDirectory = null,
    int Width = 960, int Height = 600)
{
    public static LauncherPreferences Load(string path)
    {
        if (!File.Exists(path)) return new();
        try
        {
            var loaded = JsonSerializer.Deserialize<LauncherPreferences>(File.ReadAllText(path)) ?? new();
            // A width outside 800–32767 or a height outside 500–32767 resets both to 960×600; for
            // example a stored width of 700 with height 600 becomes 960×600.
            return loaded.Width is < 800 or > short.MaxValue || loaded.Height is < 500 or > short.MaxValue
                ? loaded with { Width = 960, Height = 600 } : loaded;
        }
        catch (JsonException) { return new(); }
    }
    public void Save(string path)
    {
        // Writes a uniquely named temporary file and then replaces or moves it into place; the
        // finally block removes the temporary file if a step failed.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
