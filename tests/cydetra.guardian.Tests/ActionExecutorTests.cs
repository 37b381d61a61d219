/*
 * Tests the action executor end to end through GuardianTestHost, which gives each test a root
 * folder with a watched folder inside and a recorder of sent notifications. xUnit builds a new
 * instance for every test, so each test gets a fresh host, and Dispose releases it. A test writes
 * entries below the watched folder, runs one action type through Execute with a configuration
 * object, and checks OutputPath, IsSkipped or Message along with the files left on disk. Relative
 * destinations and script contexts resolve against the rule's folder, which Execute always sets to
 * the watched folder.
 */
using System.IO.Compression;
using System.Text.Json;
using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Application.Models;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Domain.Enums;
using Xunit;

namespace cydetra.guardian.Tests;

public sealed class ActionExecutorTests : IDisposable
{
    private readonly GuardianTestHost _host = new();

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// Serializes the anonymous config object to JSON, so each property name becomes a setting key.
    /// Settings are a flat object of strings, which is why flags are passed as text such as
    /// "False"; with no config the JSON is {}.
    /// </summary>
    private Task<ActionExecutionResult> Execute(RuleActionType type, FileSystemEntryContext item, object? config = null, bool dryRun = false)
    {
        var rule = new RuleDefinition { MonitoredFolder = new MonitoredFolder { DisplayName = "Eingang", PhysicalPath = _host.Watched } };
        var action = new RuleAction { ActionType = type, ConfigurationJson = JsonSerializer.Serialize(config ?? new { }) };
        return _host.Get<IActionExecutor>().ExecuteAsync(rule, action, item, dryRun);
    }

    /// <summary>
    /// A folder below the host's root, outside the watched folder.
    /// </summary>
    private string Target => Path.Combine(_host.Root, "target");

    [Fact]
    public async Task Copy_KeepsTheRelativeFolderAndNeverOverwrites()
    {
        var item = _host.WriteEntry("docs/a.txt");

        // With IncludeRelativePath left at its default, docs/a.txt copies to target/docs/a.txt.
        // The second copy finds that name taken and becomes a_1.txt. Set to False, the copy lands
        // flat as target/a.txt, and the source always stays.
        var first = await Execute(RuleActionType.Copy, item, new { DestinationPath = Target });
        var second = await Execute(RuleActionType.Copy, item, new { DestinationPath = Target });
        var flat = await Execute(RuleActionType.Copy, item, new { DestinationPath = Target, IncludeRelativePath = "False" });

        Assert.Equal(Path.Combine(Target, "docs", "a.txt"), first.OutputPath);
        Assert.Equal(Path.Combine(Target, "docs", "a_1.txt"), second.OutputPath);
        Assert.Equal(Path.Combine(Target, "a.txt"), flat.OutputPath);
        Assert.True(File.Exists(item.FullPath));
    }

    [Fact]
    public async Task Move_ToARelativeDestination_LandsBelowTheItemsFolder()
    {
        var item = _host.WriteEntry("a.txt");

        // The relative DestinationPath archive resolves against the watched folder, so the file
        // ends up at Watched/archive/a.txt.
        var result = await Execute(RuleActionType.Move, item, new { DestinationPath = "archive" });

        Assert.Equal(Path.Combine(_host.Watched, "archive", "a.txt"), result.OutputPath);
        Assert.True(File.Exists(result.OutputPath));
        Assert.False(File.Exists(item.FullPath));
        var stay = _host.WriteEntry("b.txt");
        // With no DestinationPath the move is skipped and the file stays where it was.
        Assert.True((await Execute(RuleActionType.Move, stay)).IsSkipped);
        Assert.True(File.Exists(stay.FullPath));
    }

    [Fact]
    public async Task SafeDelete_MovesIntoTheRecycleFolderAndNotifies()
    {
        var item = _host.WriteEntry("a.txt");

        var result = await Execute(RuleActionType.SafeDelete, item);

        // The target is the recycle folder, then a folder named for the UTC date as yyyyMMdd, then
        // the name. The recorded notification holds the title key, the message key and false,
        // because it is not a toast.
        Assert.Equal(Path.Combine(_host.Paths.RecycleBinPath, DateTime.UtcNow.ToString("yyyyMMdd"), "a.txt"), result.OutputPath);
        Assert.True(File.Exists(result.OutputPath));
        Assert.Equal(("Notification_Title", "Notification_SafeDelete", false), Assert.Single(_host.Notifications.Sent));
    }

    [Fact]
    public async Task Rename_ReplacesTokensAndKeepsTheExtension()
    {
        var item = _host.WriteEntry("photo.JPG");

        // On photo.JPG the pattern gives photo_ followed by the local year, and the original .JPG
        // extension is kept.
        var result = await Execute(RuleActionType.Rename, item, new { RenamePattern = "{FileNameWithoutExtension}_{yyyy}" });

        Assert.Equal(Path.Combine(_host.Watched, $"photo_{DateTime.Now:yyyy}.JPG"), result.OutputPath);
        Assert.False(File.Exists(item.FullPath));
        var named = _host.WriteEntry($"{DateTime.Now:yyyy}.txt");
        // With no RenamePattern, the entry named after the year is skipped and stays in place.
        Assert.True((await Execute(RuleActionType.Rename, named)).IsSkipped);
        Assert.True(File.Exists(named.FullPath));
    }

    [Fact]
    public async Task SortIntoSubfolder_UsesTheExtensionFolderAndSkipsWhatIsAlreadyThere()
    {
        var config = new { FolderPattern = "{Extension}", IncludeRelativePath = "false" };

        // {Extension} yields JPG, without the dot and in the entry's own case, so photo.JPG moves
        // to Watched/JPG. An entry already inside JPG is skipped instead of being nested deeper.
        var sorted = await Execute(RuleActionType.SortIntoSubfolder, _host.WriteEntry("photo.JPG"), config);
        var already = await Execute(RuleActionType.SortIntoSubfolder, _host.WriteEntry("JPG/other.JPG"), config);

        Assert.Equal(Path.Combine(_host.Watched, "JPG", "photo.JPG"), sorted.OutputPath);
        Assert.True(already.IsSkipped);
        Assert.True(File.Exists(Path.Combine(_host.Watched, "JPG", "other.JPG")));
        // With the relative folder kept (the default), what sits in or below the pattern's folder stays.
        Assert.True((await Execute(RuleActionType.SortIntoSubfolder, _host.WriteEntry("JPG/third.JPG"), new { FolderPattern = "{Extension}" })).IsSkipped);
        Assert.True((await Execute(RuleActionType.SortIntoSubfolder, _host.WriteEntry("JPG/docs/fourth.JPG"), new { FolderPattern = "{Extension}" })).IsSkipped);
        Assert.False(Directory.Exists(Path.Combine(_host.Watched, "JPG", "JPG")));
    }

    [Fact]
    public async Task RemoveEmptyFolders_ClimbsToButKeepsTheRoot()
    {
        var item = _host.WriteEntry("a/b/c.txt");
        // Once c.txt is deleted, a/b holds only the empty folders empty/deeper.
        Directory.CreateDirectory(Path.Combine(item.DirectoryPath, "empty", "deeper"));
        File.Delete(item.FullPath);

        // Afterwards the whole a tree is gone, nested empty folders included, while the watched
        // root remains.
        var result = await Execute(RuleActionType.RemoveEmptyFolders, item);

        Assert.True(result.IsSuccess);
        Assert.False(Directory.Exists(Path.Combine(_host.Watched, "a")));
        Assert.True(Directory.Exists(_host.Watched));
    }

    [Fact]
    public async Task DryRun_TouchesNothing()
    {
        var item = _host.WriteEntry("a.txt");

        // A dry run returns "DryRun: " followed by the action type, moves nothing and sends no
        // notification.
        var result = await Execute(RuleActionType.SafeDelete, item, dryRun: true);

        Assert.Equal("DryRun: SafeDelete", result.Message);
        Assert.True(File.Exists(item.FullPath));
        Assert.Empty(_host.Notifications.Sent);
    }

    [Fact]
    public async Task MissingSource_FailsInsteadOfThrowing()
    {
        var item = _host.WriteEntry("a.txt");
        File.Delete(item.FullPath);

        // Copying a deleted source yields a failed result, neither success nor skipped, and does
        // not throw.
        var result = await Execute(RuleActionType.Copy, item, new { DestinationPath = Target });

        Assert.False(result.IsSuccess || result.IsSkipped);
    }

    [Fact]
    public async Task NotifyToastAndLog_TakeTheirTexts()
    {
        var item = _host.WriteEntry("a.txt");

        // A blank Title falls back to TitleKey. ToastNotify with no config sends the
        // Notification_Title and Notification_Generic keys with the toast flag set to true. Log
        // returns its Message as is, braces included.
        await Execute(RuleActionType.Notify, item, new { Title = " ", TitleKey = "Key_Title", Message = "Hallo" });
        await Execute(RuleActionType.ToastNotify, item);
        var logged = await Execute(RuleActionType.Log, item, new { Message = "{not a placeholder}" });

        Assert.Equal([("Key_Title", "Hallo", false), ("Notification_Title", "Notification_Generic", true)], _host.Notifications.Sent);
        Assert.Equal("{not a placeholder}", logged.Message);
    }

    [Fact]
    public async Task CreateZip_NamesTheArchiveByPatternAndFormat()
    {
        var item = _host.WriteEntry("docs/report.pdf", "pdf");

        // The pattern yields report.zip. ArchiveFormat TAR.GZ, given in upper case, turns the name
        // into report.tar.gz, and the relative folder docs is kept below Target.
        var result = await Execute(RuleActionType.CreateZip, item, new { DestinationPath = Target, ArchiveNamePattern = "{FileNameWithoutExtension}.zip", ArchiveFormat = "TAR.GZ" });

        Assert.Equal(Path.Combine(Target, "docs", "report.tar.gz"), result.OutputPath);
        var extracted = Path.Combine(_host.Root, "check");
        // Reading the tar.gz back checks the archive's content, not only its name.
        await _host.Get<IArchiveService>().ExtractZipAsync(result.OutputPath!, extracted);
        Assert.Equal("pdf", File.ReadAllText(Path.Combine(extracted, "report.pdf")));
    }

    [Fact]
    public async Task ExtractZip_ExpandsTokensInTheDestination()
    {
        var zipItem = _host.WriteEntry("in.zip");
        // WriteEntry supplies the entry context for in.zip; its file is removed so that the
        // archive CreateZipAsync builds takes that path.
        File.Delete(zipItem.FullPath);
        await _host.Get<IArchiveService>().CreateZipAsync(_host.WriteEntry("a.txt", "alpha").FullPath, zipItem.FullPath);

        // On in.zip the tokens expand to in-zip, resolved against the watched folder.
        var result = await Execute(RuleActionType.ExtractZip, zipItem, new { DestinationPath = "{FileNameWithoutExtension}-{Extension}" });

        Assert.Equal(Path.Combine(_host.Watched, "in-zip"), result.OutputPath);
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(result.OutputPath!, "a.txt")));
    }

    [Fact]
    public async Task ProcessZipWorkspace_AddsTheMarkerToTheArchive()
    {
        var zipItem = _host.WriteEntry("in.zip");
        File.Delete(zipItem.FullPath);
        await _host.Get<IArchiveService>().CreateZipAsync(_host.WriteEntry("a.txt").FullPath, zipItem.FullPath);

        var result = await Execute(RuleActionType.ProcessZipWorkspace, zipItem);

        Assert.True(result.IsSuccess);
        using var zip = ZipFile.OpenRead(zipItem.FullPath);
        // Entry names are sorted so the check does not depend on the order inside the archive; the
        // marker sits beside the original a.txt.
        Assert.Equal(["_guardian.workspace.txt", "a.txt"], zip.Entries.Select(x => x.FullName).Order());
    }

    [Fact]
    public async Task RunJavaScript_HandsTheRuleFolderToTheScript()
    {
        var item = _host.WriteEntry("a.txt");

        // ctx carries folderName from the rule's folder, Eingang, and the entry's relativePath
        // a.txt; the value run returns becomes the Message.
        var result = await Execute(RuleActionType.RunJavaScript, item, new { Script = "function run(ctx) { return ctx.folderName + ':' + ctx.relativePath; }" });

        Assert.Equal("Eingang:a.txt", result.Message);
    }
}
