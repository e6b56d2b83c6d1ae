/*
 * Checks plugin startup and shutdown against a Host that takes cfg text and an optional headless
 * flag. It covers which settings get bound and written to the cfg, which patch modules install and
 * what they log, and that the installed patches are gone after Dispose. It also checks the option
 * list and slider steps that the settings menu is built from.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace LeanHeim.Tests;

public class LoadTests
{
    /// <summary>
    /// Each module named here must log exactly one "Installed module" line at load.
    /// </summary>
    static readonly string[] Modules =
        { "CharacterPatches", "WearNTearPatches", "MemoryPatches", "WorldStreamPatches", "WeatherPatches", "LightPatches", "RenderingPatches", "GpuPatches" };

    [Fact]
    public void LoadBindsEverySettingInstallsTheModulesAndUnloadRemovesThePatches()
    {
        // The cfg text overrides one default; the 120 read back and written back shows that the
        // supplied value wins.
        var host = new Host("[6 - Characters]\nSlopeTiltMaxDistance = 120\n");

        Assert.Equal(120f, Settings.TiltMaxDistance.Value);
        // The regex matches only "Key = value" lines, so section headers and comment lines are not
        // counted. 49 is two more than the 47 menu options counted below, which leave out the menu
        // key and the pause setting.
        Assert.Equal(49, File.ReadAllLines(Host.CfgPath).Count(l => Regex.IsMatch(l, @"^\w+ = ")));
        Assert.Contains("SlopeTiltMaxDistance = 120", File.ReadAllText(Host.CfgPath));
        foreach (string module in Modules) Assert.Equal(1, host.Count("Installed module " + module));
        Assert.Equal(1, host.Count("Settings window: F8. Graphics modules: weather off, lights off, rendering off, low-end GPU off"));
        Assert.Equal(1, host.Count("Logic features: terrain pacing on, GC log on"));
        Assert.NotEmpty(Host.OurPatches());

        // Dispose must strip every patch of ours, leaving none behind.
        host.Dispose();
        Assert.Empty(Host.OurPatches());
    }

    [Fact]
    public void HeadlessBindsTheSettingsAndDoesNothingElse()
    {
        // In headless mode the cfg is still written, but nothing is installed, the menu key is
        // ignored and the physics setting stays untouched.
        using var host = new Host(headless: true);

        Assert.Equal(1, host.Count("Headless (no graphics device) - LeanHeim does nothing here."));
        Assert.Equal(0, host.Count("Installed module"));
        Assert.Empty(Host.OurPatches());
        Assert.True(File.Exists(Host.CfgPath));
        host.Press(KeyCode.F8);
        Assert.False(SettingsMenu.IsOpen);
        Assert.False(Physics.reuseCollisionCallbacks);
    }

    [Fact]
    public void OptionsHoldTheMenuOptionsInDeclarationOrderWithTheirCategories()
    {
        using var host = new Host();

        Assert.Equal(47, Settings.Options.Count);
        Assert.DoesNotContain(Settings.Options, o => o.Entry == Settings.MenuKey || o.Entry == Settings.MenuPausesGame);
        // Distinct keeps the order of first appearance, so this sequence is the declaration order
        // of the sections, not the order of their number prefixes.
        var sections = Settings.Options.Select(o => (o.Entry.Definition.Section, o.Category)).Distinct().ToArray();
        Assert.Equal(new[]
        {
            ("6 - Characters", Category.Performance), ("7 - Buildings", Category.Performance), ("9 - Engine", Category.Performance),
            ("12 - World streaming", Category.Performance), ("8 - Memory", Category.Memory), ("2 - Weather", Category.Graphics),
            ("3 - Lights", Category.Graphics), ("4 - Rendering", Category.Graphics), ("5 - Low-end GPU", Category.Graphics),
            ("1 - Profiler", Category.Diagnostics),
        }, sections);
        // Index 0 is the Characters master switch, index 2 is the tilt distance, and the last
        // option is the GC log toggle.
        Assert.Same(Settings.CharactersEnabled, Settings.Options[0].Entry);
        Assert.Same(Settings.TiltMaxDistance, Settings.Options[2].Entry);
        Assert.Same(Settings.LogGarbageCollections, Settings.Options[^1].Entry);
    }

    [Fact]
    public void SliderStepsComeFromTheRangeUnlessGiven()
    {
        using var host = new Host();

        // Single throws if the entry is missing from the options or listed twice.
        float Step(BepInEx.Configuration.ConfigEntryBase e) => Settings.Options.Single(o => o.Entry == e).Step;
        Assert.Equal(10f, Step(Settings.TiltMaxDistance));
        Assert.Equal(0.05f, Step(Settings.WeatherDensity), 5);
        Assert.Equal(500f, Step(Settings.CoverPassPiecesPerFrame));
        Assert.Equal(32f, Step(Settings.ParticleRaycastBudget));
        // A zero step is expected for the boolean master switch, for TextureMipmapLimit, which the
        // menu shows as four choice toggles, and for ReflectionResolution.
        Assert.Equal(0f, Step(Settings.ReflectionResolution));
        Assert.Equal(0f, Step(Settings.TextureMipmapLimit));
        Assert.Equal(0f, Step(Settings.CharactersEnabled));
    }
}
