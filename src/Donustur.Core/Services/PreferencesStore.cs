/*
 * Loads the app preferences from a JSON file in the roaming application-data folder, or from a
 * given path, and keeps the current instance in memory. Save replaces that instance, notifies
 * listeners at once and writes the file on a background task. Each write carries a version, so
 * only the newest pending save reaches disk.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Donustur.Core.Models;

namespace Donustur.Core.Services;

public sealed class PreferencesStore
{
    private readonly string _filePath;
    private readonly object _saveLock = new();
    private AppPreferences _current;
    private long _saveVersion;

    /// <summary>
    /// Returns the same object passed to the last Save, so changing it without calling Save alters
    /// memory but not the file.
    /// </summary>
    public AppPreferences Current => _current;

    public event Action<AppPreferences>? Changed;

    public PreferencesStore(string? customPath = null)
    {
        if (!string.IsNullOrWhiteSpace(customPath))
        {
            _filePath = customPath;
        }
        else
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var appDir = Path.Combine(appData, "LDConverter");
            Directory.CreateDirectory(appDir);
            _filePath = Path.Combine(appDir, "preferences.json");
        }

        _current = Load();
    }

    private AppPreferences Load()
    {
        try
        {
            if (File.Exists(_filePath))
            {
                var json = File.ReadAllText(_filePath);
                var pref = JsonSerializer.Deserialize<AppPreferences>(json, JsonOptions);
                if (pref != null)
                {
                    return pref;
                }
            }
        }
        catch
        {
        }

        // No file, an unreadable file, or JSON that deserializes to null all fall back to
        // defaults, which are also queued for writing.
        var defaults = new AppPreferences();
        Save(defaults);
        return defaults;
    }

    public void Save(AppPreferences preferences)
    {
        _current = preferences;
        // Listeners run synchronously on the caller's thread, before the write is queued.
        Changed?.Invoke(_current);
        var version = Interlocked.Increment(ref _saveVersion);

        Task.Run(() =>
        {
            // Kayıtlar sırayla yazılır; ardından daha yeni bir kayıt geldiyse eskisi yazılmaz
            lock (_saveLock)
            {
                // Skip this write if a later Save has already incremented the version.
                if (version != Interlocked.Read(ref _saveVersion)) return;
                try
                {
                    var dir = Path.GetDirectoryName(_filePath);
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir!);
                    }

                    var json = JsonSerializer.Serialize(preferences, JsonOptions);
                    var temp = _filePath + ".tmp";
                    File.WriteAllText(temp, json);
                    File.Move(temp, _filePath, overwrite: true);
                }
                catch
                {
                }
            }
        });
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };
}
