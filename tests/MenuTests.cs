/*
 * Opens the settings window with F8 on a fresh Host for each test; xUnit constructs the class per
 * test and disposes it afterwards. The helpers find the window's parts by object name inside the
 * canvas "LeanHeimMenu" and read only active rows, so they reflect the current tab. The tests
 * check tabs, section headers, rows, value formatting, snapping, greying, tooltips, reset and
 * scrolling. They also check pausing, input blocking and the cursor while the window is open, that
 * the cfg is written on close only when something changed, and that nothing opens or blocks when
 * the game's own menu is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace LeanHeim.Tests;

public class MenuTests : IDisposable
{
    readonly Host host = new();

    public void Dispose() => host.Dispose();

    static GameObject Window => UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None).Single(c => c.name == "LeanHeimMenu").gameObject;
    static Button[] Tabs => Window.GetComponentsInChildren<Button>().Where(b => b.transform.parent.name == "Tabs").ToArray();
    static Button Bottom(string text) => Window.GetComponentsInChildren<Button>().Single(b => Text(b.gameObject).StartsWith(text));
    static RectTransform Content => Window.GetComponentsInChildren<RectTransform>().Single(t => t.name == "Content");
    static string Tooltip => Window.GetComponentsInChildren<TMP_Text>().Single(t => t.name == "Tooltip").text;
    /// <summary>
    /// Without a name, the first text found is used: a header's title or a button's caption.
    /// </summary>
    static string Text(GameObject row, string name = null) => row.GetComponentsInChildren<TMP_Text>().First(t => name == null || t.name == name).text;
    /// <summary>
    /// Inactive children are skipped, so Headers and Row see only what the current tab shows.
    /// </summary>
    static IEnumerable<GameObject> Children => Enumerable.Range(0, Content.childCount).Select(i => Content.GetChild(i).gameObject).Where(g => g.activeSelf);
    /// <summary>
    /// Cuts the title out of its rich-text markup, so "&lt;b&gt;Lights&lt;/b&gt;" gives "Lights".
    /// </summary>
    static string[] Headers => Children.Where(g => g.name == "Header").Select(g => Text(g).Split('>')[1].Split('<')[0]).ToArray();

    /// <summary>The row of that label under that section's header.</summary>
    static GameObject Row(string section, string label) => Children
        .SkipWhile(g => g.name != "Header" || !Text(g).Contains(">" + section + "<")).Skip(1).TakeWhile(g => g.name == "Row")
        .First(g => Text(g, "Label").StartsWith(label));

    [Fact]
    public void MenuKeyOpensTheWindowBuiltFromTheGamesUiWithARowPerOption()
    {
        host.Press(KeyCode.F8);

        Assert.True(SettingsMenu.IsOpen);
        Assert.Equal(1, host.Count("Menu: built from the game's own UI."));
        // The tabs follow the Category order, and the first one opens by default with its four
        // sections.
        Assert.Equal(new[] { "Performance", "Memory", "Graphics", "Diagnostics" }, Tabs.Select(b => Text(b.gameObject)));
        Assert.Equal(new[] { "Characters", "Buildings", "Engine", "World streaming" }, Headers);
        // The 14 rows are all the options of the four Performance sections.
        Assert.Equal(14, Children.Count(g => g.name == "Row"));
        // Values carry their units, so the tilt default reads "60 m".
        Assert.Equal("60 m", Text(Row("Characters", "Slope Tilt Max Distance"), "Value"));
        Assert.NotNull(Row("Characters", "Visual Updates Once Per Frame").GetComponentInChildren<Toggle>());

        Tabs[2].onClick.Invoke();
        Assert.Equal(new[] { "Weather", "Lights", "Rendering", "Low-end GPU" }, Headers);
        Assert.Equal("60%", Text(Row("Weather", "Particle Density"), "Value"));
        Assert.Equal("Off", Text(Row("Rendering", "Small Object Cull Distance"), "Value"));
        GameObject textures = Row("Low-end GPU", "Texture Quality Reduction");
        Assert.Equal(4, textures.GetComponentsInChildren<Toggle>().Length);
        // A choice entry gets one toggle per option; Skip(1) passes over the label, leaving the
        // four captions.
        Assert.Equal(new[] { "Full", "1/2", "1/4", "1/8" }, textures.GetComponentsInChildren<TMP_Text>().Skip(1).Select(t => t.text));

        Tabs[3].onClick.Invoke();
        // Settings that need a restart show "(restart)" after their label.
        Assert.StartsWith("Enabled  (restart)", Text(Row("Profiler", "Enabled"), "Label"));
    }

    [Fact]
    public void ControlsSetTheirEntriesMarkChangesGreyOffSectionsShowTipsAndResetTheTab()
    {
        host.Press(KeyCode.F8);
        GameObject tilt = Row("Characters", "Slope Tilt Max Distance");
        Slider slider = tilt.GetComponentInChildren<Slider>();

        // 123 snaps to the 10-unit step and is stored as 120; after a frame, the shown value and
        // the "(changed)" mark follow.
        slider.value = 123f;
        Row("Characters", "Visual Updates Once Per Frame").GetComponentInChildren<Toggle>().isOn = false;
        host.Frames(1);
        Assert.Equal(120f, Settings.TiltMaxDistance.Value);
        Assert.False(Settings.VisualOncePerFrame.Value);
        Assert.Equal("120 m", Text(tilt, "Value"));
        Assert.Contains("(changed)", Text(tilt, "Label"));

        Toggle master = Row("Characters", "Enabled").GetComponentInChildren<Toggle>();
        // Turning the section master off greys the section's other rows and lowers their label
        // alpha, while the master itself stays usable.
        master.isOn = false;
        host.Frames(1);
        Assert.False(Settings.CharactersEnabled.Value);
        Assert.False(slider.interactable);
        Assert.True(tilt.GetComponentsInChildren<TMP_Text>().Single(t => t.name == "Label").color.a < 1f);
        Assert.True(master.interactable);

        // Hovering a row fills the tooltip with the entry's description, its bounds with the
        // minimum shown as "Off", and the recommended value.
        tilt.GetComponent<IPointerEnterHandler>().OnPointerEnter(new PointerEventData());
        Assert.Contains(Settings.TiltMaxDistance.Description.Description, Tooltip);
        Assert.Contains("Min (Off):", Tooltip);
        Assert.Contains("Max (300 m):", Tooltip);
        Assert.Contains("Recommended: 60 m", Tooltip);

        // Reset returns every entry on the open tab, booleans included, to its recommended value.
        Bottom("Reset tab to recommended").onClick.Invoke();
        Assert.Equal(60f, Settings.TiltMaxDistance.Value);
        Assert.True(Settings.VisualOncePerFrame.Value);
        Assert.True(Settings.CharactersEnabled.Value);

        Tabs[2].onClick.Invoke();
        // Picking the third toggle stores 2 at once, without waiting for a frame.
        Row("Low-end GPU", "Texture Quality Reduction").GetComponentsInChildren<Toggle>()[2].isOn = true;
        Assert.Equal(2, Settings.TextureMipmapLimit.Value);
        host.Frames(1);
        Assert.False(Row("Weather", "Particle Density").GetComponentInChildren<Slider>().interactable);

        Tabs[3].onClick.Invoke();
        host.Frames(1);
        // The Profiler switch is off, yet its Report Interval slider stays usable, unlike the
        // Characters rows above.
        Assert.False(Settings.ProfilerEnabled.Value);
        Assert.True(Row("Profiler", "Report Interval Seconds").GetComponentInChildren<Slider>().interactable);
    }

    [Fact]
    public void SlidersSnapToTheirStepStayInRangeAndShowTheirValues()
    {
        host.Press(KeyCode.F8);
        Slider pieces = Row("Buildings", "Pieces Per Frame").GetComponentInChildren<Slider>();
        // Slider writes apply at once: 1234 snaps to the 500 step, giving 1000.
        pieces.value = 1234f;
        Assert.Equal(1000, Settings.CoverPassPiecesPerFrame.Value);

        Tabs[1].onClick.Invoke();
        GameObject slice = Row("Memory", "Incremental Gc Time Slice Ms");
        // Each case is the raw slider value, the stored value and the shown text: 2.37 rounds to
        // 2.5, zero shows "Game", and 50 is clamped to 10.
        foreach ((float set, float stored, string shown) in new[] { (2.37f, 2.5f, "2.5 ms"), (0f, 0f, "Game"), (50f, 10f, "10 ms") })
        {
            slice.GetComponentInChildren<Slider>().value = set;
            Assert.Equal(stored, Settings.GcTimeSliceMs.Value);
            Assert.Equal(shown, Text(slice, "Value"));
        }

        Tabs[2].onClick.Invoke();
        GameObject density = Row("Weather", "Particle Density");
        // 0.63 snaps to the 0.05 step as 0.65 and is shown as a percentage.
        density.GetComponentInChildren<Slider>().value = 0.63f;
        Assert.Equal(0.65f, Settings.WeatherDensity.Value, 4);
        Assert.Equal("65%", Text(density, "Value"));
    }

    [Fact]
    public void WhileOpenTheGameIsPausedAndItsInputBlockedAndTheCfgIsWrittenOnClose()
    {
        string before = File.ReadAllText(Host.CfgPath);
        Player player = Player.m_localPlayer;
        host.Press(KeyCode.F8);

        // Opening the window pauses the game and cuts both player and controller input.
        Assert.True(Game.IsPaused());
        Assert.False(player.TakeInput());
        Assert.False(player.GetComponent<PlayerController>().TakeInput());
        // While the window is open, mouse movement and the wheel read as zero, and the cursor is
        // freed and visible.
        Input.mousePosition = new Vector3(300f, 200f, 0f);
        host.Frames(1);
        Assert.Equal(Vector2.zero, ZInput.GetMouseDelta());
        Input.mouseScrollDelta = new Vector2(0f, 1f);
        Assert.Equal(0f, ZInput.GetMouseScrollWheel());
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Assert.True(Cursor.visible);
        // Changes made while the window is open leave the cfg file untouched until it closes.
        Row("Characters", "Slope Tilt Max Distance").GetComponentInChildren<Slider>().value = 90f;
        Assert.Equal(before, File.ReadAllText(Host.CfgPath));

        host.Press(KeyCode.F8);
        Assert.False(SettingsMenu.IsOpen);
        Assert.False(Game.IsPaused());
        Assert.Contains("SlopeTiltMaxDistance = 90", File.ReadAllText(Host.CfgPath));
        Assert.True(player.TakeInput());
        // After closing, a move from 300 to 310 reads as a (10, 0) delta, and the cursor locks
        // again.
        Input.mousePosition = new Vector3(310f, 200f, 0f);
        host.Frames(1);
        Assert.Equal(new Vector2(10f, 0f), ZInput.GetMouseDelta());
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);

        // With the cfg deleted and the game already paused, opening and closing without changes
        // writes no cfg and leaves the pause in place.
        File.Delete(Host.CfgPath);
        Game.Pause();
        host.Press(KeyCode.F8);
        host.Press(KeyCode.F8);
        Assert.False(File.Exists(Host.CfgPath));
        Assert.True(Game.IsPaused());
    }

    [Fact]
    public void CloseButtonEscapeAndTheMenuKeyCloseItAndItReopensOnTheLastTab()
    {
        host.Press(KeyCode.F8);
        Tabs[1].onClick.Invoke();
        // Escape closes the window without also opening the game's menu.
        host.Press(KeyCode.Escape);
        Assert.False(SettingsMenu.IsOpen);
        Assert.False(Menu.IsVisible());

        // A value changed outside the menu shows on reopen, and the window returns on the Memory
        // tab chosen last.
        Settings.DeferMaxMinutes.Value = 30f;
        host.Press(KeyCode.F8);
        Assert.Equal(new[] { "Memory" }, Headers);
        Assert.Equal("30 min", Text(Row("Memory", "Defer Max Minutes"), "Value"));
        Bottom("Close (F8 / Esc)").onClick.Invoke();
        Assert.False(SettingsMenu.IsOpen);

        // With the window closed, Escape reaches the game's menu again.
        host.Press(KeyCode.Escape);
        Assert.True(Menu.IsVisible());
    }

    [Fact]
    public void TheListScrollsByKeysAndByTheWheelOverIt()
    {
        host.Press(KeyCode.F8);
        Tabs[2].onClick.Invoke();
        RectTransform content = Content, viewport = (RectTransform)content.parent;
        // max is the furthest scroll, content height minus viewport height, and a page is 90% of
        // the viewport.
        float max = content.rect.height - viewport.rect.height, page = viewport.rect.height * 0.9f;
        Assert.True(max > page);

        // End, Home and PageDown move the list to max, to zero and down one page.
        host.Press(KeyCode.End);
        Assert.Equal(max, content.anchoredPosition.y, 3);
        host.Press(KeyCode.Home);
        Assert.Equal(0f, content.anchoredPosition.y);
        host.Press(KeyCode.PageDown);
        Assert.Equal(page, content.anchoredPosition.y, 3);

        var corners = new Vector3[4];
        ((RectTransform)viewport.parent).GetWorldCorners(corners);
        Input.mousePosition = (corners[0] + corners[2]) * 0.5f;
        // A wheel delta of -120 over the window scrolls down by a further 44 units.
        Input.mouseScrollDelta = new Vector2(0f, -120f);
        host.Frames(1);
        Assert.Equal(page + 44f, content.anchoredPosition.y, 3);
        // Just outside the bottom-left corner the wheel is ignored, and the position holds.
        Input.mousePosition = corners[0] - new Vector3(5f, 5f, 0f);
        Input.mouseScrollDelta = new Vector2(0f, -1f);
        host.Frames(1);
        Assert.Equal(page + 44f, content.anchoredPosition.y, 3);
    }

    [Fact]
    public void WithoutTheGamesMenuTheWindowStaysClosedAndNothingIsBlocked()
    {
        // With the game's menu destroyed, building the window fails and is logged, and pause,
        // input and cursor stay as they were.
        UnityEngine.Object.DestroyImmediate(Menu.instance.gameObject);
        host.Press(KeyCode.F8);

        Assert.Equal(1, host.Count("Menu: could not build the settings window from the game's UI"));
        Assert.False(SettingsMenu.IsOpen);
        Assert.False(Game.IsPaused());
        Assert.True(Player.m_localPlayer.TakeInput());
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
    }
}
