/*
 * Creates, unpacks and repacks zip, tar and gzipped tar archives, and runs work against an
 * extracted copy. ProcessWorkspaceAsync records an ArchiveWorkspace row, extracts the archive into
 * a fresh folder with ExtractZipAsync and runs the caller's action there. It then optionally backs
 * up the original and writes the folder back over the archive with CreateZipAsync. Both extraction
 * and creation pick the format from the path's ending. Tar output is built on disk first and
 * gzipped afterwards. Temp files and folders are removed on a best-effort basis, and
 * CleanupInactiveWorkspacesAsync later sweeps workspace folders that were left behind.
 */
using System.Formats.Tar;
using System.IO.Compression;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Application.Models;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Infrastructure.Configuration;
using cydetra.guardian.Infrastructure.Data;
using SharpCompress.Archives;

namespace cydetra.guardian.Infrastructure.Services;

public sealed class ArchiveService : IArchiveService
{
    /// <summary>
    /// Each public method creates and disposes its own context, so nothing is shared between calls.
    /// </summary>
    private readonly IDbContextFactory<GuardianDbContext> _dbContextFactory;
    /// <summary>
    /// Supplies WorkspaceRootPath, under which ProcessWorkspaceAsync creates one folder per run.
    /// </summary>
    private readonly AppPathProvider _paths;
    private readonly ILogger<ArchiveService> _logger;

    public ArchiveService(
        IDbContextFactory<GuardianDbContext> dbContextFactory,
        AppPathProvider paths,
        ILogger<ArchiveService> logger)
    {
        _dbContextFactory = dbContextFactory;
        _paths = paths;
        _logger = logger;
    }

    /// <summary>
    /// Writes zip, tar or gzipped tar, chosen from the target's ending. All work runs
    /// synchronously, and the returned task has already completed with the target path.
    /// </summary>
    public Task<string> CreateZipAsync(string sourcePath, string targetZipPath, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // For a bare name such as "out.zip" the directory part is empty, so no folder is created
        // and the path is resolved against the current directory.
        var targetDir = Path.GetDirectoryName(targetZipPath);
        if (!string.IsNullOrWhiteSpace(targetDir))
        {
            Directory.CreateDirectory(targetDir);
        }

        var format = ResolveCreateArchiveFormat(targetZipPath);

        switch (format)
        {
            case "tar":
                CreateTar(sourcePath, targetZipPath, cancellationToken);
                break;
            case "tar.gz":
                CreateTarGz(sourcePath, targetZipPath, cancellationToken);
                break;
            default:
                CreateZip(sourcePath, targetZipPath, cancellationToken);
                break;
        }

        return Task.FromResult(targetZipPath);
    }

    /// <summary>
    /// The destination folder is emptied before anything is written, so whatever was there is lost.
    /// The format comes from the path ending: .zip, then .tar, then .tar.gz or .tgz, and anything
    /// else goes through SharpCompress.
    /// </summary>
    public Task<string> ExtractZipAsync(string zipPath, string destinationPath, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (Directory.Exists(destinationPath))
        {
            Directory.Delete(destinationPath, true);
        }

        Directory.CreateDirectory(destinationPath);

        var extension = Path.GetExtension(zipPath);

        // ".zip" is compared against the extension, while the tar checks use the whole path
        // ending. "a.tar.gz" does not end in ".tar", so it reaches the gzip branch.
        if (extension.Equals(".zip", StringComparison.OrdinalIgnoreCase))
        {
            ZipFile.ExtractToDirectory(zipPath, destinationPath, true);
            return Task.FromResult(destinationPath);
        }

        if (zipPath.EndsWith(".tar", StringComparison.OrdinalIgnoreCase))
        {
            TarFile.ExtractToDirectory(zipPath, destinationPath, true);
            return Task.FromResult(destinationPath);
        }

        if (zipPath.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase) ||
            zipPath.EndsWith(".tgz", StringComparison.OrdinalIgnoreCase))
        {
            // The gzip data is first inflated into a uniquely named temp .tar. The inner using
            // block closes that file before TarFile reads it.
            var tempTarPath = Path.Combine(
                Path.GetTempPath(),
                $"cydetra.guardian.extract.{Guid.NewGuid():N}.tar");

            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                using (var input = File.OpenRead(zipPath))
                using (var gzip = new GZipStream(input, CompressionMode.Decompress))
                using (var output = File.Create(tempTarPath))
                {
                    gzip.CopyTo(output);
                }

                cancellationToken.ThrowIfCancellationRequested();

                TarFile.ExtractToDirectory(tempTarPath, destinationPath, true);
                return Task.FromResult(destinationPath);
            }
            finally
            {
                // Removing the temp tar is best effort. A failure is swallowed so it cannot
                // replace the extraction result or exception.
                try
                {
                    if (File.Exists(tempTarPath))
                    {
                        File.Delete(tempTarPath);
                    }
                }
                catch
                {
                }
            }
        }

        // Any other ending is handed to SharpCompress, which picks the reader when it opens the
        // file. Directory entries are skipped and ExtractFullPath keeps each file's relative path,
        // so folders that hold files are recreated but empty ones are not.
        using var archive = ArchiveFactory.Open(zipPath);

        foreach (var entry in archive.Entries.Where(x => !x.IsDirectory))
        {
            // Cancellation is checked between entries, so stopping can leave a partly filled
            // destination.
            cancellationToken.ThrowIfCancellationRequested();

            entry.WriteToDirectory(
                destinationPath,
                new SharpCompress.Common.ExtractionOptions
                {
                    ExtractFullPath = true,
                    Overwrite = true
                });
        }

        return Task.FromResult(destinationPath);
    }

    /// <summary>
    /// Runs a full cycle: record, extract, run workspaceAction, back up, repack over archivePath,
    /// then mark the record inactive and delete the folder. A throw from extraction or the action
    /// skips the backup and repack, but the cleanup still runs.
    /// </summary>
    public async Task<ArchivePipelineResult> ProcessWorkspaceAsync(
        string archivePath,
        string backupDirectory,
        Func<string, CancellationToken, Task> workspaceAction,
        CancellationToken cancellationToken = default)
    {
        // A GUID folder name in "N" form gives each run its own folder under the workspace root.
        var workspacePath = Path.Combine(_paths.WorkspaceRootPath, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(workspacePath);

        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        var workspace = new ArchiveWorkspace
        {
            ArchivePath = archivePath,
            WorkspacePath = workspacePath,
            IsActive = true,
            Mode = "WorkspacePipeline"
        };

        // The row is saved before extraction, so the workspace shows as active while the action
        // runs.
        db.ArchiveWorkspaces.Add(workspace);
        await db.SaveChangesAsync(cancellationToken);

        try
        {
            await ExtractZipAsync(archivePath, workspacePath, cancellationToken);
            await workspaceAction(workspacePath, cancellationToken);

            string? backupPath = null;
            // The untouched original is copied before the repack below overwrites archivePath. A
            // blank backupDirectory means no backup and a null BackupPath. The backup is named
            // with the archive's base name, a dash and a 14-digit UTC timestamp, and it always
            // ends in .zip.
            if (!string.IsNullOrWhiteSpace(backupDirectory))
            {
                Directory.CreateDirectory(backupDirectory);
                backupPath = Path.Combine(
                    backupDirectory,
                    $"{Path.GetFileNameWithoutExtension(archivePath)}-{DateTime.UtcNow:yyyyMMddHHmmss}.zip");
                File.Copy(archivePath, backupPath, true);
            }

            // The repack writes into archivePath itself. The original is deleted first, so the
            // archive is rebuilt from the workspace and entries removed there are gone. From then
            // on the repack runs to its end, so a cancel cannot leave a partial archive.
            File.Delete(archivePath);
            await CreateZipAsync(workspacePath, archivePath, CancellationToken.None);

            return new ArchivePipelineResult
            {
                ArchivePath = archivePath,
                WorkspacePath = workspacePath,
                BackupPath = backupPath
            };
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so the save does not take the
            // caller's token. The cleanup time stamped here is what
            // CleanupInactiveWorkspacesAsync later compares against its cutoff.
            workspace.IsActive = false;
            workspace.CleanedUpUtc = DateTimeOffset.UtcNow;
            await db.SaveChangesAsync(CancellationToken.None);

            // A failed delete is only logged, so the method's result or original exception still
            // wins.
            try
            {
                if (Directory.Exists(workspacePath))
                {
                    Directory.Delete(workspacePath, true);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Workspace cleanup failed for {Workspace}", workspacePath);
            }
        }
    }

    /// <summary>
    /// Deletes the folders of workspaces marked cleaned up more than a day ago. The rows are left
    /// unchanged, so later runs check the same paths again.
    /// </summary>
    public async Task CleanupInactiveWorkspacesAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        var cutoffUtc = DateTimeOffset.UtcNow.AddDays(-1);

        // Only the IsActive filter is part of the query. The CleanedUpUtc test runs in memory over
        // every inactive row, and rows without a cleanup time are skipped.
        var stale = (await db.ArchiveWorkspaces
            .Where(x => !x.IsActive)
            .ToListAsync(cancellationToken))
            .Where(x => x.CleanedUpUtc is not null && x.CleanedUpUtc < cutoffUtc)
            .ToList();

        foreach (var item in stale)
        {
            try
            {
                if (Directory.Exists(item.WorkspacePath))
                {
                    Directory.Delete(item.WorkspacePath, true);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Stale workspace cleanup failed for {Workspace}", item.WorkspacePath);
            }
        }
    }

    /// <summary>
    /// A Create-mode archive is new and has nothing to replace. Otherwise an entry with the same
    /// name, compared case-insensitively, is deleted first so the file is not stored twice.
    /// </summary>
    private static void AddOrReplaceEntry(ZipArchive archive, string sourcePath, string entryName)
    {
        if (archive.Mode != ZipArchiveMode.Create)
        {
            var existing = archive.Entries.FirstOrDefault(x =>
                string.Equals(x.FullName, entryName, StringComparison.OrdinalIgnoreCase));

            existing?.Delete();
        }

        archive.CreateEntryFromFile(sourcePath, entryName, CompressionLevel.Optimal);
    }

    /// <summary>
    /// The gzip check comes first: "data.tar.gz" gives "tar.gz", "x.TGZ" gives "tar.gz", "x.tar"
    /// gives "tar", and "x.7z" or a name with no extension falls back to "zip".
    /// </summary>
    private static string ResolveCreateArchiveFormat(string targetPath)
    {
        if (targetPath.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase) ||
            targetPath.EndsWith(".tgz", StringComparison.OrdinalIgnoreCase))
        {
            return "tar.gz";
        }

        if (targetPath.EndsWith(".tar", StringComparison.OrdinalIgnoreCase))
        {
            return "tar";
        }

        return "zip";
    }

    /// <summary>
    /// An existing target is updated in place. Matching entries are replaced, and entries with no
    /// matching source file stay in the archive.
    /// </summary>
    private static void CreateZip(string sourcePath, string targetPath, CancellationToken cancellationToken)
    {
        var zipMode = File.Exists(targetPath)
            ? ZipArchiveMode.Update
            : ZipArchiveMode.Create;

        using var archive = ZipFile.Open(targetPath, zipMode);

        if (Directory.Exists(sourcePath))
        {
            foreach (var filePath in Directory.EnumerateFiles(sourcePath, "*", SearchOption.AllDirectories))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // For source "C:\w" and file "C:\w\sub\a.txt", the entry is "sub/a.txt".
                // Backslashes become forward slashes so entry names use one separator.
                var entryName = Path.GetRelativePath(sourcePath, filePath)
                    .Replace('\\', '/');

                AddOrReplaceEntry(archive, filePath, entryName);
            }

            return;
        }

        // A single file is stored at the archive root under its own name.
        AddOrReplaceEntry(archive, sourcePath, Path.GetFileName(sourcePath));
    }

    /// <summary>
    /// The target is always written from scratch. A single-file source is staged into a temp folder
    /// first, and that folder is deleted afterwards.
    /// </summary>
    private static void CreateTar(string sourcePath, string targetPath, CancellationToken cancellationToken)
    {
        if (File.Exists(targetPath))
        {
            File.Delete(targetPath);
        }

        var (directoryToArchive, cleanupPath) = PrepareTarSourcePath(sourcePath);

        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            TarFile.CreateFromDirectory(
                directoryToArchive,
                targetPath,
                includeBaseDirectory: false);
        }
        finally
        {
            if (cleanupPath is not null)
            {
                try
                {
                    Directory.Delete(cleanupPath, true);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Builds a plain tar in a temp file and then gzips it into the target. The target is deleted
    /// only after the tar has been built successfully.
    /// </summary>
    private static void CreateTarGz(string sourcePath, string targetPath, CancellationToken cancellationToken)
    {
        var tempTarPath = Path.Combine(
            Path.GetTempPath(),
            $"cydetra.guardian.{Guid.NewGuid():N}.tar");

        try
        {
            CreateTar(sourcePath, tempTarPath, cancellationToken);

            if (File.Exists(targetPath))
            {
                File.Delete(targetPath);
            }

            cancellationToken.ThrowIfCancellationRequested();

            using var input = File.OpenRead(tempTarPath);
            using var output = File.Create(targetPath);
            // Disposal runs in reverse order, so the gzip stream writes its final block into
            // output before output is closed.
            using var gzip = new GZipStream(output, CompressionLevel.Optimal);

            input.CopyTo(gzip);
        }
        finally
        {
            try
            {
                if (File.Exists(tempTarPath))
                {
                    File.Delete(tempTarPath);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// TarFile.CreateFromDirectory takes only a folder, so a file is copied into a fresh temp
    /// folder. The second value tells CreateTar what to delete afterwards, and it is null when the
    /// source folder itself is archived.
    /// </summary>
    private static (string DirectoryToArchive, string? CleanupPath) PrepareTarSourcePath(string sourcePath)
    {
        if (Directory.Exists(sourcePath))
        {
            return (sourcePath, null);
        }

        var stagingDir = Path.Combine(
            Path.GetTempPath(),
            $"cydetra.guardian.tar.staging.{Guid.NewGuid():N}");

        Directory.CreateDirectory(stagingDir);
        File.Copy(sourcePath, Path.Combine(stagingDir, Path.GetFileName(sourcePath)), true);

        return (stagingDir, stagingDir);
    }
}
