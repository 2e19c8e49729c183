/*
 * Carries per-conversion settings for resizing, quality, encoding and where output goes, with
 * defaults set by the property initializers.
 */
namespace Donustur.Core.Models;

public sealed class ConversionOptions
{
    /// <summary>
    /// Builds a fresh instance on every access, so one caller's changes never reach another
    /// caller's options.
    /// </summary>
    public static ConversionOptions Default => new();

    public int? ResizeWidth { get; set; }

    public int? ResizeHeight { get; set; }

    public int ImageQuality { get; set; } = 85;

    public int PdfDpi { get; set; } = 200;

    public string VideoPreset { get; set; } = "faster";

    public int VideoCrf { get; set; } = 23;

    public string AudioBitrate { get; set; } = "192k";

    public bool StripMetadata { get; set; }

    public string? ArchivePassword { get; set; }

    public string? DestinationFolder { get; set; }

    public bool OverwriteExisting { get; set; }
}
