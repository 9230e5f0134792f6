/*
 * Keeps one in-memory UserSettings in Current and saves it as indented JSON in settings.json,
 * inside the folder given to the constructor. LoadAsync replaces Current from disk and falls back
 * to fresh defaults when the file is missing, unreadable or not valid JSON. SaveAsync replaces
 * Current, writes the file and then raises SettingsChanged. Until LoadAsync runs, Current holds a
 * new default instance.
 */
using System.Text.Json;
using Telvizo.Core.Models;

namespace Telvizo.Services.Settings;

/// <summary>
/// Manages user settings persistence and notifies subscribers on change.
/// </summary>
public class UserSettingsService
{
    private readonly string _settingsFilePath;
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public event Action? SettingsChanged;

    public UserSettings Current { get; private set; } = new();

    public UserSettingsService(string appDataPath)
    {
        _settingsFilePath = Path.Combine(appDataPath, "settings.json");
    }

    public async Task<UserSettings> LoadAsync()
    {
        if (File.Exists(_settingsFilePath))
        {
            try
            {
                var json = await File.ReadAllTextAsync(_settingsFilePath);
                // A file whose JSON is the literal null deserializes to null, which is replaced
                // with defaults here.
                var loaded = JsonSerializer.Deserialize<UserSettings>(json, JsonOptions) ?? new UserSettings();

                // Backfill paths if they were empty
                var defaults = new UserSettings();
                // Whitespace-only values count as empty too. Each blank path is taken from a fresh
                // default instance, so a file saved with blank paths still loads with usable ones.
                if (string.IsNullOrWhiteSpace(loaded.ModelsPath)) loaded.ModelsPath = defaults.ModelsPath;
                if (string.IsNullOrWhiteSpace(loaded.ImagesPath)) loaded.ImagesPath = defaults.ImagesPath;
                if (string.IsNullOrWhiteSpace(loaded.VideosPath)) loaded.VideosPath = defaults.VideosPath;

                Current = loaded;
            }
            catch
            {
                // Any read or parse failure throws away the file's content and uses defaults. The
                // file itself stays as it is until the next save overwrites it.
                Current = new UserSettings();
            }
        }
        else
        {
            Current = new UserSettings();
        }
        return Current;
    }

    public async Task SaveAsync(UserSettings settings)
    {
        Current = settings;
        var dir = System.IO.Path.GetDirectoryName(_settingsFilePath);
        if (dir is not null)
            System.IO.Directory.CreateDirectory(dir);
        var json = JsonSerializer.Serialize(settings, JsonOptions);
        await File.WriteAllTextAsync(_settingsFilePath, json);
        // The event fires only after the write finishes. If the write throws, Current already
        // holds the new settings but subscribers are not notified.
        SettingsChanged?.Invoke();
    }
}
