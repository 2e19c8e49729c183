/*
 * Keeps a newest-first list of past conversions in memory and persists it as indented JSON. The
 * constructor picks the file path and loads it. Add, Remove and Clear change the list under _lock,
 * then queue a background save and raise Changed. Each save takes a snapshot tagged with a rising
 * version, and the writer drops any snapshot that a newer one has superseded, so the file ends up
 * with the latest state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Donustur.Core.Services;

public sealed class HistoryEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Title { get; set; } = string.Empty;
    public string FormatSummary { get; set; } = string.Empty;
    public List<string> InputFiles { get; set; } = new();
    public List<string> OutputFiles { get; set; } = new();
    public long OriginalSizeBytes { get; set; }
    public long OutputSizeBytes { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public bool Success { get; set; } = true;
    public string? ErrorMessage { get; set; }
}

public sealed class HistoryStore
{
    /// <summary>
    /// Index 0 is the newest entry; guarded by _lock.
    /// </summary>
    private readonly List<HistoryEntry> _entries = new();
    private readonly object _lock = new();
    /// <summary>
    /// Serializes file writes separately from _lock, so list edits never wait on disk I/O.
    /// </summary>
    private readonly object _saveLock = new();
    private readonly string _filePath;
    /// <summary>
    /// Incremented under _lock for each queued save; the writer compares it to tell whether its
    /// snapshot is still the latest.
    /// </summary>
    private long _saveVersion;

    public IReadOnlyList<HistoryEntry> Entries
    {
        get
        {
            lock (_lock)
            {
                // Returns a copy, so callers can enumerate while other threads edit the list.
                return _entries.ToList();
            }
        }
    }

    public event Action? Changed;

    public HistoryStore(string? customPath = null)
    {
        if (!string.IsNullOrWhiteSpace(customPath))
        {
            _filePath = customPath;
        }
        else
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var appDir = Path.Combine(localAppData, "LDConverter");
            Directory.CreateDirectory(appDir);
            _filePath = Path.Combine(appDir, "history.json");
        }

        Load();
    }

    private void Load()
    {
        lock (_lock)
        {
            _entries.Clear();
            // A missing file, an unreadable file or invalid JSON all leave the list empty instead
            // of throwing out of the constructor.
            try
            {
                if (File.Exists(_filePath))
                {
                    var json = File.ReadAllText(_filePath);
                    var loaded = JsonSerializer.Deserialize<List<HistoryEntry>>(json, JsonOptions);
                    if (loaded != null)
                    {
                        _entries.AddRange(loaded);
                    }
                }
            }
            catch
            {
            }
        }
    }

    public void Add(HistoryEntry entry)
    {
        lock (_lock)
        {
            _entries.Insert(0, entry);
            // Caps history at 100: with 101 entries after the insert, RemoveRange(100, 1) drops
            // the oldest.
            if (_entries.Count > 100)
            {
                _entries.RemoveRange(100, _entries.Count - 100);
            }
        }

        SaveInternal();
        // Changed fires once the save is queued, before the file has necessarily been written.
        Changed?.Invoke();
    }

    public void Remove(string id)
    {
        bool changed;
        lock (_lock)
        {
            changed = _entries.RemoveAll(e => e.Id == id) > 0;
        }

        // Nothing is saved or raised when no entry had the given id.
        if (changed)
        {
            SaveInternal();
            Changed?.Invoke();
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _entries.Clear();
        }

        SaveInternal();
        Changed?.Invoke();
    }

    private void SaveInternal()
    {
        List<HistoryEntry> snapshot;
        long version;
        lock (_lock)
        {
            snapshot = _entries.ToList();
            version = ++_saveVersion;
        }

        Task.Run(() =>
        {
            // Kayıtlar sırayla yazılır; ardından daha yeni bir anlık görüntü geldiyse eskisi yazılmaz
            lock (_saveLock)
            {
                // A newer snapshot was queued after this one, so writing this one would store
                // stale data.
                if (version != Interlocked.Read(ref _saveVersion)) return;
                try
                {
                    var dir = Path.GetDirectoryName(_filePath);
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir!);
                    }

                    var json = JsonSerializer.Serialize(snapshot, JsonOptions);
                    var temp = _filePath + ".tmp";
                    File.WriteAllText(temp, json);
                    // Writing a .tmp file first and then replacing the target stops a half-written
                    // file from taking the place of history.json.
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
