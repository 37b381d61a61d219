/*
 * Registers the core: the paths, the SQLite context factory on the database file under the root,
 * and every service, each as one shared instance. The program adds its INotificationService and
 * its logging providers beside it.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Infrastructure.Configuration;
using cydetra.guardian.Infrastructure.Data;
using cydetra.guardian.Infrastructure.Services;

namespace cydetra.guardian.Infrastructure;

public static class GuardianServiceCollectionExtensions
{
    public static IServiceCollection AddGuardianCore(this IServiceCollection services, AppPathProvider paths)
    {
        // SQLite creates the database file, but not the folder it lies in.
        Directory.CreateDirectory(paths.RootPath);
        services.AddSingleton(paths);
        services.AddLogging();
        services.AddDbContextFactory<GuardianDbContext>(options => options.UseSqlite(new SqliteConnectionStringBuilder { DataSource = paths.DatabasePath }.ToString()));
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<IRuleRuntimeStateService, RuleRuntimeStateService>();
        services.AddSingleton<IExecutionActivityService, ExecutionActivityService>();
        services.AddSingleton<IArchiveService, ArchiveService>();
        services.AddSingleton<IJavaScriptActionService, JavaScriptActionService>();
        services.AddSingleton<IActionExecutor, ActionExecutor>();
        services.AddSingleton<IExecutionJournalService, ExecutionJournalService>();
        return services;
    }
}
