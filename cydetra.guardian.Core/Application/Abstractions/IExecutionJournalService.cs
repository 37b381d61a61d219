/*
 * Reads and prunes the job journal: recent jobs come newest first, for one folder or, with a null
 * folderId, all of them; deleting history also compacts the database.
 */
using cydetra.guardian.Application.Models;
using cydetra.guardian.Domain.Entities;

namespace cydetra.guardian.Application.Abstractions;

public interface IExecutionJournalService
{
    Task<IReadOnlyList<ExecutionJob>> GetRecentJobsAsync(int count, Guid? folderId = null, CancellationToken cancellationToken = default);
    Task<HistoryDeleteSummary> DeleteHistoryAsync(Guid folderId, CancellationToken cancellationToken = default);
    Task ExportHistoryCsvAsync(string path, Guid? folderId = null, CancellationToken cancellationToken = default);
}
