/*
 * These tests check IArchiveService. xUnit builds a new instance for every test, so each test gets
 * its own GuardianTestHost with a private temp root and database, and Dispose deletes them. The
 * tests cover round trips for each archive format, chosen by file ending, and updating a zip in
 * place. They also cover ProcessWorkspaceAsync, which unpacks an archive into a workspace, runs a
 * callback there, repacks the archive and keeps a backup. Finally they check the database row it
 * writes, and how cleanup uses that row's state and age.
 */
using System.IO.Compression;
using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace cydetra.guardian.Tests;

public sealed class ArchiveServiceTests : IDisposable
{
    private readonly GuardianTestHost _host = new();
    private readonly IArchiveService _archives;

    public ArchiveServiceTests()
    {
        _archives = _host.Get<IArchiveService>();
    }

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// Writes one file at the top and one in a subfolder, then returns the watched root. A round
    /// trip therefore also has to keep the relative path "sub/b.txt".
    /// </summary>
    private string MakeSource()
    {
        _host.WriteEntry("a.txt", "alpha");
        _host.WriteEntry("sub/b.txt", "beta");
        return _host.Watched;
    }

    /// <summary>
    /// "out.TGZ" is upper case and "out.tar.gz" has a double ending, so the test expects the format
    /// to be picked by the full ending, ignoring case.
    /// </summary>
    [Theory]
    [InlineData("out.zip")]
    [InlineData("out.tar")]
    [InlineData("out.tar.gz")]
    [InlineData("out.TGZ")]
    public async Task CreateThenExtract_RoundTripsEveryFormatByItsEnding(string archiveName)
    {
        // The "archives" folder is never created here, so CreateZipAsync has to create the parent
        // folder of the archive itself.
        var archivePath = Path.Combine(_host.Root, "archives", archiveName);
        var extracted = Path.Combine(_host.Root, "extracted");
        Directory.CreateDirectory(extracted);
        // A leftover file in the target. The assertion at the end expects extraction to replace
        // the folder's contents, not merge into them.
        File.WriteAllText(Path.Combine(extracted, "stale.txt"), "old");

        await _archives.CreateZipAsync(MakeSource(), archivePath);
        await _archives.ExtractZipAsync(archivePath, extracted);

        Assert.Equal("alpha", File.ReadAllText(Path.Combine(extracted, "a.txt")));
        Assert.Equal("beta", File.ReadAllText(Path.Combine(extracted, "sub", "b.txt")));
        Assert.False(File.Exists(Path.Combine(extracted, "stale.txt")));
    }

    [Fact]
    public async Task CreateZip_UpdatesAnExistingZipInPlace()
    {
        // The zip first gets a.txt, then c.txt, then a.txt again after its text changed. Expecting
        // exactly two entries, with a.txt reading "second", shows that an existing entry name is
        // replaced, not duplicated.
        var zipPath = Path.Combine(_host.Root, "out.zip");
        var first = _host.WriteEntry("a.txt", "first");
        await _archives.CreateZipAsync(first.FullPath, zipPath);
        await _archives.CreateZipAsync(_host.WriteEntry("c.txt", "other").FullPath, zipPath);
        File.WriteAllText(first.FullPath, "second");

        await _archives.CreateZipAsync(first.FullPath, zipPath);

        using var zip = ZipFile.OpenRead(zipPath);
        // Sorting the names makes the check independent of the entry order inside the zip.
        Assert.Equal(["a.txt", "c.txt"], zip.Entries.Select(x => x.FullName).Order());
        using var reader = new StreamReader(zip.GetEntry("a.txt")!.Open());
        Assert.Equal("second", reader.ReadToEnd());
    }

    [Fact]
    public async Task Extract_OtherEnding_IsReadBySharpCompress()
    {
        var zipPath = Path.Combine(_host.Root, "out.zip");
        await _archives.CreateZipAsync(MakeSource(), zipPath);
        // The bytes are still the zip made above; only the ending changes, to one outside the
        // recognised list.
        var comicPath = Path.ChangeExtension(zipPath, ".cbz");
        File.Move(zipPath, comicPath);
        // This folder is not created beforehand, so extraction must create it.
        var extracted = Path.Combine(_host.Root, "extracted");

        await _archives.ExtractZipAsync(comicPath, extracted);

        Assert.Equal("beta", File.ReadAllText(Path.Combine(extracted, "sub", "b.txt")));
    }

    [Fact]
    public async Task ProcessWorkspace_RepacksBacksUpAndRecordsTheWorkspace()
    {
        var zipPath = Path.Combine(_host.Root, "data.zip");
        await _archives.CreateZipAsync(MakeSource(), zipPath);
        var backups = Path.Combine(_host.Root, "backups");

        // The callback gets the workspace path and the token. It deletes one extracted file and
        // adds a new one, and the repacked archive must show both changes.
        var result = await _archives.ProcessWorkspaceAsync(zipPath, backups, (workspace, ct) =>
        {
            File.Delete(Path.Combine(workspace, "a.txt"));
            return File.WriteAllTextAsync(Path.Combine(workspace, "added.txt"), "new", ct);
        });

        using var zip = ZipFile.OpenRead(zipPath);
        Assert.NotNull(zip.GetEntry("added.txt"));
        Assert.Null(zip.GetEntry("a.txt"));
        // The workspace lies below WorkspaceRootPath and is gone once the call returns.
        Assert.StartsWith(_host.Paths.WorkspaceRootPath, result.WorkspacePath);
        Assert.False(Directory.Exists(result.WorkspacePath));
        // The backup holds the archive as it was before the callback, so it has no added.txt.
        using var backup = ZipFile.OpenRead(result.BackupPath!);
        Assert.Null(backup.GetEntry("added.txt"));
        using var db = _host.CreateDb();
        // SingleAsync requires exactly one recorded workspace. That row ends up inactive and has a
        // cleanup time.
        var row = await db.ArchiveWorkspaces.SingleAsync();
        Assert.False(row.IsActive);
        Assert.NotNull(row.CleanedUpUtc);
    }

    [Fact]
    public async Task ProcessWorkspace_FailingOrCancelledAction_LeavesTheArchiveAndStillCleansUp()
    {
        var zipPath = Path.Combine(_host.Root, "data.zip");
        await _archives.CreateZipAsync(MakeSource(), zipPath);
        // The bytes are captured so the archive can be compared byte for byte after the failure.
        var original = File.ReadAllBytes(zipPath);
        var backups = Path.Combine(_host.Root, "backups");

        using var cancellation = new CancellationTokenSource();

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _archives.ProcessWorkspaceAsync(zipPath, backups, (_, _) =>
            {
                // The token is cancelled and then an exception is thrown. The callback's
                // InvalidOperationException must still be the one that surfaces, and the cancelled
                // token must not stop the cleanup.
                cancellation.Cancel();
                throw new InvalidOperationException();
            }, cancellation.Token));

        Assert.Equal(original, File.ReadAllBytes(zipPath));
        Assert.False(Directory.Exists(backups));
        // This needs WorkspaceRootPath to exist even after a failure, because EnumerateDirectories
        // throws on a missing folder.
        Assert.Empty(Directory.EnumerateDirectories(_host.Paths.WorkspaceRootPath));
        using var db = _host.CreateDb();
        Assert.False((await db.ArchiveWorkspaces.SingleAsync()).IsActive);
    }

    [Fact]
    public async Task CleanupInactiveWorkspaces_DeletesOnlyFoldersCleanedUpMoreThanADayAgo()
    {
        var stale = Directory.CreateDirectory(Path.Combine(_host.Root, "stale")).FullName;
        var recent = Directory.CreateDirectory(Path.Combine(_host.Root, "recent")).FullName;
        var active = Directory.CreateDirectory(Path.Combine(_host.Root, "active")).FullName;
        // The block disposes this context before the service runs with its own.
        using (var db = _host.CreateDb())
        {
            // The cutoff here is one day. "stale" was cleaned two days ago and is deleted.
            // "recent" was cleaned one hour ago and stays. "active" has an old time but IsActive
            // set, and stays. The folders lie outside the workspace root, so cleanup goes by the
            // recorded path.
            db.ArchiveWorkspaces.AddRange(
                new ArchiveWorkspace { WorkspacePath = stale, CleanedUpUtc = DateTimeOffset.UtcNow.AddDays(-2) },
                new ArchiveWorkspace { WorkspacePath = recent, CleanedUpUtc = DateTimeOffset.UtcNow.AddHours(-1) },
                new ArchiveWorkspace { WorkspacePath = active, IsActive = true, CleanedUpUtc = DateTimeOffset.UtcNow.AddDays(-2) });
            await db.SaveChangesAsync();
        }

        await _archives.CleanupInactiveWorkspacesAsync();

        Assert.False(Directory.Exists(stale));
        Assert.True(Directory.Exists(recent));
        Assert.True(Directory.Exists(active));
    }
}
