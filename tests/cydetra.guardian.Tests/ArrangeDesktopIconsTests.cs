/*
 * These tests run the ArrangeDesktopIcons action through IActionExecutor. The desktop size, icon
 * count and item spacing are set through environment variables, and each test reads the resulting
 * positions file. Every line of that file is "index x y".
 */
using System.Runtime.InteropServices;
using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Domain.Enums;
using Xunit;

namespace cydetra.guardian.Tests;

/// <summary>
/// Runs against the user32 stand-in from stubs/user32, which reads its desktop from the
/// process environment as the C library sees it.
/// </summary>
public sealed class ArrangeDesktopIconsTests : IDisposable
{
    private readonly GuardianTestHost _host = new();
    private readonly string _positionsFile;

    public ArrangeDesktopIconsTests()
    {
        _positionsFile = Path.Combine(_host.Root, "positions.txt");
        // Passing 1 as overwrite replaces any values left in the process by an earlier test.
        setenv("GUARDIAN_DESKTOP_POSITIONS_FILE", _positionsFile, 1);
        // The client area is 1000 pixels high, and that height decides how many icons fit in one
        // column.
        setenv("GUARDIAN_DESKTOP_CLIENT_RECT", "0,0,1920,1000", 1);
    }

    public void Dispose() => _host.Dispose();

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    private Task<Application.Models.ActionExecutionResult> Arrange(int icons, string spacing)
    {
        setenv("GUARDIAN_DESKTOP_ICON_COUNT", icons.ToString(), 1);
        setenv("GUARDIAN_DESKTOP_ITEM_SPACING", spacing, 1);
        return _host.Get<IActionExecutor>().ExecuteAsync(
            new RuleDefinition(),
            new RuleAction { ActionType = RuleActionType.ArrangeDesktopIcons },
            _host.WriteEntry("a.txt"),
            dryRun: false);
    }

    [Fact]
    public async Task Arrange_PlacesIconsColumnByColumn()
    {
        // With spacing x=75 and y=100, a column holds 1000/100 = 10 icons. Icon 9 sits at y 900
        // and icon 10 starts a new column at x 75. For icon 23: 23/10 gives column 2, so x is 150,
        // and 23%10 gives row 3, so y is 300.
        var result = await Arrange(24, "75,100");

        Assert.Equal("ArrangeDesktopIcons: 24 icons repositioned.", result.Message);
        var positions = File.ReadAllLines(_positionsFile);
        Assert.Equal(24, positions.Length);
        Assert.Equal("0 0 0", positions[0]);
        Assert.Equal("9 0 900", positions[9]);
        Assert.Equal("10 75 0", positions[10]);
        Assert.Equal("23 150 300", positions[23]);
    }

    [Fact]
    public async Task Arrange_WithoutSpacing_FallsBackToA100PixelGrid()
    {
        // Spacing 0,0 falls back to 100 pixels on both axes, so icon 10 opens the second column at
        // x 100, y 0.
        await Arrange(11, "0,0");

        Assert.Equal("10 100 0", File.ReadAllLines(_positionsFile)[10]);
    }

    [Fact]
    public async Task Arrange_WithoutIcons_IsSkipped()
    {
        // No icons means the result is skipped and no positions file is written.
        var result = await Arrange(0, "75,100");

        Assert.True(result.IsSkipped);
        Assert.False(File.Exists(_positionsFile));
    }
}
