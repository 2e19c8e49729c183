/*
 * Enumerates the five states a conversion task can be in.
 */
namespace Donustur.Core.Models;

public enum ConversionTaskStatus
{
    Queued,
    Running,
    Completed,
    Failed,
    Cancelled
}
