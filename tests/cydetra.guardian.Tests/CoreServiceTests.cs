/*
 * These tests cover three core services. Settings must persist to the config file, and the
 * language code must be normalised. Rule runtime state keeps one row per folder and rule pair.
 * Execution activity tracks nested folder and rule scopes and raises a change event for each real
 * change.
 */
using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Infrastructure.Services;
using Xunit;

namespace cydetra.guardian.Tests;

public sealed class CoreServiceTests : IDisposable
{
    private readonly GuardianTestHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task Settings_SaveThenLoad_RoundTripsThroughTheConfigFile()
    {
        var settings = _host.Get<ISettingsService>();
        (await settings.LoadAsync()).LanguageCode = "en";
        await settings.SaveAsync();

        // A fresh SettingsService on the same paths has no cached instance, so "en" can only come
        // from the file.
        var reloaded = await new SettingsService(_host.Paths).LoadAsync();

        Assert.Equal("en", reloaded.LanguageCode);
    }

    [Fact]
    public async Task Settings_MissingFile_GivesDefaultsAndWritesThem()
    {
        var settings = await _host.Get<ISettingsService>().LoadAsync();

        Assert.Equal("de", settings.LanguageCode);
        Assert.True(File.Exists(_host.Paths.ConfigFilePath));
    }

    /// <summary>
    /// " EN " is trimmed and lower-cased to "en". Both a blank code and a file that is not JSON
    /// fall back to the default "de".
    /// </summary>
    [Theory]
    [InlineData("{\"LanguageCode\":\" EN \"}", "en")]
    [InlineData("{\"LanguageCode\":\"  \"}", "de")]
    [InlineData("not json", "de")]
    public async Task Settings_Load_NormalizesTheLanguageCode(string fileContent, string expected)
    {
        Directory.CreateDirectory(_host.Paths.RootPath);
        await File.WriteAllTextAsync(_host.Paths.ConfigFilePath, fileContent);

        var settings = await _host.Get<ISettingsService>().LoadAsync();

        Assert.Equal(expected, settings.LanguageCode);
    }

    [Fact]
    public async Task RuleRuntimeState_KeepsOneRowPerPairAndRecordsTouches()
    {
        var states = _host.Get<IRuleRuntimeStateService>();
        var folderId = Guid.NewGuid();
        var ruleId = Guid.NewGuid();

        // Calling GetOrCreateAsync again must return the same row, by Id. The later "done" outcome
        // replaces "started". A touch for a new rule id creates a second row for the folder, so
        // the count is 2.
        var created = await states.GetOrCreateAsync(folderId, ruleId);
        await states.TouchTriggeredAsync(folderId, ruleId, "started");
        await states.TouchCompletedAsync(folderId, ruleId, "done");
        await states.TouchTriggeredAsync(folderId, Guid.NewGuid());
        var state = await states.GetOrCreateAsync(folderId, ruleId);

        Assert.Equal(created.Id, state.Id);
        Assert.NotNull(state.LastTriggeredUtc);
        Assert.NotNull(state.LastCompletedUtc);
        Assert.Equal("done", state.LastOutcome);
        using var db = _host.CreateDb();
        Assert.Equal(2, db.RuleRuntimeStates.Count(x => x.MonitoredFolderId == folderId));
    }

    [Fact]
    public void ExecutionActivity_TracksNestedScopesUntilDisposed()
    {
        var activity = _host.Get<IExecutionActivityService>();
        var folderId = Guid.NewGuid();
        var ruleA = Guid.NewGuid();
        var ruleB = Guid.NewGuid();
        var changes = 0;
        activity.ActivityChanged += (_, _) => changes++;

        // Six events come from three begins plus three real disposals. Disposing scopeA a second
        // time changes nothing and raises nothing.
        var folderScope = activity.BeginFolder(folderId);
        var scopeA = activity.BeginRule(folderId, ruleA);
        var scopeB = activity.BeginRule(folderId, ruleB);
        scopeA.Dispose();
        scopeA.Dispose();

        Assert.True(activity.IsFolderRunning(folderId));
        Assert.False(activity.IsRuleRunning(ruleA));
        Assert.True(activity.IsRuleRunning(ruleB));
        // Once A has closed, B is the only open rule scope, so it is reported as the current one.
        // When B closes too, there is no current rule, but the folder scope still runs.
        Assert.Equal(ruleB, activity.GetCurrentRuleId(folderId));

        scopeB.Dispose();
        Assert.Null(activity.GetCurrentRuleId(folderId));
        Assert.True(activity.IsFolderRunning(folderId));

        folderScope.Dispose();
        Assert.False(activity.IsFolderRunning(folderId));
        Assert.Equal(6, changes);
    }
}
