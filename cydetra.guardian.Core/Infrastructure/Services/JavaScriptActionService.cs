/*
 * Runs a rule's user script in a fresh Jint engine with limits on time, statement count and
 * recursion, then turns the script's return value into one file or notification action on the
 * matched item. ExecuteAsync reads the script from the configuration JSON, exposes folder and item
 * details as ctx, runs the script, and then calls its run function with ctx. ReadCommand maps the
 * result to a JavaScriptCommand, and a switch sends it to a helper that copies, moves, renames,
 * sorts, zips, extracts, moves to the recycle folder, logs or notifies. Copy, move, rename, sort
 * and recycle targets pass through GetUniquePath, so an existing entry gets a numbered sibling
 * instead. Dry runs stop after the script has run and report the described command.
 */
using System.Dynamic;
using Jint;
using Jint.Native;
using Jint.Native.Object;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Application.Models;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Domain.Enums;
using cydetra.guardian.Infrastructure.Configuration;

namespace cydetra.guardian.Infrastructure.Services;

public sealed class JavaScriptActionService : IJavaScriptActionService
{
    /// <summary>
    /// Wall-clock limit for Jint's TimeoutInterval. A script running longer than 100 ms is stopped
    /// with an exception, which ExecuteAsync turns into a failed result.
    /// </summary>
    private static readonly TimeSpan ScriptTimeout = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// A script longer than 40,000 characters is skipped before any engine is created, and it is
    /// not reported as a failure.
    /// </summary>
    private const int MaxScriptLength = 40_000;
    /// <summary>
    /// Statement budget for Jint's MaxStatements. A loop that exceeds it throws, and the action
    /// fails.
    /// </summary>
    private const int MaxStatements = 8_000;

    private readonly AppPathProvider _paths;
    private readonly IArchiveService _archiveService;
    private readonly INotificationService _notificationService;
    private readonly ILogger<JavaScriptActionService> _logger;

    public JavaScriptActionService(
        AppPathProvider paths,
        IArchiveService archiveService,
        INotificationService notificationService,
        ILogger<JavaScriptActionService> logger)
    {
        _paths = paths;
        _archiveService = archiveService;
        _notificationService = notificationService;
        _logger = logger;
    }

    /// <summary>
    /// Returns Skipped when there is no script, the script is too long, run returns nothing usable,
    /// or the action name is unknown. Returns Failed when parsing, execution or the file operation
    /// throws. Otherwise it returns the helper's result.
    /// </summary>
    public async Task<ActionExecutionResult> ExecuteAsync(
        MonitoredFolder folder,
        FileSystemEntryContext item,
        string configurationJson,
        bool dryRun,
        CancellationToken cancellationToken = default)
    {
        var config = ParseConfig(configurationJson);
        // The dictionary key is matched case-sensitively, so {"Script": "..."} is read, while
        // {"script": "..."} gives an empty script and a skip.
        var script = config.GetValueOrDefault("Script") ?? string.Empty;
        if (string.IsNullOrWhiteSpace(script) || script.Length > MaxScriptLength)
        {
            return ActionExecutionResult.Skipped("JavaScript");
        }

        try
        {
            // A new engine for each call keeps globals and functions from one rule's script out of
            // the next rule's run.
            var engine = CreateEngine();
            var context = CreateScriptContext(folder, item);
            // ctx is set as a global and is also passed as the argument to run, so a script can
            // use either.
            engine.SetValue("ctx", context);
            // Executing the script first defines its top-level functions, and only then can run be
            // invoked by name.
            engine.Execute(script);

            var result = engine.Invoke("run", context);
            var command = ReadCommand(result);
            if (command is null)
            {
                return ActionExecutionResult.Skipped("JavaScript");
            }

            // The dry-run check comes after the script has run, so the script itself still
            // executes and only the file or notification effect is held back.
            if (dryRun)
            {
                return ActionExecutionResult.Succeeded($"DryRun JavaScript -> {DescribeCommand(command)}");
            }

            // A null destination falls back to the item's own directory. For copy this gives a
            // duplicate beside the source: report.pdf is copied as report_1.pdf.
            return command.Action switch
            {
                "copy" => await CopyAsync(item.FullPath, command.DestinationPath ?? item.DirectoryPath, cancellationToken),
                "move" => await MoveAsync(item.FullPath, command.DestinationPath ?? item.DirectoryPath, cancellationToken),
                "safedelete" => await SafeDeleteAsync(item.FullPath, cancellationToken),
                "rename" => await RenameAsync(item.FullPath, command.RenamePattern ?? item.Name, cancellationToken),
                "sortintosubfolder" => await SortIntoSubfolderAsync(item, command.FolderPattern ?? "sorted", cancellationToken),
                "notify" => await NotifyAsync(command.Title, command.Message, false, cancellationToken),
                "toast" => await NotifyAsync(command.Title, command.Message, true, cancellationToken),
                "log" => ActionExecutionResult.Succeeded(command.Message ?? "JavaScript"),
                "createzip" => await CreateZipAsync(item.FullPath, command.DestinationPath ?? item.DirectoryPath, cancellationToken),
                "extractzip" => await ExtractZipAsync(item.FullPath, command.DestinationPath ?? item.DirectoryPath, cancellationToken),
                _ => ActionExecutionResult.Skipped($"JavaScript -> {command.Action}")
            };
        }
        catch (Exception exception)
        {
            // Every exception ends up here, including script limit violations, I/O errors and
            // cancellation, so callers get a Failed result instead of an exception.
            _logger.LogWarning(exception, "JavaScript action failed for {Path}", item.FullPath);
            return ActionExecutionResult.Failed(exception.Message);
        }
    }

    private static Engine CreateEngine()
    {
        return new Engine(options =>
        {
            // Strict mode applies JavaScript strict-mode rules, so for example assigning to an
            // undeclared variable throws.
            options.Strict();
            options.TimeoutInterval(ScriptTimeout);
            // Call depth is capped at 64. Deeper recursion throws inside Execute or Invoke.
            options.LimitRecursion(64);
            options.MaxStatements(MaxStatements);
        });
    }

    /// <summary>
    /// Builds the object the script sees as ctx. ExpandoObject entries appear as properties, so a
    /// script reads ctx.fileName or ctx.sizeInBytes.
    /// </summary>
    private static ExpandoObject CreateScriptContext(MonitoredFolder folder, FileSystemEntryContext item)
    {
        var context = new ExpandoObject();
        var values = (IDictionary<string, object?>)context;
        values["folderName"] = folder.DisplayName;
        values["sourceKind"] = folder.SourceKind.ToString();
        values["fullPath"] = item.FullPath;
        values["fileName"] = item.Name;
        values["fileNameWithoutExtension"] = Path.GetFileNameWithoutExtension(item.Name);
        // The extension is passed without its leading dot and surrounding spaces, but its case is
        // kept: " .PDF" becomes "PDF".
        values["extension"] = NormalizeExtension(item.Extension);
        values["directoryPath"] = item.DirectoryPath;
        values["rootFolderPath"] = item.RootFolderPath;
        values["relativePath"] = item.RelativePath;
        values["previousPath"] = item.PreviousPath;
        values["isFile"] = item.ItemKind == FileSystemItemKind.File;
        values["isDirectory"] = item.ItemKind == FileSystemItemKind.Directory;
        values["sizeInBytes"] = item.SizeInBytes;
        // Timestamps are converted to UTC and formatted as round-trip ("O") strings.
        values["createdUtc"] = item.CreatedUtc.UtcDateTime.ToString("O");
        values["lastWriteUtc"] = item.LastWriteUtc.UtcDateTime.ToString("O");
        // A path helper callable as ctx.combinePath(a, b). Null arguments are treated as empty
        // strings before Path.Combine.
        values["combinePath"] = new Func<string, string, string>((basePath, child) => Path.Combine(basePath ?? string.Empty, child ?? string.Empty));
        return context;
    }

    /// <summary>
    /// Maps run's return value. Null or undefined gives null, which means skip. A string becomes a
    /// log command with that text. Another non-object value, such as a number or boolean, becomes a
    /// log command with its string form. An object needs a non-blank action, which is trimmed and
    /// lower-cased, so " Copy " becomes "copy".
    /// </summary>
    private static JavaScriptCommand? ReadCommand(JsValue result)
    {
        if (result.IsNull() || result.IsUndefined())
        {
            return null;
        }

        if (result.IsString())
        {
            return new JavaScriptCommand
            {
                Action = "log",
                Message = result.AsString()
            };
        }

        if (!result.IsObject())
        {
            return new JavaScriptCommand
            {
                Action = "log",
                Message = result.ToString()
            };
        }

        var instance = result.AsObject();
        var action = GetProperty(instance, "action")?.Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(action))
        {
            return null;
        }

        // Title falls back to titleKey and then to Notification_Title. Message falls back to
        // messageKey and then to Notification_Generic. Neither is null once an object command is
        // built.
        return new JavaScriptCommand
        {
            Action = action,
            DestinationPath = GetProperty(instance, "destinationPath"),
            RenamePattern = GetProperty(instance, "renamePattern"),
            FolderPattern = GetProperty(instance, "folderPattern"),
            Title = GetProperty(instance, "title") ?? GetProperty(instance, "titleKey") ?? "Notification_Title",
            Message = GetProperty(instance, "message") ?? GetProperty(instance, "messageKey") ?? "Notification_Generic"
        };
    }

    /// <summary>
    /// Reads one property as text. A missing or null property gives null, and a non-string value
    /// such as 5 is converted with ToString.
    /// </summary>
    private static string? GetProperty(ObjectInstance instance, string propertyName)
    {
        var value = instance.Get(propertyName);
        if (value.IsNull() || value.IsUndefined())
        {
            return null;
        }

        return value.IsString() ? value.AsString() : value.ToString();
    }

    /// <summary>
    /// Expects a flat JSON object whose values are strings or null. Blank input, a JSON null, or
    /// any deserialization error (for example a numeric value) gives an empty dictionary, which
    /// makes ExecuteAsync skip.
    /// </summary>
    private static Dictionary<string, string?> ParseConfig(string? configurationJson)
    {
        if (string.IsNullOrWhiteSpace(configurationJson))
        {
            return new Dictionary<string, string?>();
        }

        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, string?>>(configurationJson) ?? new Dictionary<string, string?>();
        }
        catch
        {
            return new Dictionary<string, string?>();
        }
    }

    /// <summary>
    /// Builds the dry-run text from the script's raw values. A copy without destinationPath
    /// therefore reads "copy -&gt; " even though a real run would use the item's directory. Actions
    /// without a case show only their name.
    /// </summary>
    private static string DescribeCommand(JavaScriptCommand command)
    {
        return command.Action switch
        {
            "copy" => $"copy -> {command.DestinationPath}",
            "move" => $"move -> {command.DestinationPath}",
            "rename" => $"rename -> {command.RenamePattern}",
            "sortintosubfolder" => $"sort -> {command.FolderPattern}",
            "notify" => $"notify -> {command.Message}",
            "toast" => $"toast -> {command.Message}",
            _ => command.Action
        };
    }

    private static string NormalizeExtension(string? extension)
    {
        return (extension ?? string.Empty).Trim().TrimStart('.');
    }

    /// <summary>
    /// Creates the destination directory if needed and copies to a free name taken from
    /// GetUniquePath. Cancellation is checked only before the work starts.
    /// </summary>
    private static Task<ActionExecutionResult> CopyAsync(string sourcePath, string destinationDirectory, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Directory.CreateDirectory(destinationDirectory);
        var targetPath = GetUniquePath(Path.Combine(destinationDirectory, Path.GetFileName(sourcePath)));
        File.Copy(sourcePath, targetPath, false);
        return Task.FromResult(ActionExecutionResult.Succeeded($"JavaScript Copy -> {targetPath}", targetPath));
    }

    /// <summary>
    /// A target equal to the source, as with no destination, is skipped.
    /// </summary>
    private static Task<ActionExecutionResult> MoveAsync(string sourcePath, string destinationDirectory, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Directory.CreateDirectory(destinationDirectory);
        var targetPath = Path.Combine(destinationDirectory, Path.GetFileName(sourcePath));
        if (AreSamePath(targetPath, sourcePath))
        {
            return Task.FromResult(ActionExecutionResult.Skipped($"JavaScript Move already in target -> {targetPath}"));
        }

        targetPath = GetUniquePath(targetPath);
        File.Move(sourcePath, targetPath);
        return Task.FromResult(ActionExecutionResult.Succeeded($"JavaScript Move -> {targetPath}", targetPath));
    }

    /// <summary>
    /// Moves a file or directory into a per-day folder under the recycle path, named by the UTC
    /// date as yyyyMMdd. A numbered name is used if that folder already holds one of the same name.
    /// When the path is neither a file nor a directory, nothing is moved, but the notification is
    /// still sent and a success result is returned.
    /// </summary>
    private async Task<ActionExecutionResult> SafeDeleteAsync(string path, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var safeDeleteDirectory = Path.Combine(_paths.RecycleBinPath, DateTime.UtcNow.ToString("yyyyMMdd"));
        Directory.CreateDirectory(safeDeleteDirectory);
        var targetPath = GetUniquePath(Path.Combine(safeDeleteDirectory, Path.GetFileName(path)));

        if (File.Exists(path))
        {
            File.Move(path, targetPath);
        }
        else if (Directory.Exists(path))
        {
            Directory.Move(path, targetPath);
        }

        await _notificationService.NotifyAsync("Notification_Title", "Notification_SafeDelete", NotificationSeverity.Info, cancellationToken);
        return ActionExecutionResult.Succeeded($"JavaScript SafeDelete -> {targetPath}", targetPath);
    }

    /// <summary>
    /// Keeps the item in its own directory. A pattern without an extension takes the source's
    /// extension: a.txt with pattern b becomes b.txt, while pattern b.csv gives b.csv. The pattern
    /// is used literally. A new name equal to the current one, as with no pattern, is skipped.
    /// </summary>
    private static Task<ActionExecutionResult> RenameAsync(string sourcePath, string renamePattern, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var directory = Path.GetDirectoryName(sourcePath) ?? string.Empty;
        var extension = Path.GetExtension(sourcePath);
        var fileName = string.IsNullOrWhiteSpace(Path.GetExtension(renamePattern))
            ? renamePattern + extension
            : renamePattern;
        var targetPath = Path.Combine(directory, fileName);
        if (AreSamePath(targetPath, sourcePath))
        {
            return Task.FromResult(ActionExecutionResult.Skipped($"JavaScript Rename already in target -> {targetPath}"));
        }

        targetPath = GetUniquePath(targetPath);
        File.Move(sourcePath, targetPath);
        return Task.FromResult(ActionExecutionResult.Succeeded($"JavaScript Rename -> {targetPath}", targetPath));
    }

    /// <summary>
    /// Moves the item into a folder under the watched root. The pattern is combined with
    /// RootFolderPath, so a rooted pattern replaces the root entirely, following Path.Combine.
    /// </summary>
    private static Task<ActionExecutionResult> SortIntoSubfolderAsync(FileSystemEntryContext item, string folderPattern, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var targetDirectory = Path.GetFullPath(Path.Combine(item.RootFolderPath, folderPattern));
        var currentDirectory = Path.GetFullPath(item.DirectoryPath);
        var normalizedTargetRelative = NormalizeRelativeDirectory(folderPattern);
        var normalizedCurrentRelative = NormalizeRelativeDirectory(Path.GetDirectoryName(item.RelativePath) ?? string.Empty);

        // The move is skipped if the resolved directories match ignoring case, or if the item's
        // relative directory matches the normalized pattern. Example: with root C:\w, item
        // pdf\x.pdf and pattern "pdf\", both sides resolve to pdf, so nothing moves.
        if (string.Equals(currentDirectory, targetDirectory, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(normalizedCurrentRelative, normalizedTargetRelative, StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromResult(ActionExecutionResult.Skipped($"JavaScript Sort already in target -> {targetDirectory}"));
        }

        Directory.CreateDirectory(targetDirectory);
        var targetPath = Path.GetFullPath(Path.Combine(targetDirectory, item.Name));
        // This guard catches a target equal to the item itself. It runs before GetUniquePath,
        // which would otherwise pick a numbered name because the item's own entry exists.
        if (AreSamePath(targetPath, item.FullPath))
        {
            return Task.FromResult(ActionExecutionResult.Skipped($"JavaScript Sort already in target -> {targetDirectory}"));
        }

        targetPath = GetUniquePath(targetPath);
        File.Move(item.FullPath, targetPath);
        return Task.FromResult(ActionExecutionResult.Succeeded($"JavaScript Sort -> {targetPath}", targetPath));
    }

    /// <summary>
    /// A blank or whitespace-only title or message is replaced by the default key here, a case
    /// ReadCommand's null fallbacks do not cover. toast selects NotifyToastAsync, otherwise
    /// NotifyAsync is used, both at Info severity.
    /// </summary>
    private async Task<ActionExecutionResult> NotifyAsync(string? title, string? message, bool toast, CancellationToken cancellationToken)
    {
        var resolvedTitle = string.IsNullOrWhiteSpace(title) ? "Notification_Title" : title;
        var resolvedMessage = string.IsNullOrWhiteSpace(message) ? "Notification_Generic" : message;

        if (toast)
        {
            await _notificationService.NotifyToastAsync(resolvedTitle, resolvedMessage, NotificationSeverity.Info, cancellationToken);
            return ActionExecutionResult.Succeeded($"JavaScript Toast -> {resolvedMessage}");
        }

        await _notificationService.NotifyAsync(resolvedTitle, resolvedMessage, NotificationSeverity.Info, cancellationToken);
        return ActionExecutionResult.Succeeded($"JavaScript Notify -> {resolvedMessage}");
    }

    /// <summary>
    /// A destination ending in .zip (any case) is used as the archive path itself. Otherwise it is
    /// treated as a directory and the archive takes the source name without its extension:
    /// C:\in\data.csv into C:\out gives C:\out\data.zip. No unique-name step is applied.
    /// </summary>
    private async Task<ActionExecutionResult> CreateZipAsync(string sourcePath, string destination, CancellationToken cancellationToken)
    {
        var targetPath = destination.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
            ? destination
            : Path.Combine(destination, Path.GetFileNameWithoutExtension(sourcePath) + ".zip");
        await _archiveService.CreateZipAsync(sourcePath, targetPath, cancellationToken);
        return ActionExecutionResult.Succeeded($"JavaScript CreateZip -> {targetPath}", targetPath);
    }

    /// <summary>
    /// The destination is passed unchanged as the extraction directory and reported as the result
    /// path.
    /// </summary>
    private async Task<ActionExecutionResult> ExtractZipAsync(string sourcePath, string destination, CancellationToken cancellationToken)
    {
        await _archiveService.ExtractZipAsync(sourcePath, destination, cancellationToken);
        return ActionExecutionResult.Succeeded($"JavaScript ExtractZip -> {destination}", destination);
    }

    /// <summary>
    /// Returns the path unchanged when no file or directory has it. Otherwise it appends _1, _2 and
    /// so on before the extension until a free name is found: with report.pdf and report_1.pdf
    /// present, it gives report_2.pdf. Both files and directories count as taken.
    /// </summary>
    private static string GetUniquePath(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            return path;
        }

        var directory = Path.GetDirectoryName(path) ?? string.Empty;
        var name = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        var attempt = 1;
        while (true)
        {
            var candidate = Path.Combine(directory, $"{name}_{attempt}{extension}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate))
            {
                return candidate;
            }

            attempt++;
        }
    }

    /// <summary>
    /// Compares full paths ignoring case and trailing separators, so C:\w\pdf\ and c:\W\PDF count
    /// as equal.
    /// </summary>
    private static bool AreSamePath(string left, string right)
    {
        return string.Equals(
            Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Turns backslashes into slashes and strips surrounding spaces and slashes, so "\pdf\" becomes
    /// "pdf". It maps "." to empty, so a pattern of "." matches an item at the root, whose relative
    /// directory is empty.
    /// </summary>
    private static string NormalizeRelativeDirectory(string path)
    {
        var normalized = (path ?? string.Empty).Replace('\\', '/').Trim().Trim('/');
        return normalized == "." ? string.Empty : normalized;
    }

    /// <summary>
    /// Command read from run's result. Action is the text that selects the switch arm in
    /// ExecuteAsync, and the path and pattern values stay null when the script leaves them out.
    /// </summary>
    private sealed class JavaScriptCommand
    {
        public string Action { get; init; } = string.Empty;
        public string? DestinationPath { get; init; }
        public string? RenamePattern { get; init; }
        public string? FolderPattern { get; init; }
        public string? Title { get; init; }
        public string? Message { get; init; }
    }
}
