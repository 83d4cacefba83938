/*
 * Keeps launcher settings in a JSON file, settings.json in the application base directory unless a
 * path is given. Load replaces Settings from the file, and Save writes the current Settings back
 * indented, so edits made after Load persist only when Save is called.
 */
using SolnoMex.Models;
using System;
using System.IO;
using System.Text.Json;

namespace SolnoMex.Services;

public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _settingsPath;
    public LauncherSettings Settings { get; private set; } = new();

    public SettingsStore(string? path = null)
        => _settingsPath = path ?? Path.Combine(AppContext.BaseDirectory, "settings.json");

    public bool Exists => File.Exists(_settingsPath);

    public LauncherSettings Load()
    {
        // If the file is absent, Settings keeps its current value; if the file can't be read or
        // holds invalid JSON, Settings is reset to defaults.
        if (File.Exists(_settingsPath))
        {
            try
            {
                Settings = JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(_settingsPath))
                           ?? new LauncherSettings();
            }
            catch { Settings = new LauncherSettings(); }
        }
        return Settings;
    }

    public void Save() =>
        File.WriteAllText(_settingsPath, JsonSerializer.Serialize(Settings, JsonOptions));
}
