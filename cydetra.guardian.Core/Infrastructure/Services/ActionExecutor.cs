/*
 * Runs a single action of a folder rule against one watched-folder entry and returns an
 * ActionExecutionResult describing what happened. ExecuteAsync parses the action's JSON settings
 * into a string dictionary, stops early on a dry run, then dispatches on the action type to one
 * private handler. The handlers share path helpers: token replacement, optional re-creation of the
 * item's relative subfolder under the target, and GetUniquePath, which keeps existing entries from
 * being overwritten. Archive, notification and script work is handed to injected services. Desktop
 * icon layout talks to the shell's list view through user32 messages.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Application.Models;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Domain.Enums;
using cydetra.guardian.Infrastructure.Configuration;
using Microsoft.Extensions.Logging;

namespace cydetra.guardian.Infrastructure.Services;

/// <summary>
/// Stateless apart from the injected services, so one instance can serve any number of rules; each
/// call gets everything it needs from its arguments.
/// </summary>
public sealed class ActionExecutor : IActionExecutor
{
    /// <summary>
    /// Supplies RecycleBinPath, the root under which SafeDelete keeps removed entries.
    /// </summary>
    private readonly AppPathProvider _paths;
    private readonly IArchiveService _archiveService;
    private readonly IJavaScriptActionService _javaScriptActionService;
    private readonly INotificationService _notificationService;
    private readonly ILogger<ActionExecutor> _logger;

    public ActionExecutor(
        AppPathProvider paths,
        IArchiveService archiveService,
        IJavaScriptActionService javaScriptActionService,
        INotificationService notificationService,
        ILogger<ActionExecutor> logger)
    {
        _paths = paths;
        _archiveService = archiveService;
        _javaScriptActionService = javaScriptActionService;
        _notificationService = notificationService;
        _logger = logger;
    }

    /// <summary>
    /// Every handler's exception is caught below and turned into a Failed result, so callers never
    /// see a throw from here. That includes OperationCanceledException from the
    /// ThrowIfCancellationRequested checks, so cancellation is reported as a failure.
    /// </summary>
    public async Task<ActionExecutionResult> ExecuteAsync(RuleDefinition rule, RuleAction action, FileSystemEntryContext item, bool dryRun, CancellationToken cancellationToken = default)
    {
        // Parsed before the dry-run check, although a dry run does not read it; bad JSON never
        // throws here and just gives an empty dictionary.
        var config = ParseConfig(action.ConfigurationJson);

        // A dry run returns before any handler runs, so nothing on disk, no notification and no
        // script is touched.
        if (dryRun)
        {
            return ActionExecutionResult.Succeeded($"DryRun: {action.ActionType}");
        }

        try
        {
            // Copy and Move use ResolvePath, which does not expand tokens. ExtractZip and
            // CreateZip use ResolvePathWithTokens, so only those destinations may contain {yyyy},
            // {Extension} and similar tokens. Action types not listed fall through to a Skipped
            // result named after the type.
            return action.ActionType switch
            {
                RuleActionType.Copy => await CopyAsync(item, ResolvePath(item, config, "DestinationPath"), GetIncludeRelativePath(config), cancellationToken),
                RuleActionType.Move => await MoveAsync(item, ResolvePath(item, config, "DestinationPath"), GetIncludeRelativePath(config), cancellationToken),
                RuleActionType.SafeDelete => await SafeDeleteAsync(item.FullPath, cancellationToken),
                RuleActionType.Rename => await RenameAsync(item.FullPath, ResolvePattern(item, config, "RenamePattern"), cancellationToken),
                RuleActionType.SortIntoSubfolder => await SortIntoSubfolderAsync(item, ResolvePattern(item, config, "FolderPattern", true), GetIncludeRelativePath(config), cancellationToken),
                RuleActionType.RemoveEmptyFolders => await RemoveEmptyFoldersAsync(item.DirectoryPath, item.RootFolderPath, cancellationToken),
                RuleActionType.Notify => await NotifyAsync(config, cancellationToken),
                RuleActionType.ToastNotify => await NotifyToastAsync(config, cancellationToken),
                RuleActionType.Log => WriteLog(config),
                RuleActionType.CreateZip => await CreateZipAsync(item, config, cancellationToken),
                RuleActionType.ExtractZip => await ExtractZipAsync(item.FullPath, ResolvePathWithTokens(item, config, "DestinationPath", true), cancellationToken),
                RuleActionType.ProcessZipWorkspace => await ProcessZipWorkspaceAsync(item.FullPath, config, cancellationToken),
                RuleActionType.RunJavaScript => await _javaScriptActionService.ExecuteAsync(rule.MonitoredFolder ?? new MonitoredFolder { PhysicalPath = item.RootFolderPath }, item, action.ConfigurationJson, dryRun, cancellationToken),
                RuleActionType.ArrangeDesktopIcons => ArrangeDesktopIcons(),
                _ => ActionExecutionResult.Skipped(action.ActionType.ToString())
            };
        }
        catch (Exception ex)
        {
            // The logger keeps the full exception, while the returned result carries only its
            // message.
            _logger.LogError(ex, "Action {ActionType} failed for {Path}", action.ActionType, item.FullPath);
            return ActionExecutionResult.Failed(ex.Message);
        }
    }

    /// <summary>
    /// Turns the action's JSON object into string pairs. A JSON null gives an empty dictionary. A
    /// null argument, malformed text or a non-string value such as a number or boolean throws, and
    /// the catch returns an empty dictionary. Every handler then falls back to its own defaults.
    /// </summary>
    private static Dictionary<string, string> ParseConfig(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new(StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return new(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// A missing key yields the pattern "{yyyy}", so a Rename or Sort with no pattern uses the
    /// current four-digit year as the name or folder.
    /// </summary>
    private static string ResolvePattern(FileSystemEntryContext item, Dictionary<string, string> config, string key, bool useExtensionWithoutLeadingDot = false)
    {
        config.TryGetValue(key, out var pattern);
        pattern ??= "{yyyy}";
        return ReplacePatternTokens(item, pattern, useExtensionWithoutLeadingDot);
    }

    /// <summary>
    /// An empty or whitespace value means the item's own directory. A relative value such as
    /// "archive" becomes a subfolder of the item's directory, while a rooted value is used
    /// unchanged.
    /// </summary>
    private static string ResolvePath(FileSystemEntryContext item, Dictionary<string, string> config, string key)
    {
        config.TryGetValue(key, out var candidate);
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return item.DirectoryPath;
        }

        return Path.IsPathRooted(candidate)
            ? candidate
            : Path.Combine(item.DirectoryPath, candidate);
    }

    /// <summary>
    /// Same rules as ResolvePath, except that tokens are replaced first, so a value such as
    /// "{Extension}" can resolve to a rooted or a relative path.
    /// </summary>
    private static string ResolvePathWithTokens(FileSystemEntryContext item, Dictionary<string, string> config, string key, bool useExtensionWithoutLeadingDot = false)
    {
        config.TryGetValue(key, out var candidate);
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return item.DirectoryPath;
        }

        var resolved = ReplacePatternTokens(item, candidate, useExtensionWithoutLeadingDot);
        return Path.IsPathRooted(resolved)
            ? resolved
            : Path.Combine(item.DirectoryPath, resolved);
    }

    /// <summary>
    /// Uses local time, and reads it separately for each token. {Extension} keeps its leading dot
    /// unless the flag is set: for "photo.JPG", the folder pattern "{Extension}" gives "JPG" and
    /// the rename pattern "{FileNameWithoutExtension}{Extension}" gives "photo.JPG". Tokens are
    /// case-sensitive, and unknown tokens stay in the text.
    /// </summary>
    private static string ReplacePatternTokens(FileSystemEntryContext item, string value, bool useExtensionWithoutLeadingDot = false)
    {
        var extension = useExtensionWithoutLeadingDot ? item.Extension.TrimStart('.') : item.Extension;
        return value
            .Replace("{yyyy}", DateTime.Now.ToString("yyyy"))
            .Replace("{MM}", DateTime.Now.ToString("MM"))
            .Replace("{dd}", DateTime.Now.ToString("dd"))
            .Replace("{FileNameWithoutExtension}", Path.GetFileNameWithoutExtension(item.Name))
            .Replace("{Extension}", extension);
    }

    /// <summary>
    /// Defaults to true. Only the text "false", in any letter case, turns it off: "False" gives
    /// false, while "no" or "0" still give true.
    /// </summary>
    private static bool GetIncludeRelativePath(Dictionary<string, string> config)
    {
        return !config.TryGetValue("IncludeRelativePath", out var value) || !string.Equals(value, "false", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Gives the folder part of the item's RelativePath. For example, "docs/a.pdf" gives "docs",
    /// and a bare "a.pdf" or "./a.pdf" gives an empty string, meaning the item sits directly in the
    /// root.
    /// </summary>
    private static string GetRelativeDirectory(FileSystemEntryContext item)
    {
        var relativeDirectory = Path.GetDirectoryName(item.RelativePath) ?? string.Empty;
        return string.IsNullOrWhiteSpace(relativeDirectory) || relativeDirectory == "."
            ? string.Empty
            : relativeDirectory;
    }

    /// <summary>
    /// With the flag on, rebuilds the item's subfolder under the target. For example, base "D:\out"
    /// and relative path "docs/a.pdf" give "D:\out\docs". Items in the root leave the base
    /// unchanged.
    /// </summary>
    private static string ApplyRelativeDirectory(string baseDirectory, FileSystemEntryContext item, bool includeRelativePath)
    {
        if (!includeRelativePath)
        {
            return baseDirectory;
        }

        var relativeDirectory = GetRelativeDirectory(item);
        return string.IsNullOrWhiteSpace(relativeDirectory)
            ? baseDirectory
            : Path.Combine(baseDirectory, relativeDirectory);
    }

    /// <summary>
    /// Builds the full archive file path. The destination is resolved, with tokens replaced, and
    /// the relative folder is appended. If neither name key is set, a destination already ending in
    /// the format's extension is used as the file itself. Otherwise the archive is named after the
    /// item, so "report.pdf" in zip format gives "&lt;dest&gt;\report.zip".
    /// </summary>
    private static string ResolveArchiveTargetPath(FileSystemEntryContext item, Dictionary<string, string> config, bool includeRelativePath)
    {
        var destinationRoot = ResolvePathWithTokens(item, config, "DestinationPath", true);
        destinationRoot = ApplyRelativeDirectory(destinationRoot, item, includeRelativePath);

        config.TryGetValue("ArchiveNamePattern", out var archiveName);
        if (string.IsNullOrWhiteSpace(archiveName))
        {
            // ZipNamePattern is read only when ArchiveNamePattern is missing or blank.
            config.TryGetValue("ZipNamePattern", out archiveName);
        }

        var archiveFormat = ResolveArchiveCreateFormat(config);
        if (string.IsNullOrWhiteSpace(archiveName))
        {
            if (destinationRoot.EndsWith(GetArchiveExtension(archiveFormat), StringComparison.OrdinalIgnoreCase))
            {
                return destinationRoot;
            }

            var baseName = Path.GetFileNameWithoutExtension(item.FullPath);
            return Path.Combine(destinationRoot, baseName + GetArchiveExtension(archiveFormat));
        }

        // Name-pattern tokens keep the extension's leading dot. The archive suffix is then forced
        // to the chosen format, so the pattern "{FileNameWithoutExtension}.zip" with format
        // "tar.gz" gives "report.tar.gz".
        var resolvedArchiveName = ReplacePatternTokens(item, archiveName);
        resolvedArchiveName = EnsureArchiveNameForFormat(resolvedArchiveName, archiveFormat);
        return Path.Combine(destinationRoot, resolvedArchiveName);
    }

    /// <summary>
    /// Creates the target folder tree if needed and copies the file under a free name, so an
    /// existing "a.txt" at the target leads to "a_1.txt". Because the name is already free,
    /// overwrite:false does not trip over an existing file in the normal case.
    /// </summary>
    private static Task<ActionExecutionResult> CopyAsync(FileSystemEntryContext item, string destinationDirectory, bool includeRelativePath, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        destinationDirectory = ApplyRelativeDirectory(destinationDirectory, item, includeRelativePath);
        Directory.CreateDirectory(destinationDirectory);
        var targetPath = GetUniquePath(Path.Combine(destinationDirectory, Path.GetFileName(item.FullPath)));
        File.Copy(item.FullPath, targetPath, overwrite: false);
        return Task.FromResult(ActionExecutionResult.Succeeded("Copy -> " + targetPath, targetPath));
    }

    /// <summary>
    /// Same target rules as CopyAsync, but the source file is removed from the watched folder. A
    /// target equal to the source, as with no destination for an item in the root, is skipped.
    /// </summary>
    private static Task<ActionExecutionResult> MoveAsync(FileSystemEntryContext item, string destinationDirectory, bool includeRelativePath, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        destinationDirectory = ApplyRelativeDirectory(destinationDirectory, item, includeRelativePath);
        Directory.CreateDirectory(destinationDirectory);
        var targetPath = Path.Combine(destinationDirectory, Path.GetFileName(item.FullPath));
        if (AreSamePath(targetPath, item.FullPath))
        {
            return Task.FromResult(ActionExecutionResult.Skipped("Move already in target -> " + targetPath));
        }

        targetPath = GetUniquePath(targetPath);
        File.Move(item.FullPath, targetPath);
        return Task.FromResult(ActionExecutionResult.Succeeded("Move -> " + targetPath, targetPath));
    }

    /// <summary>
    /// Moves the entry into a per-day subfolder of the recycle path, named by the UTC date as
    /// yyyyMMdd. Both files and whole directories are handled. If the path is neither, nothing is
    /// moved, but the notification is still sent and the result still reports success.
    /// </summary>
    private async Task<ActionExecutionResult> SafeDeleteAsync(string path, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var recycleFolder = Path.Combine(_paths.RecycleBinPath, DateTime.UtcNow.ToString("yyyyMMdd"));
        Directory.CreateDirectory(recycleFolder);
        var targetPath = GetUniquePath(Path.Combine(recycleFolder, Path.GetFileName(path)));

        if (File.Exists(path))
        {
            File.Move(path, targetPath);
        }
        else if (Directory.Exists(path))
        {
            Directory.Move(path, targetPath);
        }

        // The title and message are passed as the fixed strings shown, and the notification
        // service decides how to display them.
        await _notificationService.NotifyAsync("Notification_Title", "Notification_SafeDelete", NotificationSeverity.Info, cancellationToken);
        return ActionExecutionResult.Succeeded("SafeDelete -> " + targetPath, targetPath);
    }

    /// <summary>
    /// The new name stays in the source's directory. If the resolved pattern has no extension, the
    /// source's extension is kept. For example, "a.txt" with the pattern
    /// "{FileNameWithoutExtension}_old" becomes "a_old.txt", or "a_old_1.txt" if that name is
    /// taken. A new name equal to the current one is skipped.
    /// </summary>
    private static Task<ActionExecutionResult> RenameAsync(string sourcePath, string renamePattern, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var extension = Path.GetExtension(sourcePath);
        var directory = Path.GetDirectoryName(sourcePath) ?? string.Empty;
        var fileName = string.IsNullOrWhiteSpace(Path.GetExtension(renamePattern))
            ? renamePattern + extension
            : renamePattern;
        var targetPath = Path.Combine(directory, fileName);
        if (AreSamePath(targetPath, sourcePath))
        {
            return Task.FromResult(ActionExecutionResult.Skipped("Rename already in target -> " + targetPath));
        }

        targetPath = GetUniquePath(targetPath);
        File.Move(sourcePath, targetPath);
        return Task.FromResult(ActionExecutionResult.Succeeded("Rename -> " + targetPath, targetPath));
    }

    /// <summary>
    /// Targets are built under the rule's root folder, not under the item's own directory.
    /// Path.GetFullPath collapses any ".." in the pattern. Two checks skip entries that are already
    /// in place: one compares absolute folders, the other compares the normalized relative folder
    /// with the pattern, using forward slashes and ignoring letter case. With the relative path
    /// kept, an item below the pattern's folder counts as in place too.
    /// </summary>
    private static Task<ActionExecutionResult> SortIntoSubfolderAsync(FileSystemEntryContext item, string folderPattern, bool includeRelativePath, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var targetPattern = Path.GetFullPath(Path.Combine(item.RootFolderPath, folderPattern));
        var targetDirectory = Path.GetFullPath(ApplyRelativeDirectory(targetPattern, item, includeRelativePath));
        var currentDirectory = Path.GetFullPath(item.DirectoryPath);
        var normalizedFolderPattern = NormalizeRelativeDirectory(folderPattern);
        var currentRelativeDirectory = NormalizeRelativeDirectory(GetRelativeDirectory(item));

        if (includeRelativePath && currentRelativeDirectory.StartsWith(normalizedFolderPattern + "/", StringComparison.OrdinalIgnoreCase))
        {
            normalizedFolderPattern = currentRelativeDirectory;
        }

        // For example, with includeRelativePath off, root "C:\in", the pattern "pdf" and the item
        // "C:\in\pdf\a.pdf": the target "C:\in\pdf" equals the current folder, so the item is
        // skipped instead of being moved onto itself.
        if (string.Equals(currentDirectory, targetDirectory, StringComparison.OrdinalIgnoreCase)
            || string.Equals(currentRelativeDirectory, normalizedFolderPattern, StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromResult(ActionExecutionResult.Skipped("Sort already in target -> " + targetDirectory));
        }

        Directory.CreateDirectory(targetDirectory);
        var targetPath = Path.GetFullPath(Path.Combine(targetDirectory, item.Name));

        // Catches the case where the target path equals the source after normalization, such as a
        // difference only in letter case. Without it, GetUniquePath would rename the file to
        // "a_1.pdf" in its own folder.
        if (AreSamePath(targetPath, item.FullPath))
        {
            return Task.FromResult(ActionExecutionResult.Skipped("Sort already in target -> " + targetDirectory));
        }

        targetPath = GetUniquePath(targetPath);
        File.Move(item.FullPath, targetPath);
        return Task.FromResult(ActionExecutionResult.Succeeded("Sort -> " + targetPath, targetPath));
    }

    /// <summary>
    /// Works in two passes. First, empty folders below directoryPath are removed. Then the walk
    /// climbs from directoryPath toward the root, deleting each folder that has become empty. The
    /// root folder itself is never deleted.
    /// </summary>
    private static Task<ActionExecutionResult> RemoveEmptyFoldersAsync(string directoryPath, string rootFolderPath, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!Directory.Exists(directoryPath))
        {
            return Task.FromResult(ActionExecutionResult.Skipped("RemoveEmptyFolders"));
        }

        // Sorting by descending path length visits every child before its parent, because a
        // child's path is always longer. A parent emptied by deleting its children is therefore
        // removed in the same pass. Folders that still hold files are left in place.
        foreach (var nestedDirectory in Directory.EnumerateDirectories(directoryPath, "*", SearchOption.AllDirectories).OrderByDescending(x => x.Length))
        {
            if (!Directory.EnumerateFileSystemEntries(nestedDirectory).Any())
            {
                Directory.Delete(nestedDirectory, false);
            }
        }

        var current = Path.GetFullPath(directoryPath);
        // Trailing separators are trimmed on both sides, so "C:\in\" and "C:\in" count as the same
        // root.
        var root = Path.GetFullPath(rootFolderPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        while (Directory.Exists(current))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var hasEntries = Directory.EnumerateFileSystemEntries(current).Any();
            var isRootFolder = string.Equals(current.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), root, StringComparison.OrdinalIgnoreCase);

            // Stops at the first folder that still has entries, or on reaching the root, so
            // removal never climbs above the watched folder.
            if (hasEntries || isRootFolder)
            {
                break;
            }

            // The parent is read before the delete, because the deleted folder's path is no longer
            // needed after that. A drive root has no parent, which ends the walk.
            var parent = Directory.GetParent(current)?.FullName;
            Directory.Delete(current, false);

            if (string.IsNullOrWhiteSpace(parent))
            {
                break;
            }

            current = parent;
        }

        return Task.FromResult(ActionExecutionResult.Succeeded("RemoveEmptyFolders"));
    }

    /// <summary>
    /// Shown through the notification service's regular channel; ToastNotify below differs only in
    /// calling NotifyToastAsync.
    /// </summary>
    private async Task<ActionExecutionResult> NotifyAsync(Dictionary<string, string> config, CancellationToken cancellationToken)
    {
        var title = GetNotificationText(config, "Title", "TitleKey", "Notification_Title");
        var message = GetNotificationText(config, "Message", "MessageKey", "Notification_Generic");
        await _notificationService.NotifyAsync(title, message, NotificationSeverity.Info, cancellationToken);
        return ActionExecutionResult.Succeeded("Notify");
    }

    private async Task<ActionExecutionResult> NotifyToastAsync(Dictionary<string, string> config, CancellationToken cancellationToken)
    {
        var title = GetNotificationText(config, "Title", "TitleKey", "Notification_Title");
        var message = GetNotificationText(config, "Message", "MessageKey", "Notification_Generic");
        await _notificationService.NotifyToastAsync(title, message, NotificationSeverity.Info, cancellationToken);
        return ActionExecutionResult.Succeeded("ToastNotify");
    }

    /// <summary>
    /// Precedence runs from the first key, to the second key, to the default. Blank values count as
    /// missing, so a whitespace "Title" falls through to "TitleKey".
    /// </summary>
    private static string GetNotificationText(Dictionary<string, string> config, string textKey, string legacyKey, string defaultText)
    {
        if (config.TryGetValue(textKey, out var value) && !string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        if (config.TryGetValue(legacyKey, out var legacyValue) && !string.IsNullOrWhiteSpace(legacyValue))
        {
            return legacyValue;
        }

        return defaultText;
    }

    /// <summary>
    /// The message is passed as an argument to a fixed "{Message}" template, so braces inside user
    /// text are not read as logging placeholders.
    /// </summary>
    private ActionExecutionResult WriteLog(Dictionary<string, string> config)
    {
        var message = config.GetValueOrDefault("Message") ?? "Guardian rule log.";
        _logger.LogInformation("{Message}", message);
        return ActionExecutionResult.Succeeded(message);
    }

    /// <summary>
    /// The archive service receives the item path and the fully resolved target, and the file
    /// format is already fixed by the target's extension.
    /// </summary>
    private async Task<ActionExecutionResult> CreateZipAsync(FileSystemEntryContext item, Dictionary<string, string> config, CancellationToken cancellationToken)
    {
        var targetPath = ResolveArchiveTargetPath(item, config, GetIncludeRelativePath(config));
        await _archiveService.CreateZipAsync(item.FullPath, targetPath, cancellationToken);
        return ActionExecutionResult.Succeeded("CreateZip -> " + targetPath, targetPath);
    }

    /// <summary>
    /// The destination from ResolvePathWithTokens is already rooted whenever the item's directory
    /// is rooted. The relative branch covers any other case, anchoring the path to the archive's
    /// own folder.
    /// </summary>
    private async Task<ActionExecutionResult> ExtractZipAsync(string sourcePath, string destination, CancellationToken cancellationToken)
    {
        var targetPath = Path.IsPathRooted(destination)
            ? destination
            : Path.Combine(Path.GetDirectoryName(sourcePath) ?? string.Empty, destination);
        await _archiveService.ExtractZipAsync(sourcePath, targetPath, cancellationToken);
        return ActionExecutionResult.Succeeded("ExtractZip -> " + targetPath, targetPath);
    }

    /// <summary>
    /// BackupDirectory may be absent, in which case null is passed. The callback receives the
    /// workspace path chosen by the archive service and writes a marker text file into it.
    /// </summary>
    private async Task<ActionExecutionResult> ProcessZipWorkspaceAsync(string sourcePath, Dictionary<string, string> config, CancellationToken cancellationToken)
    {
        var backupPath = config.GetValueOrDefault("BackupDirectory");

        await _archiveService.ProcessWorkspaceAsync(sourcePath, backupPath, async (workspacePath, ct) =>
        {
            var metadataPath = Path.Combine(workspacePath, "_guardian.workspace.txt");
            await File.WriteAllTextAsync(metadataPath, "Processed by cydetra.guardian", ct);
        }, cancellationToken);

        return ActionExecutionResult.Succeeded("ZipWorkspacePipeline");
    }

    /// <summary>
    /// Adds "_1", "_2" and so on before the extension until neither a file nor a folder holds that
    /// name. For example, if "report.pdf" and "report_1.pdf" exist, the result is "report_2.pdf". A
    /// free path is returned unchanged.
    /// </summary>
    private static string GetUniquePath(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            return path;
        }

        var directory = Path.GetDirectoryName(path) ?? string.Empty;
        var fileName = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        var index = 1;

        while (true)
        {
            var candidate = Path.Combine(directory, $"{fileName}_{index}{extension}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate))
            {
                return candidate;
            }

            index++;
        }
    }

    /// <summary>
    /// Compares absolute forms with trailing separators removed and letter case ignored, so
    /// "C:\In\a.txt" and "c:\in\A.TXT" count as one path.
    /// </summary>
    private static bool AreSamePath(string left, string right)
    {
        var fullLeft = Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var fullRight = Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return string.Equals(fullLeft, fullRight, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses forward slashes and drops surrounding whitespace and slashes, so "\docs\sub\" becomes
    /// "docs/sub". A null or "." input gives an empty string.
    /// </summary>
    private static string NormalizeRelativeDirectory(string path)
    {
        var normalized = (path ?? string.Empty)
            .Replace('\\', '/')
            .Trim()
            .Trim('/');

        return normalized == "." ? string.Empty : normalized;
    }

    /// <summary>
    /// Only "tar" and "tar.gz", in any letter case, are recognized. A missing or any other value
    /// gives "zip".
    /// </summary>
    private static string ResolveArchiveCreateFormat(Dictionary<string, string> config)
    {
        if (config.TryGetValue("ArchiveFormat", out var value))
        {
            if (string.Equals(value, "tar", StringComparison.OrdinalIgnoreCase))
            {
                return "tar";
            }

            if (string.Equals(value, "tar.gz", StringComparison.OrdinalIgnoreCase))
            {
                return "tar.gz";
            }
        }

        return "zip";
    }

    /// <summary>
    /// Matches the strings returned by ResolveArchiveCreateFormat, and anything else maps to
    /// ".zip".
    /// </summary>
    private static string GetArchiveExtension(string archiveFormat)
    {
        return archiveFormat switch
        {
            "tar" => ".tar",
            "tar.gz" => ".tar.gz",
            _ => ".zip"
        };
    }

    /// <summary>
    /// Replaces any known archive suffix with the chosen one, so "logs.zip" with format "tar"
    /// becomes "logs.tar" rather than "logs.zip.tar".
    /// </summary>
    private static string EnsureArchiveNameForFormat(string fileName, string archiveFormat)
    {
        var baseName = RemoveKnownArchiveSuffix(fileName);
        return baseName + GetArchiveExtension(archiveFormat);
    }

    /// <summary>
    /// ".tar.gz" is checked first so its full seven characters are cut. A name with none of the
    /// three suffixes is returned as is.
    /// </summary>
    private static string RemoveKnownArchiveSuffix(string fileName)
    {
        if (fileName.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase))
        {
            return fileName[..^7];
        }

        if (fileName.EndsWith(".tar", StringComparison.OrdinalIgnoreCase))
        {
            return fileName[..^4];
        }

        if (fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            return fileName[..^4];
        }

        return fileName;
    }

    // ------------------------------------------------------------------
    // ArrangeDesktopIcons
    //
    // Strategy: find the Desktop ListView via the shell window hierarchy,
    // query the number of visible icons (LVM_GETITEMCOUNT) and the screen
    // bounds (GetClientRect), then re-position every icon into a fresh grid
    // using LVM_SETITEMPOSITION.
    // ------------------------------------------------------------------

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        /// <summary>
        /// Field order matches the Win32 RECT layout that GetClientRect fills in.
        /// </summary>
        public int Left, Top, Right, Bottom;
    }

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern IntPtr FindWindow(string? lpClassName, string? lpWindowName);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern IntPtr FindWindowEx(
        IntPtr hWndParent, IntPtr hWndChildAfter, string? lpszClass, string? lpszWindow);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool GetClientRect(IntPtr hWnd, out NativeRect lpRect);

    [DllImport("user32.dll")]
    private static extern bool InvalidateRect(IntPtr hWnd, IntPtr lpRect, bool bErase);

    // ListView messages
    private const int LVM_FIRST = 0x1000;
    private const int LVM_GETITEMCOUNT = LVM_FIRST + 4;   // 0x1004
    private const int LVM_SETITEMPOSITION = LVM_FIRST + 15; // 0x100F
    private const int LVM_GETITEMSPACING = LVM_FIRST + 51; // 0x1033

    /// <summary>
    /// Places icons column by column, top to bottom, starting at the top-left corner. The order is
    /// the list view's item index, not the icons' current positions.
    /// </summary>
    private static ActionExecutionResult ArrangeDesktopIcons()
    {
        var lv = FindDesktopListView();
        if (lv == IntPtr.Zero)
        {
            return ActionExecutionResult.Skipped("ArrangeDesktopIcons: Desktop list view not found.");
        }

        var countIcons = SendMessage(lv, LVM_GETITEMCOUNT, IntPtr.Zero, IntPtr.Zero).ToInt32();
        if (countIcons <= 0)
        {
            return ActionExecutionResult.Skipped("ArrangeDesktopIcons: no desktop icons found.");
        }

        if (!GetClientRect(lv, out var bounds))
        {
            return ActionExecutionResult.Skipped("ArrangeDesktopIcons: desktop bounds not available.");
        }

        // LVM_GETITEMSPACING returns horizontal + vertical spacing packed in the return value
        var spacing = SendMessage(lv, LVM_GETITEMSPACING, IntPtr.Zero, IntPtr.Zero);
        // Math.Max turns a zero word into 1, so the check below also catches a zero spacing and
        // replaces it with the fallback.
        var horizontalSpacing = Math.Max(1, (int)(spacing.ToInt64() & 0xFFFF));
        var verticalSpacing = Math.Max(1, (int)((spacing.ToInt64() >> 16) & 0xFFFF));

        if (horizontalSpacing <= 1 || verticalSpacing <= 1)
        {
            // Fallback to a 100 px grid
            horizontalSpacing = 100;
            verticalSpacing = 100;
        }

        // usableHeight is at least one spacing, so rowsPerColumn is never zero and the division
        // and modulo below are defined.
        var usableHeight = Math.Max(verticalSpacing, bounds.Bottom - bounds.Top);
        var rowsPerColumn = Math.Max(1, usableHeight / verticalSpacing);

        for (int i = 0; i < countIcons; i++)
        {
            // For example, with a client height of 1000, spacing 75 by 100 and rowsPerColumn 10,
            // icon 23 lands in column 2, row 3, at x 150 and y 300.
            var col = i / rowsPerColumn;
            var row = i % rowsPerColumn;
            var x = col * horizontalSpacing;
            var y = row * verticalSpacing;
            SendMessage(lv, LVM_SETITEMPOSITION, i, MakeLParam(x, y));
        }

        // Forces a redraw so the new positions show at once.
        InvalidateRect(lv, IntPtr.Zero, bErase: true);
        return ActionExecutionResult.Succeeded($"ArrangeDesktopIcons: {countIcons} icons repositioned.");
    }

    /// <summary>
    /// Returns IntPtr.Zero when no view is found, and the caller turns that into a Skipped result.
    /// </summary>
    private static IntPtr FindDesktopListView()
    {
        // Standard path: Progman → SHELLDLL_DefView → SysListView32("FolderView")
        var progman = FindWindow("Progman", "Program Manager");
        // If Progman was not found, progman is IntPtr.Zero and this call searches top-level
        // windows, so the fallback below still runs.
        var shelldll = FindWindowEx(progman, IntPtr.Zero, "SHELLDLL_DefView", null);

        if (shelldll == IntPtr.Zero)
        {
            // Otherwise search the WorkerW windows for the DefView.
            IntPtr worker = FindWindowEx(IntPtr.Zero, IntPtr.Zero, "WorkerW", null);
            // Ends when a DefView is found or when no further WorkerW window exists.
            while (worker != IntPtr.Zero && shelldll == IntPtr.Zero)
            {
                shelldll = FindWindowEx(worker, IntPtr.Zero, "SHELLDLL_DefView", null);
                worker = FindWindowEx(IntPtr.Zero, worker, "WorkerW", null);
            }
        }

        // The list view is found only by class "SysListView32" with title "FolderView" under the
        // located DefView.
        return shelldll == IntPtr.Zero
            ? IntPtr.Zero
            : FindWindowEx(shelldll, IntPtr.Zero, "SysListView32", "FolderView");
    }

    /// <summary>
    /// Puts the low value in the low 16 bits and the high value in the upper bits. For example, x
    /// 150 and y 300 give (300 &lt;&lt; 16) | 150. Masking keeps a negative x from spilling into y.
    /// </summary>
    private static IntPtr MakeLParam(int low, int high)
        => (IntPtr)((high << 16) | (low & 0xFFFF));
}
