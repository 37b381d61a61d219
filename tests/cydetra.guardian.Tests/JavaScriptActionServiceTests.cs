using System.Text.Json;
using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Application.Models;
using cydetra.guardian.Domain.Entities;
using Xunit;

namespace cydetra.guardian.Tests;

public sealed class JavaScriptActionServiceTests : IDisposable
{
    private readonly GuardianTestHost _host = new();
    private readonly MonitoredFolder _folder;

    public JavaScriptActionServiceTests()
    {
        _folder = new MonitoredFolder { DisplayName = "Eingang", PhysicalPath = _host.Watched };
    }

    public void Dispose() => _host.Dispose();

    private Task<ActionExecutionResult> Run(FileSystemEntryContext item, string script, bool dryRun = false)
        => _host.Get<IJavaScriptActionService>().ExecuteAsync(_folder, item, JsonSerializer.Serialize(new { Script = script }), dryRun);

    private static string Returning(string command) => $"function run(ctx) {{ return {command}; }}";

    [Fact]
    public async Task Script_SeesTheItemThroughCtx()
    {
        var item = _host.WriteEntry("docs/Report.PDF");

        var result = await Run(item, "function run(c) { return [c.folderName, c.extension, c.fileNameWithoutExtension, c.isFile, ctx.combinePath('x', 'y')].join('|'); }");

        Assert.True(result.IsSuccess);
        Assert.Equal($"Eingang|PDF|Report|true|{Path.Combine("x", "y")}", result.Message);
    }

    [Fact]
    public async Task CopyMoveAndRename_WorkOnTheItem()
    {
        var item = _host.WriteEntry("a.txt");
        var target = Path.Combine(_host.Root, "target");

        var copied = await Run(item, Returning($"{{ action: ' Copy ', destinationPath: {JsonSerializer.Serialize(target)} }}"));
        var duplicate = await Run(item, Returning("{ action: 'copy' }"));
        var unnamed = await Run(item, Returning("{ action: 'rename' }"));
        var unmoved = await Run(item, Returning("{ action: 'move' }"));
        var renamed = await Run(item, Returning("{ action: 'rename', renamePattern: 'b' }"));
        var moved = await Run(_host.WriteEntry("c.txt"), Returning($"{{ action: 'move', destinationPath: {JsonSerializer.Serialize(target)} }}"));

        Assert.Equal(Path.Combine(target, "a.txt"), copied.OutputPath);
        Assert.Equal(Path.Combine(_host.Watched, "a_1.txt"), duplicate.OutputPath);
        Assert.True(unnamed.IsSkipped && unmoved.IsSkipped);
        Assert.Equal(Path.Combine(_host.Watched, "b.txt"), renamed.OutputPath);
        Assert.Equal(Path.Combine(target, "c.txt"), moved.OutputPath);
        Assert.False(File.Exists(item.FullPath));
        Assert.True(File.Exists(Path.Combine(target, "c.txt")));
    }

    [Fact]
    public async Task SafeDelete_MovesIntoTheRecycleFolderAndNotifies()
    {
        var item = _host.WriteEntry("a.txt");

        var result = await Run(item, Returning("{ action: 'safedelete' }"));

        Assert.StartsWith(_host.Paths.RecycleBinPath, result.OutputPath);
        Assert.True(File.Exists(result.OutputPath));
        Assert.False(File.Exists(item.FullPath));
        Assert.Equal(("Notification_Title", "Notification_SafeDelete", false), Assert.Single(_host.Notifications.Sent));
    }

    [Fact]
    public async Task SortIntoSubfolder_MovesOnceThenSkips()
    {
        var result = await Run(_host.WriteEntry("a.pdf"), Returning("{ action: 'sortintosubfolder', folderPattern: 'pdf' }"));
        var again = await Run(_host.WriteEntry("pdf/b.pdf"), Returning("{ action: 'sortintosubfolder', folderPattern: 'pdf' }"));

        Assert.Equal(Path.Combine(_host.Watched, "pdf", "a.pdf"), result.OutputPath);
        Assert.True(again.IsSkipped);
    }

    [Fact]
    public async Task NotifyToastAndLog_ReachTheirChannels()
    {
        var item = _host.WriteEntry("a.txt");

        await Run(item, Returning("{ action: 'notify', title: 'T', message: 'M' }"));
        await Run(item, Returning("{ action: 'toast', messageKey: ' ' }"));
        var logged = await Run(item, Returning("{ action: 'log', message: 'hello' }"));
        var unknown = await Run(item, Returning("{ action: 'explode' }"));

        Assert.Equal([("T", "M", false), ("Notification_Title", "Notification_Generic", true)], _host.Notifications.Sent);
        Assert.Equal("hello", logged.Message);
        Assert.True(unknown.IsSkipped);
    }

    [Fact]
    public async Task CreateZipThenExtractZip_GoThroughTheArchiveService()
    {
        var item = _host.WriteEntry("data.csv", "1,2");
        var outDir = Path.Combine(_host.Root, "out");

        var zipped = await Run(item, Returning($"{{ action: 'createzip', destinationPath: {JsonSerializer.Serialize(outDir)} }}"));
        var zipItem = _host.WriteEntry("copy.zip");
        File.Copy(zipped.OutputPath!, zipItem.FullPath, true);
        var extracted = await Run(zipItem, Returning($"{{ action: 'extractzip', destinationPath: {JsonSerializer.Serialize(Path.Combine(outDir, "x"))} }}"));

        Assert.Equal(Path.Combine(outDir, "data.zip"), zipped.OutputPath);
        Assert.Equal("1,2", File.ReadAllText(Path.Combine(extracted.OutputPath!, "data.csv")));
    }

    [Fact]
    public async Task DryRun_RunsTheScriptButTouchesNothing()
    {
        var item = _host.WriteEntry("a.txt");

        var result = await Run(item, Returning("{ action: 'move', destinationPath: 'elsewhere' }"), dryRun: true);

        Assert.Equal("DryRun JavaScript -> move -> elsewhere", result.Message);
        Assert.True(File.Exists(item.FullPath));
    }

    [Theory]
    [InlineData("")]
    [InlineData("function run(ctx) { return null; }")]
    [InlineData("function run(ctx) { return { title: 'no action' }; }")]
    public async Task EmptyOrResultlessScript_IsSkipped(string script)
    {
        Assert.True((await Run(_host.WriteEntry("a.txt"), script)).IsSkipped);
    }

    [Fact]
    public async Task TooLongScript_IsSkippedWithoutRunning()
    {
        var script = Returning("{ action: 'safedelete' }") + new string(' ', 40_000);

        Assert.True((await Run(_host.WriteEntry("a.txt"), script)).IsSkipped);
        Assert.Empty(_host.Notifications.Sent);
    }

    [Theory]
    [InlineData("function run(ctx) { undeclared = 1; }", "not defined")]
    [InlineData("function run(ctx) { while (true) { } }", "maximum number of statements")]
    [InlineData("function run(ctx) { return run(ctx); }", "recursion")]
    [InlineData("function run(ctx) { var a = 'x'.repeat(1 << 23).split(''); a.reverse(); return a.length; }", "timed out")]
    public async Task FaultyScript_FailsWithItsReason(string script, string reason)
    {
        var result = await Run(_host.WriteEntry("a.txt"), script);

        Assert.False(result.IsSuccess || result.IsSkipped);
        Assert.Contains(reason, result.Message);
    }
}
