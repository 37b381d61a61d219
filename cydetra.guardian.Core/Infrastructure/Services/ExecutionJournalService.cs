/*
 * Reads and prunes the execution journal, the ExecutionJobs table and the items of each job.
 * Recent jobs come newest first, for one folder or all. Deleting a folder's history removes its
 * jobs and their items, then compacts the database file and reports how much smaller it got. The
 * export writes one CSV row per job with the fields the history dialogs show.
 */
using System.Globalization;
using System.Text;
using Microsoft.EntityFrameworkCore;
using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Application.Models;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Infrastructure.Data;

namespace cydetra.guardian.Infrastructure.Services;

public sealed class ExecutionJournalService : IExecutionJournalService
{
    private readonly IDbContextFactory<GuardianDbContext> _dbContextFactory;

    public ExecutionJournalService(IDbContextFactory<GuardianDbContext> dbContextFactory)
    {
        _dbContextFactory = dbContextFactory;
    }

    public async Task<IReadOnlyList<ExecutionJob>> GetRecentJobsAsync(int count, Guid? folderId = null, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        return await QueryJobs(db, folderId).Take(count).ToListAsync(cancellationToken);
    }

    public async Task<HistoryDeleteSummary> DeleteHistoryAsync(Guid folderId, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var sizeBefore = await MeasureDatabaseFileAsync(db, cancellationToken);

        var folderJobs = db.ExecutionJobs.Where(x => x.MonitoredFolderId == folderId);
        var deletedItems = await db.ExecutionJobItems.Where(x => folderJobs.Select(job => job.Id).Contains(x.ExecutionJobId)).ExecuteDeleteAsync(cancellationToken);
        var deletedJobs = await folderJobs.ExecuteDeleteAsync(cancellationToken);

        // VACUUM rewrites the file without the freed pages, so the file itself shrinks.
        await db.Database.ExecuteSqlRawAsync("VACUUM", cancellationToken);
        var sizeAfter = await MeasureDatabaseFileAsync(db, cancellationToken);

        return new HistoryDeleteSummary
        {
            DeletedJobs = deletedJobs,
            DeletedItems = deletedItems,
            ReleasedBytes = Math.Max(0, sizeBefore - sizeAfter)
        };
    }

    public async Task ExportHistoryCsvAsync(string path, Guid? folderId = null, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var jobs = await QueryJobs(db, folderId).ToListAsync(cancellationToken);
        var folderNames = await db.MonitoredFolders.ToDictionaryAsync(x => x.Id, x => x.DisplayName, cancellationToken);

        var csv = new StringBuilder();
        csv.AppendLine("StartedUtc,Folder,Status,TriggerSource,AffectedItemCount,DurationMs,ErrorMessage");
        foreach (var job in jobs)
        {
            var folderName = job.MonitoredFolderId.HasValue && folderNames.TryGetValue(job.MonitoredFolderId.Value, out var name) ? name : string.Empty;
            csv.AppendJoin(',',
                job.StartedUtc.UtcDateTime.ToString("O", CultureInfo.InvariantCulture),
                QuoteCsv(folderName),
                job.Status,
                job.TriggerSource,
                job.AffectedItemCount.ToString(CultureInfo.InvariantCulture),
                job.DurationMs.ToString(CultureInfo.InvariantCulture),
                QuoteCsv(job.ErrorMessage ?? string.Empty));
            csv.AppendLine();
        }

        await File.WriteAllTextAsync(path, csv.ToString(), Encoding.UTF8, cancellationToken);
    }

    /// <summary>
    /// The database is created in WAL mode, where changes wait in a side file. A checkpoint moves
    /// them into the database file first, so its length is the size of the data.
    /// </summary>
    private static async Task<long> MeasureDatabaseFileAsync(GuardianDbContext db, CancellationToken cancellationToken)
    {
        await db.Database.ExecuteSqlRawAsync("PRAGMA wal_checkpoint(TRUNCATE)", cancellationToken);
        return new FileInfo(db.Database.GetDbConnection().DataSource).Length;
    }

    private static IQueryable<ExecutionJob> QueryJobs(GuardianDbContext db, Guid? folderId)
    {
        var jobs = db.ExecutionJobs.AsNoTracking();
        if (folderId.HasValue)
        {
            jobs = jobs.Where(x => x.MonitoredFolderId == folderId.Value);
        }

        return jobs.OrderByDescending(x => x.StartedUtc);
    }

    /// <summary>
    /// A value holding a comma, a quote or a line break is wrapped in quotes, with its quotes
    /// doubled: say "hi", then go becomes "say ""hi"", then go".
    /// </summary>
    private static string QuoteCsv(string value)
    {
        return value.IndexOfAny([',', '"', '\r', '\n']) < 0
            ? value
            : "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
