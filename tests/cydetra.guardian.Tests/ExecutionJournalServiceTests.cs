/*
 * The constructor seeds two folders. "Eingang" gets three succeeded jobs, one minute apart, with
 * two items each. "Ausgang" gets one failed job at ten minutes with one item, and its error text
 * holds quotes, a comma, a backslash and a newline. The tests check newest-first listing with a
 * limit and a folder filter, per-folder deletion with counts and freed bytes, and CSV export with
 * quoting.
 */
using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Domain.Enums;
using Xunit;

namespace cydetra.guardian.Tests;

public sealed class ExecutionJournalServiceTests : IDisposable
{
    private readonly GuardianTestHost _host = new();
    private readonly IExecutionJournalService _journal;
    private readonly Guid _inbox = Guid.NewGuid();
    private readonly Guid _outbox = Guid.NewGuid();
    /// <summary>
    /// The start is 08:00 at +01:00, which is 07:00 UTC, so the outbox job exports as 07:10Z.
    /// </summary>
    private readonly DateTimeOffset _start = new(2026, 12, 1, 8, 0, 0, TimeSpan.FromHours(1));

    public ExecutionJournalServiceTests()
    {
        _journal = _host.Get<IExecutionJournalService>();
        using var db = _host.CreateDb();
        db.MonitoredFolders.AddRange(
            new MonitoredFolder { Id = _inbox, DisplayName = "Eingang" },
            new MonitoredFolder { Id = _outbox, DisplayName = "Ausgang" });
        for (var i = 0; i < 3; i++)
        {
            var job = new ExecutionJob { MonitoredFolderId = _inbox, StartedUtc = _start.AddMinutes(i), Status = ExecutionStatus.Succeeded, AffectedItemCount = 2 };
            db.ExecutionJobs.Add(job);
            db.ExecutionJobItems.AddRange(new ExecutionJobItem { ExecutionJobId = job.Id }, new ExecutionJobItem { ExecutionJobId = job.Id });
        }

        // The quote, comma and newline in this message are the characters that CSV quoting has to
        // handle.
        var other = new ExecutionJob { MonitoredFolderId = _outbox, StartedUtc = _start.AddMinutes(10), Status = ExecutionStatus.Failed, TriggerSource = TriggerSource.FileSystem, ErrorMessage = "Pfad \"C:\\x\", gesperrt\nerneut" };
        db.ExecutionJobs.Add(other);
        db.ExecutionJobItems.Add(new ExecutionJobItem { ExecutionJobId = other.Id });
        db.SaveChanges();
    }

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task GetRecentJobs_IsNewestFirstLimitedAndFilteredByFolder()
    {
        // A limit of 3 across all folders keeps the outbox job at +10 and inbox jobs +2 and +1,
        // and drops the oldest inbox job.
        var all = await _journal.GetRecentJobsAsync(3);
        var inbox = await _journal.GetRecentJobsAsync(10, _inbox);

        Assert.Equal([_start.AddMinutes(10), _start.AddMinutes(2), _start.AddMinutes(1)], all.Select(x => x.StartedUtc));
        Assert.Equal([_start.AddMinutes(2), _start.AddMinutes(1), _start], inbox.Select(x => x.StartedUtc));
    }

    [Fact]
    public async Task DeleteHistory_RemovesOnlyThatFoldersJobsAndItems()
    {
        var summary = await _journal.DeleteHistoryAsync(_inbox);

        // Three inbox jobs with two items each give 6 deleted items. The one item left belongs to
        // the outbox job.
        Assert.Equal(3, summary.DeletedJobs);
        Assert.Equal(6, summary.DeletedItems);
        Assert.Empty(await _journal.GetRecentJobsAsync(10, _inbox));
        Assert.Single(await _journal.GetRecentJobsAsync(10, _outbox));
        using var db = _host.CreateDb();
        Assert.Equal(1, db.ExecutionJobItems.Count());
    }

    [Fact]
    public async Task DeleteHistory_ReportsTheBytesTheFileShrankBy()
    {
        using (var db = _host.CreateDb())
        {
            // 500 messages of 500 characters each make 250,000 bytes of text at one byte per
            // character. The reported shrink has to exceed that amount.
            db.ExecutionJobs.AddRange(Enumerable.Range(0, 500).Select(i => new ExecutionJob { MonitoredFolderId = _inbox, ErrorMessage = new string('x', 500) }));
            db.SaveChanges();
        }

        var summary = await _journal.DeleteHistoryAsync(_inbox);

        Assert.True(summary.ReleasedBytes > 250_000);
    }

    [Fact]
    public async Task ExportHistoryCsv_WritesAHeaderAndOneQuotedRowPerJob()
    {
        var path = Path.Combine(_host.Root, "history.csv");

        await _journal.ExportHistoryCsvAsync(path, _outbox);
        var lines = File.ReadAllText(path);

        // The expected output is a header plus one row, each ending with Environment.NewLine. The
        // time is in UTC round-trip form with Z, and the folder is shown by its display name.
        // Count and duration are 0 because the seeded job never set them. The error field is
        // quoted, with inner quotes doubled and the newline kept inside the quotes.
        Assert.Equal(
            "StartedUtc,Folder,Status,TriggerSource,AffectedItemCount,DurationMs,ErrorMessage" + Environment.NewLine +
            "2026-12-01T07:10:00.0000000Z,Ausgang,Failed,FileSystem,0,0,\"Pfad \"\"C:\\x\"\", gesperrt\nerneut\"" + Environment.NewLine,
            lines);
    }
}
