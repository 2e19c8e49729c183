/*
 * Holds the user's settings as a mutable object whose initializers supply the defaults.
 * PreferencesStore writes it to JSON and reads it back, so any property absent from a saved file
 * keeps its default here.
 */
namespace Donustur.Core.Models;

public sealed class AppPreferences
{
    public bool Enabled { get; set; } = true;

    public string DragModifier { get; set; } = "Shift";

    public double WheelScale { get; set; } = 1.0;

    public string Theme { get; set; } = "Dark";

    public string OutputDirectoryMode { get; set; } = "SameAsSource";

    public string CustomOutputDirectory { get; set; } = string.Empty;

    public bool SoundEffectsEnabled { get; set; } = true;

    public int DefaultImageQuality { get; set; } = 85;

    public bool RunAtStartup { get; set; }

    public bool MinimizeToTray { get; set; }

    public bool AutoOpenOutputFolder { get; set; }

    public string? CustomFfmpegPath { get; set; }

    public string? CustomLibreOfficePath { get; set; }

    public string? CustomPandocPath { get; set; }
}
