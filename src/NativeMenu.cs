/*
 * Builds and runs an in-game settings window out of clones of the game's own UI objects. TryOpen
 * builds the window once: Build collects template controls from the main menu and its settings
 * prefab, and BuildFromSettings clones the settings window, strips its rows and lays out a hint
 * line, a scrolling list and a tooltip bar. SelectTab then fills the list from Settings.Options
 * for one category. Every control registers a refresher that Tick runs each frame, so the controls
 * mirror the config and grey out when their section is off. All state is static, so Build must
 * succeed before SelectTab, Tick or any row builder touches the panel fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LeanHeim
{
    // Draws the settings window by reusing the game's OWN UI. The game's Settings window is
    // instantiated and re-parented under our own canvas, so its font, palette, buttons,
    // toggles and sliders are the game's own. Its rows are replaced by ours.
    //
    // This is a plain static class, not a MonoBehaviour. Tick() has to be called by its owner.
    //
    // If the game layout cannot be found, TryOpen() returns false and the caller
    // falls back to its own behaviour.
    internal static class NativeMenu
    {
        /// <summary>
        /// Template objects chosen in Build. Every toggle, slider and scrollbar in the menu is
        /// cloned from them later. Build requires the button, text, toggle and slider to be found;
        /// the scrollbar template may stay null.
        /// </summary>
        private static Button _buttonT;
        private static Toggle _toggleT;
        private static Slider _sliderT;
        private static Scrollbar _scrollbarT;
        private static TMP_Text _textT;
        /// <summary>
        /// Text whose font, material, style and size NewText copies for every label. It is the
        /// toggle template's label when there is one, otherwise _textT.
        /// </summary>
        private static TMP_Text _bodyT;

        /// <summary>
        /// Canvas object that holds the whole menu. It stays null until Build creates it. Unity's
        /// null check also reads true once the object is destroyed, and TryOpen then rebuilds.
        /// </summary>
        private static GameObject _root;
        /// <summary>
        /// Set in BuildFromSettings and read by ScrollInput and SelectTab. The content's anchored y
        /// of 0 is the top of the list.
        /// </summary>
        private static RectTransform _content;
        private static ScrollRect _scroll;
        /// <summary>
        /// The viewport's right offset of -24 leaves this 18-unit bar plus a 6-unit gap between the
        /// bar and the rows.
        /// </summary>
        private const float ScrollbarW = 18f;
        /// <summary>
        /// Content units moved per wheel notch, after ScrollInput has turned the raw delta into a
        /// value between -1 and 1.
        /// </summary>
        private const float WheelStep = 44f;

        // Size of a radio button cloned from the game's toggle.
        private const float RadioSize = 32f;

        /// <summary>
        /// Static, so the first nonzero wheel delta is logged once for as long as the process runs.
        /// </summary>
        private static bool _wheelLogged;
        /// <summary>
        /// The coloured one-line description shown above the list. SelectTab rewrites it for each
        /// tab.
        /// </summary>
        private static TMP_Text _hint;

        // Every tab, in order, and the colours used to tell them apart.
        private static readonly string[] TabNames = { "Performance", "Memory", "Graphics", "Diagnostics" };
        /// <summary>
        /// Kept parallel to TabNames, TabColors and TabHints. _tab indexes all four arrays, so they
        /// must keep the same length and order. BuildFromSettings also needs at least
        /// TabNames.Length sibling buttons in the game window.
        /// </summary>
        private static readonly Category[] TabCategories =
        {
            Category.Performance, Category.Memory, Category.Graphics, Category.Diagnostics
        };
        /// <summary>
        /// Hex RGB without the '#', inserted into TMP rich-text color tags for the hint and the
        /// section headers.
        /// </summary>
        private static readonly string[] TabColors = { "73D973", "73B3FF", "FFB34D", "BFBFBF" };
        private static readonly string[] TabHints =
        {
            "Same game, less CPU work. No change to how the game looks or plays.",
            "Controls when the game frees memory, so the pauses happen on loading screens.",
            "These change how the game LOOKS. All are off by default. Try one at a time.",
            "Logging and profiling tools. They write to BepInEx/LogOutput.log."
        };

        /// <summary>
        /// Index of the tab last shown. It survives Hide, so the next TryOpen reopens the same tab.
        /// </summary>
        private static int _tab;
        /// <summary>
        /// _failed is sticky: after any failed or throwing build, every later TryOpen returns false
        /// without trying again.
        /// </summary>
        private static bool _built;
        private static bool _failed;
        /// <summary>
        /// Default label colour. Build replaces it with the body template's colour when that colour
        /// is nearly opaque.
        /// </summary>
        private static Color _textColor = new Color(0.93f, 0.86f, 0.72f, 1f);
        /// <summary>
        /// Replaced by the first tab label's colour when the tabs are wired. SelectTab paints
        /// unselected tabs with it and the selected tab with Gold.
        /// </summary>
        private static Color _tabNormalColor = new Color(0.93f, 0.86f, 0.72f, 1f);
        private static readonly Color Gold = new Color(1f, 0.72f, 0.36f);
        /// <summary>
        /// Filled in tab order in BuildFromSettings, so index i is the button for TabNames[i].
        /// </summary>
        private static readonly List<Button> TabButtons = new List<Button>();

        // Every control registers a refresher here. Tick() runs them so sliders, radios and
        // toggles always show what the config says, and a section's rows go grey when its
        // own switch is off. Refreshers compare before writing, so nothing is repainted
        // unless a value has actually changed.
        private static readonly List<Action> Refreshers = new List<Action>();

        // Each row is <label><control><value>; these are their flexible width shares.
        private const float LabelFlex = 40f;
        /// <summary>
        /// The shares add up to 100 in a slider row: label 40, slider 46, value 14. Radio rows use
        /// the same 40-share label with a 60-share table, so labels line up across both kinds of
        /// row.
        /// </summary>
        private const float SliderFlex = 46f;
        private const float ValueFlex = 14f;
        /// <summary>
        /// Label colour that RowState uses while a row's section switch is off.
        /// </summary>
        private static readonly Color DimText = new Color(0.6f, 0.55f, 0.48f, 0.7f);
        /// <summary>
        /// Appended by RowState.Refresh to a label whose config value differs from its default.
        /// </summary>
        private const string ChangedMark = "  <size=70%><color=#BFBFBF>(changed)</color></size>";

        // Hover text is shown BELOW the list in a bar that is always there, so the rows
        // above it keep the same height whether or not the text wraps.
        private static TMP_Text _tooltip;

        /// <summary>
        /// Returns true once the menu is visible. The first call, or any call after the canvas
        /// object was destroyed, builds the menu. A failed build destroys the partial canvas and
        /// sets _failed, so every later call returns false at once. Each successful call re-selects
        /// the current tab, which rebuilds that tab's rows from the current config.
        /// </summary>
        internal static bool TryOpen()
        {
            if (_failed)
            {
                return false;
            }
            try
            {
                // _root == null also covers the canvas being destroyed after a successful build,
                // so the menu is built again.
                if (!_built || _root == null)
                {
                    if (!Build())
                    {
                        // The partial canvas is destroyed here so that a half-built menu is never
                        // shown.
                        _failed = true;
                        if (_root != null)
                        {
                            UnityEngine.Object.Destroy(_root);
                        }
                        return false;
                    }
                    _built = true;
                }
                _root.SetActive(true);
                // Rebuilds the rows and refreshers of the remembered tab, even if they already
                // exist.
                SelectTab(_tab);
                return true;
            }
            catch (Exception e)
            {
                // Any exception, from Build or from SelectTab, turns the menu off for the rest of
                // the session in the same way as a failed build.
                Plugin.Log.LogWarning("Menu: game UI could not be used. " + e);
                _failed = true;
                if (_root != null)
                {
                    UnityEngine.Object.Destroy(_root);
                }
                return false;
            }
        }

        /// <summary>
        /// Only deactivates the canvas. Rows, refreshers and the scroll position stay in place
        /// until the next TryOpen rebuilds the tab.
        /// </summary>
        internal static void Hide()
        {
            if (_root != null)
            {
                _root.SetActive(false);
            }
        }

        /// <summary>
        /// Must be called every frame by the owner while the menu is open. It does nothing before
        /// the menu is built or while it is hidden. Refreshers run first, so changes made to the
        /// config elsewhere show up, and then wheel and key scrolling is applied.
        /// </summary>
        internal static void Tick()
        {
            if (_root == null || !_root.activeSelf)
            {
                return;
            }
            foreach (var refresh in Refreshers)
            {
                refresh();
            }
            ScrollInput();
        }

        // The rows sit in a ScrollRect whose own wheel handling is switched off; the mouse
        // wheel and Home/End/PageUp/PageDown move the content here instead.
        private static void ScrollInput()
        {
            // Guards calls that arrive before BuildFromSettings has created the list.
            if (_scroll == null || _content == null)
            {
                return;
            }
            RectTransform viewport = _scroll.viewport;
            // The scroll range is the content's overflow. For example, 900 units of rows in a
            // 600-unit viewport give max = 300. A list that fits, with at most 1 unit of overflow,
            // ignores wheel and keys.
            float max = _content.rect.height - viewport.rect.height;
            if (max <= 1f)
            {
                return;
            }
            BepInEx.IInputSystem input = BepInEx.UnityInput.Current;
            // y grows as the content moves up. 0 shows the first row and max shows the last.
            float y = _content.anchoredPosition.y;

            // Input systems report a wheel notch either as about 1 or as about 120.
            // Both are turned into one step.
            float wheel = input.mouseScrollDelta.y;
            if (wheel != 0f && !_wheelLogged)
            {
                _wheelLogged = true;
                // The input wrapper's type name is logged with the raw delta, so the scale that
                // wheel devices report can be read from the log.
                Plugin.Log.LogInfo($"Menu: mouse wheel reports {wheel} per step ({input.GetType().Name}).");
            }
            // A delta of 120 becomes 1 and -240 becomes -2, which the clamp on the next line turns
            // into -1. Small deltas such as 0.5 stay fractional and move 22 units.
            if (Mathf.Abs(wheel) >= 30f) { wheel /= 120f; }
            wheel = Mathf.Clamp(wheel, -1f, 1f);
            // The wheel scrolls only while the pointer is over the list's rectangle. A
            // screen-space overlay canvas needs no camera for this test.
            if (wheel != 0f &&
                RectTransformUtility.RectangleContainsScreenPoint(
                    (RectTransform)_scroll.transform, input.mousePosition))
            {
                // A positive wheel delta lowers y, which brings earlier rows into view.
                y -= wheel * WheelStep;
            }

            // One page is 90% of the viewport, so a little of the previous page stays visible
            // after PageUp or PageDown.
            float page = viewport.rect.height * 0.9f;
            // Only one navigation key is handled per frame, in the order Home, End, PageUp,
            // PageDown.
            if (input.GetKeyDown(KeyCode.Home)) { y = 0f; }
            else if (input.GetKeyDown(KeyCode.End)) { y = max; }
            else if (input.GetKeyDown(KeyCode.PageUp)) { y -= page; }
            else if (input.GetKeyDown(KeyCode.PageDown)) { y += page; }

            y = Mathf.Clamp(y, 0f, max);
            // No change means no write, so ScrollRect is not touched every frame.
            if (Mathf.Abs(y - _content.anchoredPosition.y) < 0.01f)
            {
                return;
            }
            // Clears any velocity so the ScrollRect cannot carry on moving after the jump.
            _scroll.StopMovement();
            _content.anchoredPosition = new Vector2(_content.anchoredPosition.x, y);
        }

        // Finds the game's UI templates on the main menu and in its settings prefab,
        // then builds our canvas and panel.
        private static bool Build()
        {
            // Without a Menu instance there are no templates, and TryOpen reports failure.
            Menu menu = Menu.instance;
            if (menu == null)
            {
                return false;
            }

            // The settings button is preferred and the continue button is the fallback. A null
            // result fails the template check below.
            _buttonT = menu.m_settingsButton != null ? menu.m_settingsButton : menu.m_continueButton;
            // The text template is the last-save text when present, otherwise the first text
            // inside the chosen button, including inactive children.
            _textT = menu.lastSaveText != null
                ? menu.lastSaveText
                : _buttonT != null ? _buttonT.GetComponentInChildren<TMP_Text>(true) : null;

            // Read only here and instantiated in BuildFromSettings. Without it the toggle and
            // slider stay null and the template check fails.
            GameObject prefab = menu.m_settingsPrefab; // READ ONLY. Never assigned.
            if (prefab != null)
            {
                // The first toggle that has a text child is used, searching inactive objects too.
                foreach (Toggle t in prefab.GetComponentsInChildren<Toggle>(true))
                {
                    if (t.GetComponentInChildren<TMP_Text>(true) != null)
                    {
                        _toggleT = t;
                        break;
                    }
                }
                // Prefer a slider that has a handle.
                foreach (Slider s in prefab.GetComponentsInChildren<Slider>(true))
                {
                    // The first slider is taken, and it is replaced only while it lacks a handle
                    // and a later one has one. The result is the first slider with a handle, or
                    // the first slider if none has one.
                    if (_sliderT == null || _sliderT.handleRect == null && s.handleRect != null)
                    {
                        _sliderT = s;
                    }
                }
                if (_sliderT != null)
                {
                    // Diagnostic only: logs each part of the chosen slider with its size, sprite
                    // and role. Nothing here affects the build.
                    foreach (Transform part in _sliderT.GetComponentsInChildren<Transform>(true))
                    {
                        Image im = part.GetComponent<Image>();
                        Plugin.Log.LogInfo(
                            $"Menu: slider part '{part.name}' size={((RectTransform)part).rect.size}" +
                            (im != null && im.sprite != null ? $" sprite '{im.sprite.name}'" : "") +
                            (part == _sliderT.handleRect ? " [handle]" : "") +
                            (part == _sliderT.fillRect ? " [fill]" : "") +
                            (part.GetComponent<TMP_Text>() != null ? " [text]" : ""));
                    }
                }
                // The first scrollbar with a handle is taken. After that, any later vertical one
                // with a handle replaces it, so the last vertical scrollbar wins, otherwise the
                // first one with a handle.
                foreach (Scrollbar sb in prefab.GetComponentsInChildren<Scrollbar>(true))
                {
                    // Prefer a vertical scrollbar for the vertical list.
                    if (sb.handleRect != null &&
                        (_scrollbarT == null || sb.direction == Scrollbar.Direction.BottomToTop ||
                                                sb.direction == Scrollbar.Direction.TopToBottom))
                    {
                        _scrollbarT = sb;
                    }
                }
                Plugin.Log.LogInfo("Menu: game scrollbar template " +
                                   (_scrollbarT != null ? "found" : "not found, using a built-in one") + ".");
            }

            // The scrollbar is optional because MakeScrollbar has a built-in fallback. These four
            // templates are required.
            if (_buttonT == null || _textT == null || _toggleT == null || _sliderT == null)
            {
                Plugin.Log.LogWarning("Menu: game UI templates missing (button " + (_buttonT != null) +
                                      ", text " + (_textT != null) + ", toggle " + (_toggleT != null) +
                                      ", slider " + (_sliderT != null) + ").");
                return false;
            }
            // The toggle's label is preferred for body text because row labels sit beside cloned
            // toggles.
            _bodyT = _toggleT.GetComponentInChildren<TMP_Text>(true) ?? _textT;

            // DontDestroyOnLoad keeps the menu across scene loads, so one build serves the whole
            // session unless it fails.
            _root = new GameObject("LeanHeimMenu", typeof(RectTransform));
            UnityEngine.Object.DontDestroyOnLoad(_root);
            Canvas canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A sorting order of 5000 draws this overlay above overlay canvases with a lower
            // sorting order.
            canvas.sortingOrder = 5000;
            CanvasScaler sc = _root.AddComponent<CanvasScaler>();
            // All sizes in this class are in 1920x1080 reference units. On a 3840x2160 screen
            // everything is drawn twice as large. The 0.5 match blends width and height scaling
            // for other aspect ratios.
            sc.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            sc.referenceResolution = new Vector2(1920f, 1080f);
            sc.matchWidthOrHeight = 0.5f;
            // Without a raycaster on this canvas no button, toggle, slider or hover handler would
            // receive pointer events.
            _root.AddComponent<GraphicRaycaster>();

            // Any failure here returns false, and TryOpen destroys _root with everything built so
            // far.
            if (prefab == null || !BuildFromSettings(prefab))
            {
                return false;
            }
            // The template colour is taken only when alpha is above 0.9. The hint and tooltip were
            // created inside BuildFromSettings with the previous colour, while rows built later by
            // SelectTab use this one.
            if (_bodyT.color.a > 0.9f)
            {
                _textColor = _bodyT.color;
            }
            Plugin.Log.LogInfo("Menu: built from the game's own UI.");
            return true;
        }

        // Instantiates the game's Settings window as-is, deletes every game row inside it
        // except the tab row and two bottom buttons, and builds our four tabs in their place.
        // The window's own chrome wraps the new content.
        private static bool BuildFromSettings(GameObject prefab)
        {
            // Instantiate under an inactive holder, then move it under our canvas.
            GameObject hold = new GameObject("LeanHeimHold");
            // Instantiating under an inactive holder keeps the clone inactive, so none of its
            // scripts wake before Sanitize has removed the non-UI ones.
            hold.SetActive(false);
            GameObject panel = UnityEngine.Object.Instantiate(prefab, hold.transform, false);
            panel.name = "Panel";
            Sanitize(panel);
            // worldPositionStays false keeps the prefab's local layout values under the new
            // canvas. The holder is destroyed only after the panel has left it.
            panel.transform.SetParent(_root.transform, false);
            UnityEngine.Object.Destroy(hold);
            panel.SetActive(true);

            RectTransform panelRt = (RectTransform)panel.transform;

            // Force the game's own layout NOW, so positions are real before we measure them.
            Canvas.ForceUpdateCanvases();
            // The positions of tabs and bottom buttons are read in world space below, so the
            // layout must be up to date first.
            LayoutRebuilder.ForceRebuildLayoutImmediate(panelRt);

            // Diagnostic only: logs every object up to three levels below the panel, plus every
            // button, with activity, size and sprite.
            foreach (Transform t in panel.GetComponentsInChildren<Transform>(true))
            {
                int depth = 0;
                // Depth counts the parents up to the panel, so the panel itself is 0 and its
                // direct children are 1.
                for (Transform p = t; p != panel.transform; p = p.parent) { depth++; }
                Image im = t.GetComponent<Image>();
                RectTransform r = t as RectTransform;
                if (depth <= 3 || t.GetComponent<Button>() != null)
                {
                    Plugin.Log.LogInfo(
                        $"Menu: settings part {new string(' ', depth)}'{t.name}' active={t.gameObject.activeInHierarchy} size={(r != null ? r.rect.size.ToString() : "-")}" +
                        (im != null && im.sprite != null ? $" sprite '{im.sprite.name}'" : "") +
                        (t.GetComponent<Button>() != null ? " [button]" : ""));
                }
            }

            // 1. The tab row is the largest group of sibling buttons; the two lowest
            //    of the other buttons become our bottom buttons.
            List<Button> all = new List<Button>();
            // Only active buttons are collected, so buttons the prefab keeps hidden never become
            // tabs or bottom buttons.
            foreach (Button b in panel.GetComponentsInChildren<Button>(false))
            {
                all.Add(b);
            }
            Transform grp = null;
            int grpN = 0;
            // Counts buttons per parent. The parent with the most buttons becomes the tab row, and
            // on a tie the first parent to reach the count wins. For example, a row of 5 tab
            // buttons beats a bar of 2.
            var groups = new Dictionary<Transform, int>();
            foreach (Button b in all)
            {
                groups.TryGetValue(b.transform.parent, out int n);
                groups[b.transform.parent] = ++n;
                if (n > grpN)
                {
                    grpN = n;
                    grp = b.transform.parent;
                }
            }
            // At least one game button per tab is needed, because the tabs are reused game buttons
            // rather than new ones.
            if (grp == null || grpN < TabNames.Length)
            {
                Plugin.Log.LogWarning($"Menu: could not find the tab buttons in the game settings window (largest group: {grpN}).");
                return false;
            }
            List<Button> tabBtns = new List<Button>();
            foreach (Button b in all)
            {
                if (b.transform.parent == grp)
                {
                    tabBtns.Add(b);
                }
            }
            // Sorted by sibling index, so the first four keep their order and any extras are
            // removed from the end.
            tabBtns.Sort((a, b) => a.transform.GetSiblingIndex().CompareTo(b.transform.GetSiblingIndex()));

            List<Button> off = new List<Button>();
            foreach (Button b in all)
            {
                if (b.transform.parent != grp)
                {
                    off.Add(b);
                }
            }
            // World y ascending, so off[0] and off[1] are the two lowest buttons outside the tab
            // row.
            off.Sort((a, b) => a.transform.position.y.CompareTo(b.transform.position.y));
            if (off.Count < 2)
            {
                Plugin.Log.LogWarning("Menu: could not find the bottom buttons in the game settings window.");
                return false;
            }
            var bottom = new List<Button> { off[0], off[1] };
            // After sorting by x, bottom[0] is the left button (reset) and bottom[1] the right one
            // (close).
            bottom.Sort((a, b) => a.transform.position.x.CompareTo(b.transform.position.x));

            var keep = new HashSet<Transform>();

            // True if t or any ancestor below the panel is kept, so the labels and images inside
            // kept buttons survive the sweeps below.
            bool InKept(Transform t)
            {
                for (; t != null && t != panel.transform; t = t.parent)
                {
                    if (keep.Contains(t)) { return true; }
                }
                return false;
            }

            foreach (Button b in tabBtns) { keep.Add(b.transform); }
            foreach (Button b in bottom) { keep.Add(b.transform); }

            // 2. The header: the highest remaining text becomes "LeanHeim 0.8.2".
            TMP_Text header = null;
            // The highest text outside the kept buttons becomes the header, including inactive
            // texts. It is the only such text that survives the sweep in step 3.
            foreach (TMP_Text t in panel.GetComponentsInChildren<TMP_Text>(true))
            {
                if (InKept(t.transform)) { continue; }
                if (header == null || t.transform.position.y > header.transform.position.y)
                {
                    header = t;
                }
            }

            // 3. Everything else goes: every other control, every other text and every
            //    ScrollRect. Leftover images stop catching clicks.
            foreach (Selectable s in panel.GetComponentsInChildren<Selectable>(true))
            {
                // The whole game object goes, children included. DestroyImmediate removes it at
                // once, and the null check skips entries that were destroyed with an earlier
                // parent.
                if (s != null && !InKept(s.transform))
                {
                    UnityEngine.Object.DestroyImmediate(s.gameObject);
                }
            }
            foreach (TMP_Text t in panel.GetComponentsInChildren<TMP_Text>(true))
            {
                if (t != null && t != header && !InKept(t.transform))
                {
                    UnityEngine.Object.DestroyImmediate(t.gameObject);
                }
            }
            // Only the ScrollRect component is removed. Its viewport and images stay, and the
            // image sweeps below handle them.
            foreach (ScrollRect sr in panel.GetComponentsInChildren<ScrollRect>(true))
            {
                UnityEngine.Object.DestroyImmediate(sr);
            }
            foreach (Image im in panel.GetComponentsInChildren<Image>(true))
            {
                if (!InKept(im.transform))
                {
                    // Leftover images stay visible as chrome but no longer catch pointer events
                    // meant for our own rows.
                    im.raycastTarget = false;
                }
            }

            // A tab row with a layout group is left where the game put it; without one
            // the tabs are spread across the row's width below.
            bool hasLayout = grp.GetComponent<LayoutGroup>() != null;
            // Measured before any extra tab buttons are removed, so the span covers the game's
            // whole tab row.
            float tabL = float.MaxValue;
            float tabR = float.MinValue;
            Vector3[] corners = new Vector3[4];
            foreach (Button b in tabBtns)
            {
                ((RectTransform)b.transform).GetWorldCorners(corners);
                tabL = Mathf.Min(tabL, corners[0].x);
                tabR = Mathf.Max(tabR, corners[2].x);
            }

            // Keep exactly as many as there are tabs, and let the row lay them out.
            for (int i = tabBtns.Count - 1; i >= TabNames.Length; i--)
            {
                // Removes from the end. For example, 6 buttons lose indexes 5 and 4, leaving the
                // first four.
                UnityEngine.Object.DestroyImmediate(tabBtns[i].gameObject);
                tabBtns.RemoveAt(i);
            }
            // Re-lays out the row now that extras are gone. With a layout group, the remaining
            // four take the freed space according to the group's settings.
            LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)grp);
            // Texts still holding a game localization key ("$...") that are not a button
            // label are removed.
            var labelled = new HashSet<TMP_Text>();
            foreach (Button b in tabBtns)
            {
                TMP_Text tt = b.GetComponentInChildren<TMP_Text>(true);
                if (tt != null) { labelled.Add(tt); }
            }
            foreach (Button b in bottom)
            {
                TMP_Text bt = b.GetComponentInChildren<TMP_Text>(true);
                if (bt != null) { labelled.Add(bt); }
            }
            // Checks inactive texts too. Tab and bottom-button labels are spared because their
            // text is replaced in steps 4 and 5.
            foreach (TMP_Text t in panel.GetComponentsInChildren<TMP_Text>(true))
            {
                if (t != null && !labelled.Contains(t) && t.text != null && t.text.StartsWith("$"))
                {
                    UnityEngine.Object.DestroyImmediate(t.gameObject);
                }
            }
            // Small leftover images that hold none of the kept objects or the header go.
            foreach (Image im in panel.GetComponentsInChildren<Image>(true))
            {
                // Kept buttons and their contents are skipped outright.
                if (im == null || InKept(im.transform)) { continue; }
                RectTransform r = (RectTransform)im.transform;
                // Anything wider than 600 or taller than 120 units is treated as window chrome and
                // left alone.
                if (r.rect.width > 600f || r.rect.height > 120f) { continue; }
                bool keepsOne = false;
                foreach (Transform k in keep)
                {
                    // IsChildOf is also true for the image's own transform, so an image that holds
                    // or is a kept object stays.
                    if (k != null && k.IsChildOf(im.transform)) { keepsOne = true; }
                }
                if (header != null && header.transform.IsChildOf(im.transform)) { keepsOne = true; }
                if (!keepsOne)
                {
                    UnityEngine.Object.DestroyImmediate(im.gameObject);
                }
            }
            if (!hasLayout)
            {
                // Lay the tabs out evenly across the row the settings buttons had.
                float slot = (tabR - tabL) / TabNames.Length;
                // For example, a row from x = 100 to 900 gives slot = 200 and centres at 200, 400,
                // 600 and 800. The world slot width is divided by the panel's lossy x scale to set
                // the width in local units.
                for (int i = 0; i < tabBtns.Count; i++)
                {
                    RectTransform r = (RectTransform)tabBtns[i].transform;
                    Vector3 wp = r.position;
                    wp.x = tabL + slot * (i + 0.5f);
                    r.position = wp;
                    r.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,
                        slot / panelRt.lossyScale.x);
                }
            }

            // 4. Tabs: our four, hooked up on the game's own buttons.
            TabButtons.Clear();
            for (int i = 0; i < tabBtns.Count; i++)
            {
                // A copy per iteration, so each listener captures its own index instead of the
                // shared loop variable.
                int idx = i;
                Button b = tabBtns[i];
                // A new event replaces every listener from the prefab, persistent ones included,
                // so the game's own tab logic no longer runs.
                b.onClick = new Button.ButtonClickedEvent();
                b.onClick.AddListener(() => { SelectTab(idx); });
                b.interactable = true;
                TMP_Text lab = b.GetComponentInChildren<TMP_Text>(true);
                if (lab != null)
                {
                    lab.text = TabNames[i];
                    if (i == 0)
                    {
                        // Read before any SelectTab recolours the labels, so it holds the game's
                        // own unselected colour.
                        _tabNormalColor = lab.color;
                    }
                }
                TabButtons.Add(b);
            }

            // 5. Action buttons: the left one resets the tab, the right one closes the menu.
            SetButton(bottom[0], "Reset tab to recommended", () => { ResetTab(); });
            SetButton(bottom[1], $"Close ({Settings.MenuKey.Value} / Esc)", () => { SettingsMenu.Close(); });

            // 6. Header text.
            if (header != null)
            {
                // Replaces whatever game text the header held.
                header.text = $"{Plugin.Name} {Plugin.Version}";
            }

            // 7. Working area in panel coordinates: between the tab row and the
            //    bottom buttons, inset from the sides.
            float tabBottom = float.MaxValue;
            // Measured again after the tabs may have been spread out. Corner 0 is bottom-left,
            // corner 1 top-left and corner 2 top-right.
            float buttonsTop = float.MinValue;
            tabL = float.MaxValue;
            tabR = float.MinValue;
            foreach (Button b in tabBtns)
            {
                ((RectTransform)b.transform).GetWorldCorners(corners);
                tabBottom = Mathf.Min(tabBottom, corners[0].y);
                tabL = Mathf.Min(tabL, corners[0].x);
                tabR = Mathf.Max(tabR, corners[2].x);
            }
            foreach (Button b in bottom)
            {
                ((RectTransform)b.transform).GetWorldCorners(corners);
                buttonsTop = Mathf.Max(buttonsTop, corners[1].y);
            }
            // Turns world points into panel-local coordinates, so the area runs from the tab row's
            // left and bottom to its right and the bottom buttons' top.
            Vector2 wLow = panelRt.InverseTransformPoint(new Vector3(tabL, tabBottom, 0f));
            Vector2 wHigh = panelRt.InverseTransformPoint(new Vector3(tabR, buttonsTop, 0f));
            float areaL = wLow.x + 30f;
            float areaR = wHigh.x - 30f;
            // The top is inset from the tab row's bottom by 14 units.
            float areaTop = wLow.y - 14f;
            float areaBot = wHigh.y + 10f;
            // Fails unless at least 300 x 300 units remain, and TryOpen then reports failure.
            if (areaR - areaL < 300f || areaTop - areaBot < 300f)
            {
                Plugin.Log.LogWarning($"Menu: free area in the settings window is too small ({areaR - areaL} x {areaTop - areaBot}).");
                return false;
            }

            // 8. Section hint, hover text bar and the scrolling settings.
            _hint = NewText("Hint", panel.transform, "", 22f, TextAlignmentOptions.Left);
            Place((RectTransform)_hint.transform, panelRt, areaL, areaR, areaTop - 34f, areaTop);

            // The list sits between the hint and the tooltip bar.
            GameObject scroll = NewUI("Scroll", panel.transform);
            // For example, with areaTop 300 and areaBot -300 the hint spans 266..300, the list
            // spans -172..260, and the tooltip bar spans -300..-176.
            Place((RectTransform)scroll.transform, panelRt, areaL, areaR, areaBot + 128f, areaTop - 34f - 6f);
            _scroll = scroll.AddComponent<ScrollRect>();

            GameObject vp = NewUI("Viewport", scroll.transform);
            Stretch((RectTransform)vp.transform);
            // RectMask2D clips rows to the viewport. The transparent image makes the empty
            // viewport a raycast target for dragging.
            vp.AddComponent<RectMask2D>();
            vp.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);

            GameObject cont = NewUI("Content", vp.transform);
            _content = (RectTransform)cont.transform;
            // Anchored to the top and stretched across the width with a top pivot, so
            // anchoredPosition.y is 0 at the top and grows as the list scrolls, matching
            // ScrollInput.
            _content.anchorMin = new Vector2(0f, 1f);
            _content.anchorMax = new Vector2(1f, 1f);
            _content.pivot = new Vector2(0.5f, 1f);
            _content.offsetMax = _content.offsetMin = Vector2.zero;
            var lg = cont.AddComponent<VerticalLayoutGroup>();
            lg.spacing = 4f;
            lg.padding = new RectOffset(6, 6, 4, 8);
            lg.childControlWidth = lg.childControlHeight = true;
            lg.childForceExpandWidth = true;
            lg.childForceExpandHeight = false;
            // The content takes the preferred height of its rows, which gives ScrollInput its
            // range.
            cont.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            _scroll.viewport = (RectTransform)vp.transform;
            _scroll.content = _content;
            _scroll.horizontal = false;
            _scroll.vertical = true;
            // Clamped keeps the content inside its range when it is dragged.
            _scroll.movementType = ScrollRect.MovementType.Clamped;
            _scroll.scrollSensitivity = 0f;            // we move the content ourselves, in ScrollInput
            _scroll.inertia = false;
            _scroll.elasticity = 0.05f;

            // The scrollbar sits on the right edge, inside the list area.
            GameObject bar = MakeScrollbar(scroll.transform);
            var barRt = (RectTransform)bar.transform;
            barRt.anchorMin = new Vector2(1f, 0f);
            barRt.anchorMax = new Vector2(1f, 1f);
            barRt.pivot = new Vector2(1f, 0.5f);
            barRt.sizeDelta = new Vector2(ScrollbarW, 0f);
            barRt.anchoredPosition = Vector2.zero;
            // The scrollbar is made to run bottom-to-top, the direction a vertical ScrollRect uses
            // for its normalized position.
            Scrollbar sb = bar.GetComponent<Scrollbar>();
            sb.direction = Scrollbar.Direction.BottomToTop;
            sb.interactable = true;
            ((RectTransform)vp.transform).offsetMax = new Vector2(-24f, 0f);
            // Assigned after MakeScrollbar has cleared the clone's own listeners, so the
            // ScrollRect's listener is the only one left.
            _scroll.verticalScrollbar = sb;
            // AutoHide hides the bar while all rows fit.
            _scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            _scroll.verticalScrollbarSpacing = 0f;

            // 9. Hover tooltip. Always visible; empty text leaves it blank.
            _tooltip = NewText("Tooltip", panel.transform, "", 22f, TextAlignmentOptions.TopLeft);
            // Fills the 128-unit strip under the list, less a 4-unit gap.
            Place((RectTransform)_tooltip.transform, panelRt, areaL, areaR, areaBot, areaBot + 128f - 4f);
            // Long tips shrink to fit the bar.
            _tooltip.fontSizeMax = _tooltip.fontSize * 0.85f;
            _tooltip.fontSizeMin = _tooltip.fontSize * 0.55f;
            _tooltip.enableAutoSizing = true;

            return true;
        }

        /// <summary>
        /// Reuses a kept game button: all its old listeners are dropped, it is forced interactable,
        /// and its first text, including inactive ones, is relabelled.
        /// </summary>
        private static void SetButton(Button b, string text, Action onClick)
        {
            b.onClick = new Button.ButtonClickedEvent();
            b.onClick.AddListener(() => { onClick(); });
            b.interactable = true;
            TMP_Text lab = b.GetComponentInChildren<TMP_Text>(true);
            if (lab != null)
            {
                lab.text = text;
            }
        }

        // Panel coordinates of a left/bottom/right/top rectangle, 0,0 = panel center.
        private static void Place(RectTransform r, RectTransform panel, float x0, float x1, float y0, float y1)
        {
            // Centre anchors and pivot make anchoredPosition relative to the parent's centre.
            // Subtracting panel.rect.center turns pivot-based panel coordinates into centre-based
            // ones. For example, a 1000x800 panel pivoted at its bottom-left has centre (500,
            // 400), so x0..x1 = 100..300 gives x = -300. Every caller parents r to the panel.
            r.pivot = r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
            r.sizeDelta = new Vector2(x1 - x0, y1 - y0);
            r.anchoredPosition = new Vector2((x0 + x1) / 2f, (y0 + y1) / 2f) - panel.rect.center;
        }

        /// <summary>
        /// Rebuilds the list for one tab: it recolours the tab labels, sets the hint, removes every
        /// old row and refresher, and adds a section header plus one row per option of the tab's
        /// category in Settings.Options order.
        /// </summary>
        private static void SelectTab(int index)
        {
            _tab = index;
            for (int i = 0; i < TabButtons.Count; i++)
            {
                TMP_Text lab = TabButtons[i].GetComponentInChildren<TMP_Text>(true);
                if (lab != null)
                {
                    lab.color = i == index ? Gold : _tabNormalColor;
                }
            }

            // The hint takes the tab's own colour from TabColors.
            _hint.text = "<color=#" + TabColors[index] + ">" + TabHints[index] + "</color>";
            // Cleared because the row that set it is about to be destroyed, and its exit event may
            // never arrive.
            _tooltip.text = "";

            // Destroy only takes effect at the end of the frame. Deactivate FIRST, so the
            // old rows are gone at once.
            for (int i = _content.childCount - 1; i >= 0; i--)
            {
                GameObject old = _content.GetChild(i).gameObject;
                old.SetActive(false);
                // The row is deactivated first so the layout rebuild below no longer counts it.
                UnityEngine.Object.Destroy(old);
            }
            // Cleared together with the rows, so no refresher writes to a control that is being
            // destroyed.
            Refreshers.Clear();

            Category cat = TabCategories[index];
            // A header is added whenever the section changes from the previous option. A section
            // whose options are not adjacent in Settings.Options gets a header each time it
            // reappears.
            string lastSection = null;
            foreach (Option o in Settings.Options)
            {
                if (o.Category != cat)
                {
                    continue;
                }
                string section = o.Entry.Definition.Section;
                if (section != lastSection)
                {
                    lastSection = section;
                    // Only the part of the section name after " - " is shown.
                    int dash = section.IndexOf(" - ", StringComparison.Ordinal);
                    // For example, "A - B" is shown as "B". A name without " - " is shown whole.
                    string pretty = dash >= 0 ? section.Substring(dash + 3) : section;
                    TMP_Text h = NewText("Header", _content, "<color=#FFB75B>" + pretty +
                                         "</color>  <size=70%><color=#" + TabColors[index] +
                                         ">[" + TabNames[index] + "]</color></size>", 30f, TextAlignmentOptions.Left, true);
                    // Headers are 46 units tall, rows 40.
                    Size(h.gameObject, 46f);
                }
                BuildRow(o, cat);
            }
            // Forces the new content height now, so the scroll reset below and the next
            // ScrollInput see the real range.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
            // The new tab opens scrolled to the top.
            _scroll.StopMovement();
            // Both the raw position and the normalized value are set, so the ScrollRect and
            // ScrollInput agree on the top.
            _content.anchoredPosition = new Vector2(_content.anchoredPosition.x, 0f);
            _scroll.verticalNormalizedPosition = 1f;
        }

        // The game's own scrollbar if one was found, otherwise a plain built-in one.
        private static GameObject MakeScrollbar(Transform parent)
        {
            // The game's scrollbar is cloned, stripped of non-UI scripts and given an empty value
            // event, so only listeners added after this remain.
            if (_scrollbarT != null)
            {
                GameObject g = UnityEngine.Object.Instantiate(_scrollbarT.gameObject, parent, false);
                g.name = "Scrollbar";
                g.SetActive(true);
                Sanitize(g);
                g.GetComponent<Scrollbar>().onValueChanged = new Scrollbar.ScrollEvent();
                return g;
            }

            // Fallback bar: a dark track with an orange handle inside a stretched sliding area.
            // The Scrollbar sizes and moves the handle through its anchors.
            GameObject g2 = NewUI("Scrollbar", parent);
            g2.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.45f);
            GameObject area = NewUI("Sliding Area", g2.transform);
            Stretch((RectTransform)area.transform);
            GameObject handle = NewUI("Handle", area.transform);
            Image hi = handle.AddComponent<Image>();
            hi.color = new Color(0.8f, 0.55f, 0.2f, 1f);
            Scrollbar s = g2.AddComponent<Scrollbar>();
            s.handleRect = (RectTransform)handle.transform;
            s.targetGraphic = hi;
            return g2;
        }

        // Per-row state: keeps the label grey while the section is off and marks it
        // "(changed)" while the value differs from its default.
        private sealed class RowState
        {
            /// <summary>
            /// Filled by BuildRow. label is the text without the changed mark, and master marks the
            /// section's own "Enabled" row.
            /// </summary>
            internal Category cat;
            internal string section;
            internal Func<bool> sectionOn;
            internal ConfigEntryBase entry;
            /// <summary>
            /// Null means never painted, so the first Refresh always sets the colour and text.
            /// BuildRow sets both to null before registering it.
            /// </summary>
            internal bool? lastOn, lastChanged;
            internal TMP_Text lbl;
            internal string label;
            internal bool master;

            /// <summary>
            /// The master row stays active so it can switch its own section back on. Diagnostics
            /// rows are always active. Other rows follow their section's switch, and a section
            /// without one counts as on.
            /// </summary>
            internal bool IsSectionOn()
            {
                return master || cat == Category.Diagnostics || SectionEnabled(section);
            }

            internal void Refresh()
            {
                // Writes the label only when the on state or the changed state differs from the
                // last paint.
                bool on = sectionOn();
                bool changed = !IsDefault(entry);
                if (on == lastOn && changed == lastChanged)
                {
                    return;
                }
                lastOn = on;
                lastChanged = changed;
                lbl.color = on ? _textColor : DimText;
                lbl.text = changed ? label + ChangedMark : label;
            }
        }

        // Binds one slider to its config value and shows the value next to it.
        private sealed class SliderBinding
        {
            /// <summary>
            /// shown starts as NaN, and NaN equals nothing, so the first Show always writes the
            /// value text.
            /// </summary>
            public float shown;
            public TMP_Text val;
            public Option o;
            public float min;
            public float max;
            public Slider sl;
            public Func<float> get;
            public Action<float> set;
            public Func<bool> active;

            public void Show(float v)
            {
                if (v != shown)
                {
                    shown = v;
                    val.text = FormatNumber(o, v);
                }
            }

            /// <summary>
            /// The slider is snapped to the option's step and range and the snapped value is
            /// written back without a notify, so dragging moves in steps. The config is written,
            /// and MarkDirty called, only when the snapped value differs from the stored one by
            /// more than 0.00001.
            /// </summary>
            public void OnChanged(float v)
            {
                v = Snap(v, o.Step, min, max);
                sl.SetValueWithoutNotify(v);
                Show(v);
                if (Mathf.Abs(v - get()) > 0.00001f)
                {
                    set(v);
                    SettingsMenu.MarkDirty();
                }
            }

            /// <summary>
            /// Mirrors the config into the slider when they differ, and sets interactable every
            /// tick without comparing.
            /// </summary>
            public void Refresh()
            {
                float v = get();
                if (Mathf.Abs(sl.value - v) > 0.0001f)
                {
                    sl.SetValueWithoutNotify(v);
                }
                Show(v);
                sl.interactable = active();
            }
        }

        /// <summary>
        /// Lets a click on a choice label turn its radio on. It only ever turns a radio on; the
        /// radio's own listener writes the config.
        /// </summary>
        private sealed class ClickSelects : MonoBehaviour, IPointerClickHandler
        {
            public Toggle Target;
            public void OnPointerClick(PointerEventData e)
            {
                if (Target != null && Target.IsInteractable())
                {
                    Target.isOn = true;
                }
            }
        }

        /// <summary>
        /// Hover text for a whole row. Exit clears the bar only while it still shows this row's
        /// text, so moving straight onto the next row does not blank the new tip.
        /// </summary>
        private sealed class HoverTip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            public string Text;

            public void OnPointerEnter(PointerEventData e)
            {
                if (_tooltip != null)
                {
                    _tooltip.text = Text;
                }
            }

            public void OnPointerExit(PointerEventData e)
            {
                if (_tooltip != null && _tooltip.text == Text)
                {
                    _tooltip.text = "";
                }
            }
        }

        /// <summary>
        /// Builds one row for an option under _content and registers its refreshers. The entry's
        /// value type and acceptable values decide whether it gets a toggle, a slider, radios or
        /// read-only text.
        /// </summary>
        private static void BuildRow(Option o, Category cat)
        {
            var state = new RowState();
            state.cat = cat;
            state.entry = o.Entry;
            // The row whose key is "Enabled" is its section's switch. It is shown unindented, and
            // IsSectionOn keeps it active.
            state.master = state.entry.Definition.Key == "Enabled";
            // For example, a key "MaxFrameRate" becomes "Max Frame Rate".
            state.label = state.master ? "Enabled" : Pretty(state.entry.Definition.Key);
            if (o.NeedsRestart)
            {
                state.label = state.label + "  (restart)";
            }
            state.section = state.entry.Definition.Section;

            // One row, <label><control><value>.
            GameObject row = NewUI("Row", _content);
            var h = row.AddComponent<HorizontalLayoutGroup>();
            h.spacing = 0f;
            h.childAlignment = TextAnchor.MiddleLeft;
            h.childControlWidth = h.childControlHeight = true;
            h.childForceExpandWidth = false;
            h.childForceExpandHeight = false;
            // Rows other than a section's own switch are indented.
            h.padding = new RectOffset(state.master ? 0 : 24, 0, 0, 0);
            // Fixes the row height at 40 (minimum and preferred).
            Size(row, 40f);
            // The transparent image makes the whole row a raycast target, so HoverTip gets enter
            // and exit events even between controls.
            row.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
            // Anywhere on the row: the tip bar below the list shows the description
            // plus the recommended value.
            row.AddComponent<HoverTip>().Text = Tip(o, state.label);

            // A section's rows are active while its own "Enabled" switch is on.
            state.sectionOn = state.IsSectionOn;

            ConfigEntryBase entry = state.entry;
            // Cases are tested in order. An int entry with a range gets a slider before the list
            // case is tried. Any other entry falls to default.
            switch (entry)
            {
                case ConfigEntry<bool> be:
                {
                    // Bool rows put the switch on the left, then a 12-unit gap, then the label
                    // taking the rest of the width.
                    Toggle t = CloneToggle(row.transform, state.label);
                    // 36 units high and 36 wide. Size gives a fixed width a flexible width of 0,
                    // so the switch does not stretch.
                    Size(t.gameObject, 36f, -1f, -1f, 36f);
                    Size(NewUI("Gap", row.transform), 40f, -1f, -1f, 12f);
                    state.lbl = NewText("Label", row.transform, state.label, 24f, TextAlignmentOptions.Left);
                    Flex(state.lbl.gameObject, 1f, 40f);
                    t.SetIsOnWithoutNotify(be.Value);
                    // Writes the config and calls MarkDirty only when the value actually changes.
                    t.onValueChanged.AddListener((v) =>
                    {
                        if (be.Value != v)
                        {
                            be.Value = v;
                            SettingsMenu.MarkDirty();
                        }
                    });
                    // Keeps the switch in step with the config and enables it only while its
                    // section is on.
                    Refreshers.Add(() =>
                    {
                        if (t.isOn != be.Value)
                        {
                            t.SetIsOnWithoutNotify(be.Value);
                        }
                        t.interactable = state.sectionOn();
                    });
                    break;
                }
                case ConfigEntry<float> f when f.Description.AcceptableValues is AcceptableValueRange<float> range:
                    // Float entries need an AcceptableValueRange<float> to get a slider. A float
                    // without one falls through to the read-only default.
                    state.lbl = RowLabel(row, state.label);
                    AddSlider(row, o, range.MinValue, range.MaxValue,
                              () => f.Value, (v) => f.Value = v, state.sectionOn);
                    break;
                case ConfigEntry<int> n when n.Description.AcceptableValues is AcceptableValueRange<int> range:
                    state.lbl = RowLabel(row, state.label);
                    AddSlider(row, o, range.MinValue, range.MaxValue,
                              () => n.Value, (v) => n.Value = Mathf.RoundToInt(v), state.sectionOn);
                    break;
                case ConfigEntry<int> n when n.Description.AcceptableValues is AcceptableValueList<int> list:
                    state.lbl = RowLabel(row, state.label);
                    // Int entries limited to a list of values get one radio per value.
                    AddRadios(row, o, n, list, state.sectionOn);
                    break;
                default:
                {
                    // Any other entry shows "label = value" as plain text taken once at build
                    // time. It returns before the RowState refresher is added, so the text is
                    // never updated or greyed.
                    state.lbl = NewText("Label", row.transform, state.label + " = " + entry.BoxedValue, 24f, TextAlignmentOptions.Left);
                    Flex(state.lbl.gameObject, 1f);
                    return;
                }
            }

            // Resets the paint memory so the first Tick sets the colour and changed mark.
            state.lastOn = state.lastChanged = null;
            Refreshers.Add(state.Refresh);
        }

        /// <summary>
        /// A label sized to the LabelFlex share, used by slider and radio rows.
        /// </summary>
        private static TMP_Text RowLabel(GameObject row, string label)
        {
            TMP_Text t = NewText("Label", row.transform, label, 24f, TextAlignmentOptions.Left);
            Flex(t.gameObject, LabelFlex);
            return t;
        }

        // A clone of the game's own slider, with the value shown to its right.
        private static void AddSlider(GameObject row, Option o, float min, float max,
                                      Func<float> get, Action<float> set, Func<bool> active)
        {
            var binding = new SliderBinding();
            binding.o = o;
            binding.min = min;
            binding.max = max;
            binding.get = get;
            binding.set = set;
            binding.active = active;
            binding.sl = CloneSlider(row.transform);
            // The slider's height comes from the game template when it is between 12 and 40 units,
            // otherwise 28.
            Flex(binding.sl.gameObject, SliderFlex, SliderHeight());
            binding.sl.minValue = binding.min;
            binding.sl.maxValue = binding.max;
            // Whole-number mode is left off even for int entries. Snap with the option's step does
            // the stepping.
            binding.sl.wholeNumbers = false;

            binding.val = NewText("Value", row.transform, "", 24f, TextAlignmentOptions.Right);
            binding.val.enableWordWrapping = false;
            Flex(binding.val.gameObject, ValueFlex, 40f);

            // NaN forces Show on the next line to write the value text.
            binding.shown = float.NaN;
            binding.sl.SetValueWithoutNotify(binding.get());
            binding.Show(binding.get());
            // The listener is added after the initial value is set, so setting up the row never
            // writes to the config.
            binding.sl.onValueChanged.AddListener(binding.OnChanged);

            // The binding keeps the slider, its value text and interactable state in step with the
            // config every Tick.
            Refreshers.Add(binding.Refresh);
        }

        // One radio button per allowed value, each in its own equally wide cell.
        private static void AddRadios(GameObject row, Option o, ConfigEntry<int> n,
                                      AcceptableValueList<int> list, Func<bool> active)
        {
            // Builds a table of radio cells that fills the 60-share part of the row after the
            // label.
            GameObject table = NewUI("Choices", row.transform);
            var hg = table.AddComponent<HorizontalLayoutGroup>();
            hg.spacing = 0f;
            hg.childAlignment = TextAnchor.MiddleLeft;
            hg.childControlWidth = hg.childControlHeight = true;
            hg.childForceExpandWidth = true;
            hg.childForceExpandHeight = false;
            Flex(table, 60f, 40f);

            var radios = new List<(int, Toggle)>();
            // Every radio row gets as many cells as the option with the most choices. For example,
            // options with 3 and 5 choices both get 5 cells, and the 3-choice row leaves 2 cells
            // empty, so columns line up.
            int cap = RadioColumns();
            for (int i = 0; i < cap; i++)
            {
                GameObject cell = NewUI("Cell", table.transform);
                // Every cell gets the same width, so the columns line up across rows.
                Flex(cell, 1f, 40f);
                if (i >= list.AcceptableValues.Length)
                {
                    continue;
                }
                int value = list.AcceptableValues[i];

                var radio = CloneToggle(cell.transform, "");
                var rt = (RectTransform)radio.transform;
                // The radio is pinned to the middle-left of its cell at 32x32. The choice text
                // starts 40 units in, just right of it.
                rt.pivot = rt.anchorMax = rt.anchorMin = new Vector2(0f, 0.5f);
                rt.sizeDelta = new Vector2(RadioSize, RadioSize);
                rt.anchoredPosition = Vector2.zero;

                TMP_Text txt = NewText("Label", cell.transform, ChoiceName(o, list, value), 24f, TextAlignmentOptions.Left);
                txt.enableWordWrapping = false;
                // Choice text is a click target too, right next to the radio.
                txt.raycastTarget = true;
                txt.gameObject.AddComponent<ClickSelects>().Target = radio;
                var trt = (RectTransform)txt.transform;
                trt.anchorMin = Vector2.zero;
                trt.anchorMax = Vector2.one;
                trt.offsetMin = new Vector2(40f, 0f);
                trt.offsetMax = Vector2.zero;

                // Only the radio for the current value starts on, and no notify is sent.
                radio.SetIsOnWithoutNotify(n.Value == value);

                // The radios share no ToggleGroup. Turning one on writes the config, and the
                // refresher on the next Tick turns the others off.
                radio.onValueChanged.AddListener((v) =>
                {
                    if (v)
                    {
                        if (n.Value != value)
                        {
                            n.Value = value;
                            SettingsMenu.MarkDirty();
                        }
                    }
                    else if (n.Value == value)
                    {
                        // A click on the already-on radio: radios do not un-toggle.
                        radio.SetIsOnWithoutNotify(true);
                    }
                });
                radios.Add((value, radio));
            }

            // Enables the radios only while the section is on and turns on exactly the radio whose
            // value matches the config.
            Refreshers.Add(() =>
            {
                bool enabled = active();
                foreach (var (value, radio) in radios)
                {
                    radio.interactable = enabled;
                    if (radio.isOn != (value == n.Value))
                    {
                        radio.SetIsOnWithoutNotify(value == n.Value);
                    }
                }
            });
        }

        // The largest number of choices any option has.
        private static int RadioColumns()
        {
            // Starts at 1, so the table always has at least one cell even when no option has a
            // value list.
            int cols = 1;
            foreach (Option o in Settings.Options)
            {
                if (o.Entry.Description.AcceptableValues is AcceptableValueList<int> list)
                {
                    cols = Math.Max(cols, list.AcceptableValues.Length);
                }
            }
            return cols;
        }

        /// <summary>
        /// Rounds to the nearest multiple of step, trims float noise to 4 decimals, then clamps.
        /// For example, step 0.05 and v 0.337 give 6.74, rounded to 7, and 0.35. Math.Round rounds
        /// an exact half to the even multiple. A step of 0 or less only clamps.
        /// </summary>
        private static float Snap(float v, float step, float min, float max)
        {
            if (step > 0f)
            {
                v = (float)Math.Round(Math.Round(v / step) * step, 4);
            }
            return Mathf.Clamp(v, min, max);
        }

        private static bool IsDefault(ConfigEntryBase e)
        {
            // Floats count as default within 0.0001, so a snapped slider value still matches its
            // default. Other types use object.Equals.
            return e.BoxedValue is float a && e.DefaultValue is float b
                ? Mathf.Abs(a - b) < 0.0001f
                : object.Equals(e.BoxedValue, e.DefaultValue);
        }

        private static string FormatNumber(Option o, float v)
        {
            // The option's Zero text, when set, replaces a value within 0.000001 of zero.
            if (o.Zero != null && Mathf.Abs(v) < 0.000001f)
            {
                // 0 has its own name for this option.
                return o.Zero;
            }
            if (o.Unit == "%")
            {
                // A "%" unit shows the stored fraction times 100. For example, 0.25 shows as
                // "25%".
                return Mathf.RoundToInt(v * 100f) + "%";
            }
            // A step of 1 or more shows a whole number. A step of 0.1 or more shows one decimal,
            // so 2 shows as "2" and 2.5 as "2.5". Smaller steps show up to two decimals with the
            // invariant culture. Any other unit U is appended as " U".
            string s = o.Step >= 1f
                ? Mathf.RoundToInt(v).ToString()
                : v.ToString(o.Step >= 0.1f ? "0.#" : "0.##", CultureInfo.InvariantCulture);
            return o.Unit != null ? s + " " + o.Unit : s;
        }

        private static string ChoiceName(Option o, AcceptableValueList<int> list, int value)
        {
            // Names is read in parallel with the list's values, so Names[i] labels
            // AcceptableValues[i].
            int i = Array.IndexOf(list.AcceptableValues, value);
            if (o.Names != null && i >= 0 && i < o.Names.Length)
            {
                return o.Names[i];
            }
            // Without a matching name, 0 uses the Zero text when the option has one, and any other
            // value its plain number.
            return value == 0 && o.Zero != null ? o.Zero : value.ToString();
        }

        /// <summary>
        /// Formats a boxed value the way its control would show it: On or Off for bools,
        /// FormatNumber for floats, and choice names for list ints.
        /// </summary>
        private static string FormatValue(Option o, object v)
        {
            if (v is bool b)
            {
                return b ? "On" : "Off";
            }
            if (v is float f)
            {
                return FormatNumber(o, f);
            }
            if (v is int i)
            {
                if (o.Entry.Description.AcceptableValues is AcceptableValueList<int> list)
                {
                    return ChoiceName(o, list, i);
                }
                return FormatNumber(o, i);
            }
            return v?.ToString() ?? "";
        }

        /// <summary>
        /// The tip is the coloured label and description, then a Min and a Max line when the option
        /// has that text and a range, and always the default as the recommended value.
        /// </summary>
        private static string Tip(Option o, string label)
        {
            ConfigEntryBase e = o.Entry;
            var sb = new StringBuilder();
            sb.Append("<color=#FFB75B>").Append(label.Trim()).Append(":</color> ").Append(e.Description.Description);
            object min = null, max = null;
            if (e.Description.AcceptableValues is AcceptableValueRange<float> fr)
            {
                min = fr.MinValue;
                max = fr.MaxValue;
            }
            else if (e.Description.AcceptableValues is AcceptableValueRange<int> ir)
            {
                min = ir.MinValue;
                max = ir.MaxValue;
            }
            if (o.Low != null && min != null)
            {
                sb.Append("\n<color=#9FC3E6>Min (").Append(FormatValue(o, min)).Append("):</color> ").Append(o.Low);
            }
            if (o.High != null && max != null)
            {
                sb.Append("\n<color=#9FC3E6>Max (").Append(FormatValue(o, max)).Append("):</color> ").Append(o.High);
            }
            sb.Append("\n<color=#73D973>Recommended: ").Append(FormatValue(o, e.DefaultValue)).Append("</color>");
            return sb.ToString();
        }

        private static bool SectionEnabled(string section)
        {
            // Scans every option on each call. The first bool "Enabled" entry of the section
            // decides, and a section without one counts as on.
            foreach (Option o in Settings.Options)
            {
                if (o.Entry.Definition.Section == section && o.Entry.Definition.Key == "Enabled" &&
                    o.Entry is ConfigEntry<bool> b)
                {
                    return b.Value;
                }
            }
            return true;
        }

        /// <summary>
        /// Writes the default into every option of the current tab that differs from it. The
        /// controls catch up on the next Tick through their refreshers.
        /// </summary>
        private static void ResetTab()
        {
            Category cat = TabCategories[_tab];
            foreach (Option o in Settings.Options)
            {
                if (o.Category == cat && !object.Equals(o.Entry.BoxedValue, o.Entry.DefaultValue))
                {
                    o.Entry.BoxedValue = o.Entry.DefaultValue;
                    SettingsMenu.MarkDirty();
                }
            }
        }

        /// <summary>
        /// Inserts a space before a capital that follows a non-capital. For example, "MaxFrameRate"
        /// becomes "Max Frame Rate", while "LODBias" stays as it is because its capitals follow
        /// capitals.
        /// </summary>
        private static string Pretty(string key)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < key.Length; i++)
            {
                if (i > 0 && char.IsUpper(key[i]) && !char.IsUpper(key[i - 1]))
                {
                    sb.Append(' ');
                }
                sb.Append(key[i]);
            }
            return sb.ToString();
        }

        private static GameObject NewUI(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            // Layer 5 is Unity's built-in UI layer.
            go.layer = 5;
            return go;
        }

        private static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }

        // Sizes an object with a LayoutElement: height, min height, flexible height,
        // fixed width and flexible width. -1 leaves a value unset.
        private static void Size(GameObject go, float h = -1f, float minH = -1f, float flexH = -1f,
                                 float prefW = -1f, float flexW = -1f)
        {
            // For example, Size(row, 40f) gives min and preferred height 40 and leaves the widths
            // unset. Size(t, 36f, -1f, -1f, 36f) also gives min and preferred width 36 and
            // flexible width 0.
            LayoutElement le = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
            le.minHeight = minH >= 0f ? minH : (h >= 0f ? h : -1f);
            le.preferredHeight = h >= 0f ? h : -1f;
            le.flexibleHeight = flexH >= 0f ? flexH : -1f;
            le.minWidth = prefW >= 0f ? prefW : -1f;
            le.preferredWidth = prefW >= 0f ? prefW : -1f;
            le.flexibleWidth = flexW >= 0f ? flexW : (prefW >= 0f ? 0 : -1);
        }

        // Width in shares instead of pixels: controls inside a row split whatever width
        // is left by their flex values. Min and preferred width 0 keep the layout group
        // from sizing cells by their content.
        private static void Flex(GameObject go, float flex, float h = 40f)
        {
            // Setting both min and preferred width to 0 means the flex value alone splits the free
            // width, whatever the text or control inside.
            LayoutElement le = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
            le.minWidth = 0f;
            le.preferredWidth = 0f;
            le.flexibleWidth = flex;
            // Min and preferred height are set together, 40 by default.
            le.minHeight = le.preferredHeight = h;
        }

        // A TMP text with the font, material and style of the game's body text.
        private static TMP_Text NewText(string name, Transform parent, string text, float size, TextAlignmentOptions align, bool heading = false)
        {
            // Kept inactive while the component is configured, then activated once font, colour
            // and text are set.
            GameObject go = NewUI(name, parent);
            go.SetActive(false);
            TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
            TMP_Text tpl = _bodyT;
            t.font = tpl.font;
            t.fontSharedMaterial = tpl.fontSharedMaterial;
            t.fontStyle = tpl.fontStyle;
            t.enableAutoSizing = false;
            // Headings are 1.2 times the body template's size, other texts the same size.
            t.fontSize = heading ? tpl.fontSize * 1.2f : tpl.fontSize;
            t.color = _textColor;
            t.alignment = align;
            t.enableWordWrapping = true;
            t.richText = true;
            // Texts do not catch clicks, so hovering reaches the row underneath.
            t.raycastTarget = false;
            t.text = text;
            go.SetActive(true);
            return t;
        }

        // Removes every script from a clone that is not UI machinery. The game's
        // ButtonSfx is kept so buttons still make their sound.
        private static void Sanitize(GameObject root)
        {
            // Keeps Selectables, Graphics and every component from the UnityEngine.UI, TMPro and
            // UnityEngine.EventSystems namespaces, which covers layout groups and masks. ButtonSfx
            // is kept by type name. Everything else is destroyed at once, before the clone is
            // activated in its new place.
            foreach (MonoBehaviour mb in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb == null || mb is Selectable || mb is Graphic)
                {
                    continue;
                }
                string ns = mb.GetType().Namespace ?? "";
                bool keep = ns.StartsWith("UnityEngine.UI") || ns.StartsWith("TMPro") ||
                            ns.StartsWith("UnityEngine.EventSystems") ||
                            mb.GetType().Name == "ButtonSfx";
                if (!keep)
                {
                    UnityEngine.Object.DestroyImmediate(mb);
                }
            }
        }

        private static Toggle CloneToggle(Transform parent, string text)
        {
            // Clones the template toggle under the given parent and activates it.
            GameObject go = UnityEngine.Object.Instantiate(_toggleT.gameObject, parent, false);
            go.name = "Toggle";
            go.SetActive(true);
            Sanitize(go);
            Toggle t = go.GetComponent<Toggle>();
            // A new event drops the prefab's listeners. Every text inside the clone is then
            // removed, so the toggle shows no caption.
            t.onValueChanged = new Toggle.ToggleEvent();
            foreach (TMP_Text lab in go.GetComponentsInChildren<TMP_Text>(true))
            {
                UnityEngine.Object.DestroyImmediate(lab.gameObject);
            }
            return t;
        }

        private static Slider CloneSlider(Transform parent)
        {
            // Clones the template slider under the row, strips non-UI scripts and drops the
            // prefab's value listeners.
            GameObject go = UnityEngine.Object.Instantiate(_sliderT.gameObject, parent, false);
            go.name = "Slider";
            go.SetActive(true);
            Sanitize(go);
            Slider s = go.GetComponent<Slider>();
            s.onValueChanged = new Slider.SliderEvent();

            // Texts that are part of the slider's own machinery (handle, fill, target
            // graphic, or objects with children or an image) are blanked and disabled;
            // plain labels are removed.
            foreach (TMP_Text label in go.GetComponentsInChildren<TMP_Text>(true))
            {
                Transform lt = label.transform;
                // A text counts as machinery when it is the handle, the fill or the target
                // graphic, has children, or carries an Image. Removing it would remove a working
                // part, so it is blanked and disabled instead.
                bool machinery = lt == s.handleRect || lt == s.fillRect ||
                                 lt.childCount > 0 || label.GetComponent<Image>() != null ||
                                 (s.targetGraphic != null && lt == s.targetGraphic.transform);
                if (machinery)
                {
                    label.text = "";
                    label.enabled = false;
                }
                else
                {
                    UnityEngine.Object.DestroyImmediate(label.gameObject);
                }
            }
            return s;
        }

        private static float SliderHeight()
        {
            // The template's own height is used only between 12 and 40 units, the range that fits
            // a 40-unit row. Anything else gives 28.
            float h = ((RectTransform)_sliderT.transform).rect.height;
            return h >= 12f && h <= 40f ? h : 28f;
        }
    }
}
