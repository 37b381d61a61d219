/*
 * Counts from DeleteHistoryAsync; ReleasedBytes is how much the database file shrank, never
 * negative.
 */
namespace cydetra.guardian.Application.Models;

public sealed class HistoryDeleteSummary
{
    public int DeletedJobs { get; init; }
    public int DeletedItems { get; init; }
    public long ReleasedBytes { get; init; }
}
