/*
 * Defines the data a conversion carries: a task with its inputs, chosen action, options and
 * mutable progress state, plus immutable records for a finished result and for a selectable tool.
 */
using System;
using System.Collections.Generic;

namespace Donustur.Core.Models;

public sealed class ConversionTask
{
    /// <summary>
    /// 32 hex digits without dashes, generated once when the task is created.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");

    public IReadOnlyList<string> InputFiles { get; init; } = Array.Empty<string>();

    public string TargetActionId { get; init; } = string.Empty;

    public string TargetDisplayName { get; init; } = string.Empty;

    public ConversionOptions Options { get; init; } = new();

    public ConversionTaskStatus Status { get; set; }

    public double ProgressPercentage { get; set; }

    public string? CurrentStatusMessage { get; set; }

    /// <summary>
    /// Get-only but mutable: outputs are appended to this same list rather than replacing it.
    /// </summary>
    public List<string> OutputFiles { get; } = new();

    public DateTime CreatedAt { get; init; } = DateTime.Now;

    public DateTime? CompletedAt { get; set; }

    /// <summary>
    /// Stays null until CompletedAt is set, then measures from CreatedAt, which is stamped with
    /// local time when the object is built.
    /// </summary>
    public TimeSpan? Duration => CompletedAt.HasValue ? CompletedAt.Value - CreatedAt : null;

    public string? ErrorMessage { get; set; }
}

public sealed record ConversionResult(
    bool Success,
    IReadOnlyList<string> OutputFiles,
    string? ErrorMessage = null,
    TimeSpan? Duration = null);

public sealed record ToolChoice(
    string Id,
    string DisplayName,
    string Category,
    string IconKey,
    string Description,
    bool RequiresOptions = false);
