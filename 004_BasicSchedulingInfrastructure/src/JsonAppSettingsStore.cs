/*
 * Persists a few user settings in one JSON file, by default under the local application data
 * folder. Each save reads the whole file, changes one property and writes everything back, so the
 * other settings are kept. Each load re-reads the file, and a missing file gives null, which the
 * public methods turn into defaults.
 */
using System.Text.Json;
using BasicScheduling.Application;

namespace BasicScheduling.Infrastructure;

public sealed class JsonAppSettingsStore : IAppSettingsStore
{
    private readonly string _settingsPath;

    public JsonAppSettingsStore(string? settingsPath = null)
    {
        _settingsPath = settingsPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BasicScheduling",
            "settings.json");
    }

    public string? LoadLastWorkspacePath()
    {
        return LoadPayload()?.LastWorkspacePath;
    }

    public void SaveLastWorkspacePath(string? path)
    {
        var payload = LoadPayload() ?? new AppSettingsPayload();
        payload.LastWorkspacePath = path;
        SavePayload(payload);
    }

    public AppTheme LoadAppTheme()
    {
        // A null theme or a missing file falls back to the enum's default member.
        return LoadPayload()?.AppTheme ?? default;
    }

    public void SaveAppTheme(AppTheme theme)
    {
        var payload = LoadPayload() ?? new AppSettingsPayload();
        payload.AppTheme = theme;
        SavePayload(payload);
    }

    public TimelinePalette LoadTimelinePalette()
    {
        // A missing file or absent palette falls back to TimelinePalette.Soft().
        return LoadPayload()?.TimelinePalette?.Clone() ?? TimelinePalette.Soft();
    }

    public void SaveTimelinePalette(TimelinePalette palette)
    {
        var payload = LoadPayload() ?? new AppSettingsPayload();
        payload.TimelinePalette = palette.Clone();
        SavePayload(payload);
    }

    private AppSettingsPayload? LoadPayload()
    {
        if (!File.Exists(_settingsPath))
        {
            return null;
        }

        var json = File.ReadAllText(_settingsPath);
        // A file holding JSON null yields null here, which callers handle like a missing file.
        return JsonSerializer.Deserialize<AppSettingsPayload>(json);
    }

    private void SavePayload(AppSettingsPayload payload)
    {
        // Creates the settings folder on first save and leaves an existing one as it is.
        Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
        var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions
        {
            WriteIndented = true
        });
        File.WriteAllText(_settingsPath, json);
    }

    private sealed class AppSettingsPayload
    {
        public string? LastWorkspacePath { get; set; }
        public AppTheme? AppTheme { get; set; }
        public TimelinePalette? TimelinePalette { get; set; }
    }
}
