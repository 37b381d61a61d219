/*
 * The program's SQLite database. SQLite has no type for DateTimeOffset, so every such column is
 * stored as a sortable number, which lets queries order and compare it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using cydetra.guardian.Domain.Entities;

namespace cydetra.guardian.Infrastructure.Data;

public sealed class GuardianDbContext : DbContext
{
    public GuardianDbContext(DbContextOptions<GuardianDbContext> options)
        : base(options)
    {
    }

    public DbSet<MonitoredFolder> MonitoredFolders => Set<MonitoredFolder>();
    public DbSet<RuleRuntimeState> RuleRuntimeStates => Set<RuleRuntimeState>();
    public DbSet<ArchiveWorkspace> ArchiveWorkspaces => Set<ArchiveWorkspace>();
    public DbSet<ExecutionJob> ExecutionJobs => Set<ExecutionJob>();
    public DbSet<ExecutionJobItem> ExecutionJobItems => Set<ExecutionJobItem>();

    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        configurationBuilder.Properties<DateTimeOffset>().HaveConversion<DateTimeOffsetToBinaryConverter>();
    }
}
