/*
 * Joins the core as the program does, on a temporary root with its own SQLite file, and records
 * what reaches INotificationService in place of the program's message boxes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Application.Models;
using cydetra.guardian.Domain.Enums;
using cydetra.guardian.Infrastructure;
using cydetra.guardian.Infrastructure.Configuration;
using cydetra.guardian.Infrastructure.Data;

// Script actions run under a 100 ms wall-clock limit, so tests run one at a time, and the script
// engine is warmed up once: a cold first run or a parallel test's collection could use it up.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace cydetra.guardian.Tests;

public sealed class GuardianTestHost : IDisposable
{
    private readonly ServiceProvider _provider;

    static GuardianTestHost()
    {
        new Jint.Engine().Execute("function run(c) { return { action: [c.x].join('|').toLowerCase() }; }").Invoke("run", new { x = "A" });
    }

    public GuardianTestHost()
    {
        Root = Path.Combine(Path.GetTempPath(), "guardian-tests-" + Guid.NewGuid().ToString("N"));
        Paths = new AppPathProvider(Path.Combine(Root, "app"));
        _provider = new ServiceCollection()
            .AddGuardianCore(Paths)
            .AddSingleton<INotificationService>(Notifications)
            .BuildServiceProvider();
        using var db = Get<IDbContextFactory<GuardianDbContext>>().CreateDbContext();
        db.Database.EnsureCreated();
        Watched = Directory.CreateDirectory(Path.Combine(Root, "watched")).FullName;
    }

    public string Root { get; }
    public string Watched { get; }
    public AppPathProvider Paths { get; }
    public RecordingNotificationService Notifications { get; } = new();

    public T Get<T>() where T : notnull => _provider.GetRequiredService<T>();

    public GuardianDbContext CreateDb() => Get<IDbContextFactory<GuardianDbContext>>().CreateDbContext();

    /// <summary>Writes a file below the watched folder and returns it as an action sees it.</summary>
    public FileSystemEntryContext WriteEntry(string relativePath, string content = "data")
    {
        var fullPath = Path.Combine(Watched, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        File.WriteAllText(fullPath, content);
        return new FileSystemEntryContext
        {
            FullPath = fullPath,
            Name = Path.GetFileName(fullPath),
            Extension = Path.GetExtension(fullPath),
            DirectoryPath = Path.GetDirectoryName(fullPath)!,
            RootFolderPath = Watched,
            RelativePath = relativePath,
            ItemKind = FileSystemItemKind.File,
            SizeInBytes = content.Length,
            CreatedUtc = DateTimeOffset.UtcNow,
            LastWriteUtc = DateTimeOffset.UtcNow
        };
    }

    public void Dispose()
    {
        _provider.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(Root, true);
    }
}

public sealed class RecordingNotificationService : INotificationService
{
    public List<(string Title, string Message, bool Toast)> Sent { get; } = [];

    public Task NotifyAsync(string title, string message, NotificationSeverity severity, CancellationToken cancellationToken = default)
    {
        Sent.Add((title, message, false));
        return Task.CompletedTask;
    }

    public Task NotifyToastAsync(string title, string message, NotificationSeverity severity, CancellationToken cancellationToken = default)
    {
        Sent.Add((title, message, true));
        return Task.CompletedTask;
    }
}
