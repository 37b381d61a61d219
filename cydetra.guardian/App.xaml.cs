/*
 * The program's start. It joins the core services with the WPF notification service, creates the
 * database, loads the settings and sweeps stale archive workspaces. Then it shows the history
 * browser, or, given a folder's display name or id on the command line, that folder's history.
 * The program ends when the dialog closes.
 */
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Dialogs;
using cydetra.guardian.Infrastructure;
using cydetra.guardian.Infrastructure.Configuration;
using cydetra.guardian.Infrastructure.Data;
using cydetra.guardian.Services;

namespace cydetra.guardian;

public partial class App
{
    private static ServiceProvider? _services;

    public static T GetRequiredService<T>() where T : notnull
    {
        return _services!.GetRequiredService<T>();
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        _services = new ServiceCollection()
            .AddGuardianCore(new AppPathProvider())
            .AddLogging(logging => logging.AddDebug())
            .AddSingleton<INotificationService, NotificationService>()
            .BuildServiceProvider();

        await using (var db = await GetRequiredService<IDbContextFactory<GuardianDbContext>>().CreateDbContextAsync())
        {
            await db.Database.EnsureCreatedAsync();
        }

        await GetRequiredService<ISettingsService>().LoadAsync();
        await GetRequiredService<IArchiveService>().CleanupInactiveWorkspacesAsync();

        var dialog = await CreateStartDialogAsync(e.Args);
        dialog.ShowDialog();
        Shutdown();
    }

    /// <summary>
    /// A first argument naming a monitored folder, by id or display name, opens that folder's
    /// history; without one, or when no folder matches, the browser over all folders opens.
    /// </summary>
    private static async Task<Window> CreateStartDialogAsync(string[] args)
    {
        var journal = GetRequiredService<IExecutionJournalService>();
        if (args.Length > 0)
        {
            await using var db = await GetRequiredService<IDbContextFactory<GuardianDbContext>>().CreateDbContextAsync();
            var folder = Guid.TryParse(args[0], out var folderId)
                ? await db.MonitoredFolders.FirstOrDefaultAsync(x => x.Id == folderId)
                : await db.MonitoredFolders.FirstOrDefaultAsync(x => x.DisplayName == args[0]);
            if (folder is not null)
            {
                return new HistoryDialog(await journal.GetRecentJobsAsync(200, folder.Id), folder.Id, folder.DisplayName);
            }
        }

        return new HistoryBrowserDialog(journal);
    }
}
