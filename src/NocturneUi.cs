/*
 * Builds and drives an in-game overlay panel on a Unity screen-space canvas, created lazily on the
 * first Tick after ClientBridge reports it is bound. Tick is the per-frame entry: F8 or the
 * launcher button toggles the panel, and while it is open a set ClientBridge.Dirty flag triggers
 * Rebuild, which clears the content area and redraws the page for the selected tab. Button
 * handlers send text commands through ClientBridge.Send and set Dirty again, so the next Tick
 * redraws from the current Captured and Replies lines. All layout goes through NewRect and Place,
 * which position children from the parent's top-left corner with y growing downward.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Il2CppInterop.Runtime;

namespace NocturneMod;

internal static class NocturneUi
{
    /// <summary>
    /// Panel and content sizes in canvas units; the content rectangle sits right of the 220-wide
    /// tab rail and below the 46-high header, and BuildPanel derives the replies strip from these
    /// values.
    /// </summary>
    private const float PanelWidth = 1000f, PanelHeight = 690f;
    private const float ContentX = 232f, ContentY = 56f, ContentW = 752f, ContentH = 520f;
    /// <summary>
    /// Unity's built-in UI layer index; every object created here is put on it.
    /// </summary>
    private const int UiLayer = 5;

    private static Canvas? _canvas;
    private static GameObject? _launcher;
    private static GameObject? _panel;
    private static RectTransform? _content;
    private static TextMeshProUGUI? _replyText;
    private static Image[] _tabImages = Array.Empty<Image>();
    private static TMP_FontAsset? _font;
    /// <summary>
    /// _created stays true even if Create failed, so creation is attempted only once; _open mirrors
    /// ClientBridge.UiOpen.
    /// </summary>
    private static bool _created, _open;

    private static int _tabIndex;  // 0 champions, 1 runes, 2 items, 3 my items, 4 status, 5 nocturne
    /// <summary>
    /// Locally remembered choices used only to draw the "* " marks and the highlighted rune tree;
    /// they are set when a button is clicked, not read back from the server.
    /// </summary>
    private static string? _activeBoss, _activeBossMode, _runeTree, _selectedRune;

    private static readonly Color Background = new(0.055f, 0.050f, 0.075f, 0.98f);
    private static readonly Color Header = new(0.130f, 0.100f, 0.200f, 1f);
    private static readonly Color Rail = new(0.085f, 0.075f, 0.110f, 1f);
    private static readonly Color Accent = new(0.420f, 0.270f, 0.680f, 1f);
    private static readonly Color AccentHot = new(0.550f, 0.360f, 0.860f, 1f);
    private static readonly Color ButtonBg = new(0.160f, 0.140f, 0.220f, 1f);
    private static readonly Color Text = new(0.930f, 0.910f, 0.970f, 1f);
    private static readonly Color Dim = new(0.630f, 0.610f, 0.700f, 1f);
    private static readonly Color Good = new(0.550f, 0.850f, 0.620f, 1f);

    private static readonly string[] TabNames = { "Champions", "Runes", "Items", "My items", "Status", "Nocturne" };

    /// <summary>
    /// Sorted copies of the plugin catalogs, filled by EnsureCatalogs; RuneTrees keeps the trees in
    /// the order they are first seen.
    /// </summary>
    private static readonly List<Plugin.BossKit> SortedKits = new();
    private static readonly List<Plugin.LeagueItem> SortedItems = new();
    private static readonly List<string> RuneTrees = new();
    /// <summary>
    /// One-based page of the Items tab, clamped by BuildItems and ChangePage.
    /// </summary>
    private static int _itemPage = 1;
    private const int ItemPageSize = 8;
    /// <summary>
    /// Rewritten by ParseNocturneProgress on every Nocturne page draw, with one entry per tier.
    /// </summary>
    private static string[] _tierStates = Array.Empty<string>();  // locked | next | done

    public static void Tick()
    {
        // Without a binding the overlay is hidden and nothing is created or rebuilt; the next
        // bound frame carries on from here.
        if (!ClientBridge.Bound) { HideAll(); return; }
        if (!_created) Create();
        // F8 and the launcher button both go through SetOpen, so the panel, _open and
        // ClientBridge.UiOpen stay in step.
        if (Input.GetKeyDown(KeyCode.F8)) SetOpen(!_open);
        // The launcher is shown only while the panel is closed.
        if (_launcher != null) _launcher.SetActive(!_open);
        if (_open && ClientBridge.Dirty)
        {
            // The flag is cleared before Rebuild, so any Dirty set by a later click leads to one
            // more redraw on the following frame.
            ClientBridge.Dirty = false;
            Rebuild();
        }
    }

    /// <summary>
    /// The canvas survives scene loads, so teardown only hides the panel and launcher instead of
    /// recreating anything.
    /// </summary>
    public static void OnWorldTeardown() { HideAll(); }

    private static void HideAll()
    {
        if (_panel != null) _panel.SetActive(false);
        if (_launcher != null) _launcher.SetActive(false);
        _open = false;
        ClientBridge.UiOpen = false;
    }

    private static void SetOpen(bool open)
    {
        _open = open;
        ClientBridge.UiOpen = open;
        if (_panel != null) _panel.SetActive(open);
        if (open)
        {
            // Opening forces a redraw on the next Tick and retries catalog loading in case the
            // catalogs were empty when the panel was created.
            ClientBridge.Dirty = true;
            EnsureCatalogs();
        }
    }

    private static void Create()
    {
        // Set before the try block so a failure is reported once instead of being retried every
        // frame.
        _created = true;
        try
        {
            ResolveFont();
            var canvasGo = new GameObject("NocturneCanvas");
            canvasGo.layer = UiLayer;
            canvasGo.AddComponent<RectTransform>();
            UnityEngine.Object.DontDestroyOnLoad(canvasGo);
            _canvas = canvasGo.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A very high sorting order with overrideSorting keeps this overlay above other
            // overlay canvases.
            _canvas.sortingOrder = 30000;
            _canvas.overrideSorting = true;
            var scaler = canvasGo.AddComponent<CanvasScaler>();
            // Scales against a 1920x1080 reference, blending width and height matching equally, so
            // the 1000x690 panel keeps roughly the same share of the screen.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;
            // Without a raycaster on the canvas the buttons would not receive clicks.
            canvasGo.AddComponent<GraphicRaycaster>();

            BuildLauncher();
            BuildPanel();
            EnsureCatalogs();
            ClientBridge.Diag("panel created.");
        }
        catch (Exception ex)
        {
            ClientBridge.ReportError(ex);
        }
    }

    private static void ResolveFont()
    {
        // Prefers the TextMeshPro default font, and an access that throws is treated as no font.
        try { _font = TMP_Settings.defaultFontAsset; } catch { _font = null; }
        if (_font != null) return;
        try
        {
            // Falls back to the first loaded font asset; if none is found, AddText leaves each
            // text's own font untouched.
            var fonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            if (fonts != null && fonts.Length > 0) _font = fonts[0];
        }
        catch { }
    }

    // ------------------------------------------------------------------
    // Panel scaffolding
    // ------------------------------------------------------------------

    private static void BuildLauncher()
    {
        // Pivot and anchors at the top-right corner with offset (-30,-70) put the 150x36 button 30
        // units from the right edge and 70 below the top.
        var rt = NewRect(_canvas!.transform, "NocturneLauncher");
        rt.anchorMin = new Vector2(1f, 1f);
        rt.anchorMax = new Vector2(1f, 1f);
        rt.pivot = new Vector2(1f, 1f);
        rt.anchoredPosition = new Vector2(-30f, -70f);
        rt.sizeDelta = new Vector2(150f, 36f);
        var image = rt.gameObject.AddComponent<Image>();
        image.color = Accent;
        var button = rt.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        ApplyColors(button);
        // Under Il2Cpp the managed method must be converted to a UnityAction before it can be
        // registered as a click listener.
        button.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(ToggleFromLauncher));
        var label = NewRect(rt, "Label");
        Fill(label);
        AddText(label, "Nocturne  [F8]", 13f, Text, TextAlignmentOptions.Center);
        _launcher = rt.gameObject;
    }

    private static void ToggleFromLauncher() => SetOpen(!_open);

    private static void BuildPanel()
    {
        // Unlike other children of NewRect, the panel is re-anchored to the middle of the canvas.
        var rt = NewRect(_canvas!.transform, "NocturnePanel");
        rt.anchorMin = new Vector2(0.5f, 0.5f);
        rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = Vector2.zero;
        rt.sizeDelta = new Vector2(PanelWidth, PanelHeight);
        AddImage(rt, Background);
        _panel = rt.gameObject;

        var headerGo = NewRect(rt, "Header");
        Place(headerGo, 0, 0, PanelWidth, 46);
        AddImage(headerGo, Header);
        var titleGo = NewRect(headerGo, "Title");
        Place(titleGo, 18, 10, 600, 26);
        AddText(titleGo, "NOCTURNE CRAFT", 20f, Text, TextAlignmentOptions.Left);
        // The close button sits 48 units in from the right end of the header.
        AddButton(headerGo, PanelWidth - 48f, 8f, 34f, 30f, "X", ButtonBg, 14f, CloseClicked);

        var railGo = NewRect(rt, "Rail");
        Place(railGo, 0, 46, 220, PanelHeight - 46);
        AddImage(railGo, Rail);

        _tabImages = new Image[TabNames.Length];
        for (int i = 0; i < TabNames.Length; i++)
        {
            // Copied on each pass because the for-loop variable is shared, so capturing i directly
            // would make every tab select the final index.
            int tabIndex = i;
            // Tab buttons stack 44 units apart from y=16, for example tab 5 at 16+5*44=236.
            var button = AddButton(railGo, 12f, 16f + i * 44f, 196f, 36f, TabNames[i], ButtonBg, 14f,
                () => SelectTab(tabIndex));
            _tabImages[i] = button.GetComponent<Image>();
        }

        _content = NewRect(rt, "Content");
        Place(_content, ContentX, ContentY, ContentW, ContentH);

        var repliesGo = NewRect(rt, "Replies");
        // The replies strip starts 12 below the content area: y=56+520+12=588 and height
        // 690-588-16=86.
        Place(repliesGo, ContentX, ContentY + ContentH + 12f, ContentW, PanelHeight - (ContentY + ContentH + 12f) - 16f);
        AddImage(repliesGo, Rail);
        var repliesTextGo = NewRect(repliesGo, "ReplyText");
        // Inset 12 horizontally and 6 from the top, giving a text height of 690-588-28=74.
        Place(repliesTextGo, 12, 6, ContentW - 24f, PanelHeight - (ContentY + ContentH + 12f) - 28f);
        _replyText = AddText(repliesTextGo, string.Empty, 12f, Dim, TextAlignmentOptions.TopLeft);
        // Unlike other labels, replies wrap across lines and are cut off rather than ellipsized.
        _replyText.enableWordWrapping = true;
        _replyText.overflowMode = TextOverflowModes.Truncate;

        // The panel starts hidden and is shown by SetOpen.
        _panel.SetActive(false);
    }

    private static void CloseClicked() => SetOpen(false);

    private static void SelectTab(int index)
    {
        // Only the index is recorded here; the highlight and the page are redrawn by the next
        // Tick.
        _tabIndex = index;
        ClientBridge.Dirty = true;
    }

    private static void Rebuild()
    {
        if (_content == null) return;
        // Destroy takes effect only at the end of the frame, so each old child is deactivated
        // first so that it neither shows nor takes clicks alongside the new page.
        for (int i = _content.childCount - 1; i >= 0; i--)
        {
            GameObject child = _content.GetChild(i).gameObject;
            child.SetActive(false);
            UnityEngine.Object.Destroy(child);
        }
        // Highlights the selected tab button and resets all the others.
        for (int i = 0; i < _tabImages.Length; i++)
            if (_tabImages[i] != null) _tabImages[i].color = (i == _tabIndex) ? AccentHot : ButtonBg;

        try
        {
            // Any index outside 1..5, including the initial 0, shows the Champions page.
            switch (_tabIndex)
            {
                case 1: BuildRunes(); break;
                case 2: BuildItems(); break;
                case 3: BuildMyItems(); break;
                case 4: BuildStatus(); break;
                case 5: BuildNocturne(); break;
                default: BuildChampions(); break;
            }
        }
        catch (Exception ex)
        {
            // A failing page build is reported and leaves whatever was already built; the replies
            // strip is still refreshed below.
            ClientBridge.ReportError(ex);
        }
        UpdateReplies();
    }

    private static void UpdateReplies()
    {
        if (_replyText == null) return;
        var lines = new List<string>();
        // Shows at most the last three replies: with 5 replies, from=2, so entries 2, 3 and 4 are
        // shown; with none, a placeholder appears.
        int from = Math.Max(0, ClientBridge.Replies.Count - 3);
        for (int i = from; i < ClientBridge.Replies.Count; i++) lines.Add(ClientBridge.Replies[i]);
        _replyText.text = lines.Count == 0 ? "Server replies appear here." : string.Join("\n", lines);
    }

    // ------------------------------------------------------------------
    // Pages
    // ------------------------------------------------------------------

    private static void BuildChampions()
    {
        float y = 0f;
        AddTitle("Champions", "Boss abilities plus that boss's own stat bonus. Runes and items are never removed.", ref y);
        // One row per kit, 34 units apart, in the key order set by EnsureCatalogs; the locally
        // chosen kit is marked with "* ".
        foreach (var kit in SortedKits)
        {
            string mark = kit.Key == _activeBoss ? "* " : string.Empty;
            AddLabel(0f, y, 250f, 28f, mark + kit.Name, 14f, Text, TextAlignmentOptions.MidlineLeft);
            AddLabel(256f, y, 214f, 28f, Plugin.DescribeBossStats(kit), 11f, Dim, TextAlignmentOptions.MidlineLeft);
            string key = kit.Key;
            // Each button sends the kit key with the mode "all", "stats" or "skills"; Off clears
            // the choice.
            AddButton(_content!, 482f, y, 60f, 28f, "Full", ButtonBg, 12f, () => ChooseBoss(key, "all"));
            AddButton(_content!, 548f, y, 60f, 28f, "Stats", ButtonBg, 12f, () => ChooseBoss(key, "stats"));
            AddButton(_content!, 614f, y, 62f, 28f, "Skills", ButtonBg, 12f, () => ChooseBoss(key, "skills"));
            AddButton(_content!, 682f, y, 50f, 28f, "Off", ButtonBg, 12f, ChooseBossOff);
            y += 34f;
        }
        y += 8f;
        AddLabel(0f, y, ContentW, 20f, "Full = abilities + stats   |   Stats = only the bonus   |   Skills = abilities only", 11f, Dim, TextAlignmentOptions.Left);
    }

    private static void ChooseBoss(string key, string mode)
    {
        _activeBoss = key;
        _activeBossMode = mode;
        // The command is sent at once, and the local mark is set without waiting for any answer.
        ClientBridge.Send(".boss " + key + " " + mode);
        ClientBridge.Dirty = true;
    }

    private static void ChooseBossOff()
    {
        _activeBoss = null;
        _activeBossMode = null;
        ClientBridge.Send(".boss off");
        ClientBridge.Dirty = true;
    }

    private static void BuildRunes()
    {
        float y = 0f;
        AddTitle("Runes", "One keystone at a time, League of Legends style.", ref y);
        // Tree buttons are laid out side by side 152 units apart, with the chosen tree drawn in
        // Accent.
        for (int i = 0; i < RuneTrees.Count; i++)
        {
            string tree = RuneTrees[i];
            Color color = tree == _runeTree ? Accent : ButtonBg;
            AddButton(_content!, i * 152f, y, 142f, 30f, Plugin.MenuTitle(tree), color, 13f,
                () => { _runeTree = tree; ClientBridge.Dirty = true; });
        }
        y += 44f;
        // Only runes of the selected tree are listed, in catalog order.
        foreach (var rune in Plugin.RuneCatalog)
        {
            if (rune.Tree != _runeTree) continue;
            string mark = rune.Key == _selectedRune ? "* " : string.Empty;
            AddLabel(0f, y, 190f, 30f, mark + rune.Name, 13f, Text, TextAlignmentOptions.MidlineLeft);
            AddLabel(196f, y, 436f, 30f, rune.Trigger, 11f, Dim, TextAlignmentOptions.MidlineLeft);
            string key = rune.Key;
            AddButton(_content!, 640f, y, 104f, 28f, "Select", ButtonBg, 12f, () => ChooseRune(key));
            y += 34f;
        }
    }

    private static void ChooseRune(string key)
    {
        _selectedRune = key;
        // The command carries the current tree, which is always the tree whose list the clicked
        // rune came from.
        ClientBridge.Send(".rune " + _runeTree + " " + key);
        ClientBridge.Dirty = true;
    }

    private static void BuildItems()
    {
        float y = 0f;
        AddTitle("Items", "Up to 5 League items. Each one is its own buff.", ref y);
        // Ceiling division with a floor of one page: 17 items give (17+7)/8=3 pages, and an empty
        // catalog still gives 1.
        int pages = Math.Max(1, (SortedItems.Count + ItemPageSize - 1) / ItemPageSize);
        // Pulls the page back if the catalog now has fewer pages than the stored page number.
        if (_itemPage > pages) _itemPage = pages;
        AddButton(_content!, 0f, y, 40f, 28f, "<", ButtonBg, 14f, () => ChangePage(-1));
        AddLabel(48f, y, 220f, 28f, "Page " + _itemPage + " / " + pages, 13f, Text, TextAlignmentOptions.MidlineLeft);
        AddButton(_content!, 276f, y, 40f, 28f, ">", ButtonBg, 14f, () => ChangePage(1));
        y += 40f;

        // On page 3 of 17 items, start=16 and end=min(24,17)=17, so only index 16 is shown.
        int start = (_itemPage - 1) * ItemPageSize;
        int end = Math.Min(start + ItemPageSize, SortedItems.Count);
        for (int i = start; i < end; i++)
        {
            var item = SortedItems[i];
            AddLabel(0f, y, 300f, 30f, item.Id + "  " + item.Name, 13f, Text, TextAlignmentOptions.MidlineLeft);
            AddLabel(306f, y, 320f, 30f, Plugin.FormatItemStats(item), 11f, Dim, TextAlignmentOptions.MidlineLeft);
            int id = item.Id;
            AddButton(_content!, 640f, y, 104f, 28f, "Buy", ButtonBg, 13f, () => BuyItem(id));
            y += 36f;
        }
    }

    private static void ChangePage(int delta)
    {
        int pages = Math.Max(1, (SortedItems.Count + ItemPageSize - 1) / ItemPageSize);
        // Clamps to 1..pages, so "<" on page 1 or ">" on the last page keeps the page but still
        // redraws.
        _itemPage = Math.Min(pages, Math.Max(1, _itemPage + delta));
        ClientBridge.Dirty = true;
    }

    private static void BuyItem(int id)
    {
        // Only the command is sent; nothing changes locally apart from the redraw request.
        ClientBridge.Send(".item buy " + id);
        ClientBridge.Dirty = true;
    }

    private static void BuildMyItems()
    {
        float y = 0f;
        AddTitle("My items", "Load your equipped items, then sell any of them.", ref y);
        AddButton(_content!, 0f, y, 170f, 30f, "Refresh", Accent, 13f, RefreshMyItems);
        y += 42f;
        bool any = false;
        // Each captured line is read as "id: name - stats", for example "12: Blade - +5 Attack"
        // gives id 12, name "Blade" and stats "+5 Attack".
        foreach (string line in ClientBridge.Captured)
        {
            int split = line.IndexOf(':');
            // No colon, or a colon at index 0, means there is no id, so the line is skipped, as is
            // a non-integer before the colon.
            if (split <= 0) continue;
            if (!int.TryParse(line.Substring(0, split).Trim(), out int id)) continue;
            string rest = line.Substring(split + 1).Trim();
            int gap = rest.IndexOf(" - ", StringComparison.Ordinal);
            string name = gap > 0 ? rest.Substring(0, gap) : rest;
            // Without " - " the whole rest becomes the name and the stats stay empty.
            string stats = gap > 0 ? rest.Substring(gap + 3) : string.Empty;
            AddLabel(0f, y, 220f, 30f, name, 13f, Text, TextAlignmentOptions.MidlineLeft);
            AddLabel(226f, y, 400f, 30f, stats, 11f, Dim, TextAlignmentOptions.MidlineLeft);
            int sellId = id;
            AddButton(_content!, 636f, y, 108f, 28f, "Sell", ButtonBg, 12f, () => SellItem(sellId));
            y += 34f;
            any = true;
            // Stops once a row starts past ContentH-40=480, which keeps rows inside the content
            // area.
            if (y > ContentH - 40f) break;
        }
        // The hint appears whenever no captured line parsed as an item.
        if (!any) AddLabel(0f, y, ContentW, 24f, "Press Refresh to show your items.", 12f, Dim, TextAlignmentOptions.Left);
    }

    private static void RefreshMyItems()
    {
        ClientBridge.Send(".myitems");
        ClientBridge.Dirty = true;
    }

    private static void SellItem(int id)
    {
        ClientBridge.Send(".item sell " + id);
        ClientBridge.Dirty = true;
    }

    private static void BuildStatus()
    {
        float y = 0f;
        AddTitle("Status", "What is active right now: boss kit, rune and items.", ref y);
        AddButton(_content!, 0f, y, 200f, 30f, "Check status", Accent, 13f, RefreshStatus);
        y += 42f;
        var lines = ClientBridge.Captured;
        if (lines.Count == 0) AddLabel(0f, y, ContentW, 24f, "Press Check status to ask the server.", 12f, Dim, TextAlignmentOptions.Left);
        else
        {
            foreach (string line in lines)
            {
                // Lines beginning with "No " are dimmed, and every other line uses the Good
                // colour.
                AddLabel(0f, y, ContentW, 22f, "- " + line, 12f, line.StartsWith("No ") ? Dim : Good, TextAlignmentOptions.Left);
                y += 24f;
                // Rows stop once y passes ContentH-24=496.
                if (y > ContentH - 24f) break;
            }
        }
    }

    private static void RefreshStatus()
    {
        ClientBridge.Send(".menu 5");
        ClientBridge.Dirty = true;
    }

    private static void RefreshNocturne()
    {
        ClientBridge.Send(".nocturne");
        ClientBridge.Dirty = true;
    }

    private static void ParseNocturneProgress()
    {
        // Every tier starts locked, and only a progress line can move it to next or done.
        _tierStates = new string[Plugin.NocturneTiers.Count];
        for (int i = 0; i < _tierStates.Length; i++) _tierStates[i] = "locked";
        foreach (string line in ClientBridge.Captured)
        {
            // A sealed-path notice found before any progress line ends parsing and leaves all
            // tiers locked.
            if (line.StartsWith("Kill Dracula")) return;
            if (!line.StartsWith("Nocturne path progress:")) continue;
            // After the prefix, tokens are separated by double spaces. Only "[x]" (done) and "[>]"
            // (next) tokens change a tier, and all other tokens are skipped.
            string[] tokens = line.Substring("Nocturne path progress:".Length).Split(new[] { "  " }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string raw in tokens)
            {
                string token = raw.Trim();
                string? state = null;
                if (token.StartsWith("[x]")) state = "done";
                else if (token.StartsWith("[>]")) state = "next";
                else continue;
                // A token updates every tier whose name appears anywhere in it.
                for (int t = 0; t < Plugin.NocturneTiers.Count; t++)
                    if (token.IndexOf(Plugin.NocturneTiers[t].Name, StringComparison.Ordinal) >= 0) _tierStates[t] = state;
            }
            // Only the first progress line is used.
            return;
        }
    }

    private static void BuildNocturne()
    {
        float y = 0f;
        AddTitle("Nocturne Path", "After Dracula the path opens: five challengers, each stronger than the last. Tuned for a group of 5.", ref y);
        AddButton(_content!, 0f, y, 170f, 30f, "Refresh progress", Accent, 13f, RefreshNocturne);
        y += 42f;

        // Tier states are parsed again on each draw from the current captured lines.
        ParseNocturneProgress();
        bool sealedNoticeShown = false;
        // Shows the first sealed-path notice found; if there is none, a general hint is added
        // below the tiers instead.
        foreach (string line in ClientBridge.Captured)
            if (line.StartsWith("Kill Dracula")) { AddLabel(0f, y, ContentW, 22f, line, 12f, Dim, TextAlignmentOptions.Left); y += 28f; sealedNoticeShown = true; break; }

        for (int i = 0; i < Plugin.NocturneTiers.Count; i++)
        {
            var tier = Plugin.NocturneTiers[i];
            string state = i < _tierStates.Length ? _tierStates[i] : "locked";
            string badge;
            Color badgeColor;
            // Any state other than done or next is shown as Sealed.
            switch (state)
            {
                case "done": badge = "Defeated   "; badgeColor = Good; break;
                case "next": badge = "Next       "; badgeColor = AccentHot; break;
                default: badge = "Sealed     "; badgeColor = Dim; break;
            }
            AddLabel(0f, y, 90f, 30f, badge, 12f, badgeColor, TextAlignmentOptions.MidlineLeft);
            AddLabel(94f, y, 300f, 30f, tier.Name + "  (lvl " + tier.Level + ")", 13f, Text, TextAlignmentOptions.MidlineLeft);
            AddLabel(400f, y, 230f, 30f, Plugin.DescribeBossStats(Plugin.BossCatalog[tier.KitKey]), 10f, Dim, TextAlignmentOptions.MidlineLeft);
            string key = tier.Key;
            string kitKey = tier.KitKey;
            // Kit equips the tier's kit in full mode through ChooseBoss, which also marks it on
            // the Champions page.
            AddButton(_content!, 636f, y, 50f, 28f, "Kit", ButtonBg, 12f, () => ChooseBoss(kitKey, "all"));
            // Locked tiers draw Summon in the dim colour.
            AddButton(_content!, 692f, y, 60f, 28f, "Summon", state == "locked" ? Dim : Accent, 12f, () =>
            {
                ClientBridge.Send(".nocturne summon " + key);
                ClientBridge.Dirty = true;
            });
            y += 36f;
        }
        y += 10f;
        if (!sealedNoticeShown) AddLabel(0f, y, ContentW, 20f, "Kill Dracula to unseal the path, then summon each challenger and take its kit.", 11f, Dim, TextAlignmentOptions.Left);
    }

    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------

    private static void AddTitle(string title, string subtitle, ref float y)
    {
        // Advances y by 52 in total, so each page body starts at y=52 below its title and
        // subtitle.
        AddLabel(0f, y, ContentW, 28f, title, 19f, Text, TextAlignmentOptions.Left);
        y += 28f;
        AddLabel(0f, y, ContentW, 18f, subtitle, 11f, Dim, TextAlignmentOptions.Left);
        y += 24f;
    }

    private static void AddLabel(float x, float y, float width, float height, string value, float size, Color color, TextAlignmentOptions align)
    {
        // Labels always go under the content area, so Rebuild removes them with the rest of the
        // page.
        var rt = NewRect(_content!, "Label");
        Place(rt, x, y, width, height);
        AddText(rt, value, size, color, align);
    }

    /// <summary>
    /// Returns the button so callers such as the tab rail can reach its Image.
    /// </summary>
    private static Button AddButton(Transform parent, float x, float y, float width, float height, string label, Color color, float fontSize, Action action)
    {
        var rt = NewRect(parent, "Button");
        Place(rt, x, y, width, height);
        var image = rt.gameObject.AddComponent<Image>();
        image.color = color;
        var button = rt.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        ApplyColors(button);
        button.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(action));
        var labelRt = NewRect(rt, "Label");
        Fill(labelRt);
        AddText(labelRt, label, fontSize, Text, TextAlignmentOptions.Center);
        return button;
    }

    private static void ApplyColors(Button button)
    {
        // ColorBlock is a struct, so it is copied, edited and assigned back for the change to take
        // effect.
        var colors = button.colors;
        colors.normalColor = Color.white;
        // Tints multiply the Image colour, so white keeps the base colour, 1.3 lightens it on
        // hover and 0.75 darkens it while pressed.
        colors.highlightedColor = new Color(1.3f, 1.3f, 1.3f, 1f);
        colors.pressedColor = new Color(0.75f, 0.75f, 0.75f, 1f);
        colors.selectedColor = Color.white;
        colors.disabledColor = new Color(0.4f, 0.4f, 0.4f, 0.5f);
        colors.fadeDuration = 0.05f;
        button.colors = colors;
    }

    private static TextMeshProUGUI AddText(RectTransform rt, string value, float size, Color color, TextAlignmentOptions align)
    {
        var text = rt.gameObject.AddComponent<TextMeshProUGUI>();
        text.text = value;
        text.fontSize = size;
        text.color = color;
        text.alignment = align;
        // The text is not a raycast target, so clicks pass through to the button Image beneath it.
        text.raycastTarget = false;
        // Single line with an ellipsis, so long values are cut to fit their fixed boxes.
        text.enableWordWrapping = false;
        text.overflowMode = TextOverflowModes.Ellipsis;
        if (_font != null) text.font = _font;
        return text;
    }

    private static Image AddImage(RectTransform rt, Color color)
    {
        var image = rt.gameObject.AddComponent<Image>();
        image.color = color;
        return image;
    }

    private static RectTransform NewRect(Transform parent, string name)
    {
        var go = new GameObject(name);
        go.layer = UiLayer;
        var rt = go.AddComponent<RectTransform>();
        rt.SetParent(parent, false);
        // Anchors and pivot sit at the top-left corner, which is what Place's x and y coordinates
        // assume.
        rt.anchorMin = new Vector2(0f, 1f);
        rt.anchorMax = new Vector2(0f, 1f);
        rt.pivot = new Vector2(0f, 1f);
        rt.anchoredPosition = Vector2.zero;
        rt.sizeDelta = Vector2.zero;
        return rt;
    }

    private static void Place(RectTransform rt, float x, float y, float width, float height)
    {
        // y is negated, so callers give distances downward from the parent's top edge.
        rt.anchoredPosition = new Vector2(x, -y);
        rt.sizeDelta = new Vector2(width, height);
    }

    private static void Fill(RectTransform rt)
    {
        // Stretches the rectangle over the parent's full area; used for button labels.
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
    }

    private static void EnsureCatalogs()
    {
        // Each list is filled only while it is empty, so an empty catalog is tried again on the
        // next call.
        if (SortedKits.Count == 0)
        {
            foreach (var kit in Plugin.BossCatalog.Values) SortedKits.Add(kit);
            // Ordinal comparison keeps kit order independent of the current culture.
            SortedKits.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
        }
        if (SortedItems.Count == 0)
        {
            foreach (var item in Plugin.ItemCatalog.Values) SortedItems.Add(item);
            SortedItems.Sort((a, b) => a.Id.CompareTo(b.Id));
        }
        if (RuneTrees.Count == 0)
        {
            foreach (var rune in Plugin.RuneCatalog)
                if (!RuneTrees.Contains(rune.Tree)) RuneTrees.Add(rune.Tree);
            // The first tree found becomes the selected one, so the Runes page lists runes on
            // first open.
            if (RuneTrees.Count > 0) _runeTree = RuneTrees[0];
        }
    }
}
