/*
 * Drives the whole plugin through the Play helpers the way a player would: start it, press and
 * hold keys, click, type and drag in the window, and open the inventory. After each step it reads
 * back the cfg file, the log, the rendered screen text and live Unity objects. Each fact starts
 * its own session with Play.Start or Play.Open, optionally passing a world edited as JSON or a cfg
 * text. The screen text shows a node as its label in brackets followed by its id, and a tab's
 * highlight in parentheses. The assertions match those patterns.
 */
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnlockTree;
using Xunit;

/// <summary>One test a job, as a player meets it through the host, then the rules of search, the
/// inventory button and the keys.</summary>
public class JobTests
{
    /// <summary>
    /// Reads the settings file fresh on each call, so it shows whatever the plugin has written to
    /// disk by that moment.
    /// </summary>
    static string Cfg => File.ReadAllText(Path.Combine(Paths.ConfigPath, "ixravex.unlocktree.cfg"));
    /// <summary>
    /// The file where dev-mode layout moves are stored; the dev-mode fact reads it back as JSON
    /// text.
    /// </summary>
    static string LayoutFile => Path.Combine(Paths.ConfigPath, "unlocktree.layout.json");
    /// <summary>
    /// Matches by game object name and skips inactive copies, so a widget on a hidden page or tab
    /// never matches; null when nothing active has that name.
    /// </summary>
    static RectTransform Widget(string name) =>
        Resources.FindObjectsOfTypeAll<RectTransform>().FirstOrDefault(r => r.name == name && r.gameObject.activeInHierarchy);
    /// <summary>
    /// Every button under the inventory, inactive ones included: four before the plugin adds its
    /// own, five after, and four again after unloading.
    /// </summary>
    static Button[] Row => InventoryGui.instance.GetComponentsInChildren<Button>(true);
    /// <summary>
    /// Single throws unless exactly one button has this name, so a duplicate added on a second
    /// inventory show fails the fact here.
    /// </summary>
    static Button UnlockButton => Row.Single(b => b.name == "UnlockTreeButton");
    /// <summary>
    /// Counts patched methods whose owners include the plugin's Harmony id: four while loaded, zero
    /// after unloading.
    /// </summary>
    static int Patched => Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid));

    [Fact]
    public void Load_binds_the_settings_applies_the_patches_and_logs()
    {
        Play.Start();
        Assert.Contains("Unlock Tree loaded", Play.Log);
        // Defaults must already be on disk after load, with the inventory offset stored as a JSON
        // object.
        Assert.Contains("ToggleKey = F7", Cfg);
        Assert.Contains("DevMode = false", Cfg);
        Assert.Contains("InventoryButtonOffset = {\"x\":0,\"y\":0}", Cfg);
        Assert.Equal(4, Patched);
    }

    [Fact]
    public void A_key_edited_in_the_cfg_is_the_toggle_key()
    {
        var h = Play.Start(cfg: "[General]\nToggleKey = F8\n");
        // The cfg given at start replaces the default key, so F7 does nothing and F8 opens; the
        // file keeps the edited value rather than rewriting the default.
        h.Press(KeyCode.F7);
        Assert.False(SagaWindow.IsOpen);
        h.Press(KeyCode.F8);
        Assert.True(SagaWindow.IsOpen);
        Assert.Contains("ToggleKey = F8", Cfg);
    }

    [Fact]
    public void F7_Escape_and_the_close_button_open_and_close_the_window_and_keep_the_menu_shut()
    {
        var h = Play.Start();
        h.Press(KeyCode.F7);
        Assert.True(SagaWindow.IsOpen);
        // An open window holds exactly one GUIManager input block and closing releases it; the
        // count must return to zero, not stay raised or go below.
        Assert.Equal(1, GUIManager.InputBlocks);
        h.Press(KeyCode.F7);
        Assert.False(SagaWindow.IsOpen);
        Assert.Equal(0, GUIManager.InputBlocks);
        // Destroyed while open, the window gives the game its input back.
        h.Press(KeyCode.F7);
        SagaWindow.Destroy();
        Assert.Equal(0, GUIManager.InputBlocks);

        h.Press(KeyCode.F7);
        h.Press(KeyCode.Escape);
        Assert.False(SagaWindow.IsOpen);
        // Escape closes the window and is used up there, so the game menu does not open on the
        // same press.
        Assert.False(Menu.IsVisible());
        // ✕ clicked in a frame whose Escape would open the game menu: a close, and the menu stays shut.
        h.Press(KeyCode.F7);
        h.Hold(KeyCode.Escape);
        Assert.True(h.Click("×"));
        Assert.False(SagaWindow.IsOpen);
        Assert.False(Menu.IsVisible());
        Assert.Equal(0, GUIManager.InputBlocks);
        // With the window shut, the next Escape reaches the game again and opens its menu.
        h.Press(KeyCode.Escape);
        Assert.True(Menu.IsVisible());

        // With no local player the window is shut and F7 does nothing.
        h.Press(KeyCode.Escape);
        h.Press(KeyCode.F7);
        Player.m_localPlayer = null;
        // One frame is enough for the open window to notice the missing player and close.
        h.Frame();
        Assert.False(SagaWindow.IsOpen);
        h.Press(KeyCode.F7);
        Assert.False(SagaWindow.IsOpen);
    }

    [Fact]
    public void Typing_in_the_search_is_text_input_to_the_game_and_Escape_clears_it_before_closing()
    {
        var h = Play.Open();
        Assert.False(TextInput.IsVisible());
        // Type reports whether the search took the text; from then on the game sees a visible text
        // input and chat focus.
        Assert.True(h.Type("wo"));
        Assert.True(TextInput.IsVisible());
        Assert.True(Chat.instance.HasFocus());
        // The first Escape only empties the search: the window stays open, the placeholder
        // returns, the hit rows go and text input is released. A second Escape closes the window.
        h.Press(KeyCode.Escape);
        Assert.True(SagaWindow.IsOpen);
        Assert.Contains("<Search…>", h.Screen());
        Assert.DoesNotContain("hit:", h.Screen());
        Assert.False(TextInput.IsVisible());
        h.Press(KeyCode.Escape);
        Assert.False(SagaWindow.IsOpen);
    }

    [Fact]
    public void F7_is_ignored_while_the_console_chat_text_input_or_search_has_focus()
    {
        var h = Play.Start();
        // Each focus source is set and then cleared before the next press, so all three are tested
        // one at a time; none may let F7 open the window.
        Console.Visible = true;
        h.Press(KeyCode.F7);
        Console.Visible = false;
        Chat.instance.Focused = true;
        h.Press(KeyCode.F7);
        Chat.instance.Focused = false;
        TextInput.Visible = true;
        h.Press(KeyCode.F7);
        TextInput.Visible = false;
        Assert.False(SagaWindow.IsOpen);
        // With the window open and text in the search, F7 is ignored, so the window stays open
        // instead of toggling shut.
        h.Press(KeyCode.F7);
        h.Type("wo");
        h.Press(KeyCode.F7);
        Assert.True(SagaWindow.IsOpen);
    }

    [Fact]
    public void The_inventory_gets_one_evenly_spaced_button_that_opens_the_window_instead_of_the_trophies()
    {
        var h = Play.Start(cfg: "[General]\nInventoryButtonOffset = {\"x\":0,\"y\":7}\n");
        // Showing, hiding and showing again must not add a second button; the row stays at five.
        h.ShowInventory();
        InventoryGui.instance.Hide();
        h.ShowInventory();
        Assert.Equal(5, Row.Length);
        var xs = Row.Select(b => b.transform.localPosition.x).OrderBy(x => x).ToList();
        // The four existing buttons and the new one are spread evenly, 45 apart and centred on
        // zero: -90, -45, 0, 45, 90.
        Assert.Equal(new[] { -90f, -45f, 0f, 45f, 90f }, xs);
        // The y of 7 comes from InventoryButtonOffset in the cfg given at start.
        Assert.Equal(7f, UnlockButton.transform.localPosition.y);
        Assert.Equal("Unlock Tree", UnlockButton.GetComponent<UITooltip>().m_text);
        var icon = UnlockButton.transform.Find("Image").GetComponent<Image>();
        // The icon is a 32-pixel texture tinted (0.8, 0.6, 0.3), compared to three decimals.
        Assert.Equal(32, icon.sprite.texture.width);
        Assert.Equal(0.8f, icon.color.r, 3);
        Assert.Equal(0.6f, icon.color.g, 3);
        Assert.Equal(0.3f, icon.color.b, 3);

        Assert.True(h.Click("Unlock Tree"));
        Assert.True(SagaWindow.IsOpen);
        // The button opens the window, closes the inventory and leaves no panel open.
        Assert.False(InventoryGui.instance.IsShown());
        Assert.Null(InventoryGui.instance.OpenPanel);
        // The trophies button it was copied from still opens the trophies.
        h.Press(KeyCode.F7);
        h.ShowInventory();
        h.Click("Trophies");
        Assert.Equal("Trophies", InventoryGui.instance.OpenPanel);
    }

    [Fact]
    public void The_shipped_tree_loads_from_the_DLL_and_reaches_every_era()
    {
        // Provider.Shipped is the tree carried in the DLL; the biome node of every era must be
        // reachable in it.
        var t = Provider.Shipped;
        Assert.Equal("shipped", t.Source);
        Assert.All(Tree.Eras, e => Assert.True(t.Get("biome:" + e).Reachable));
    }

    [Fact]
    public void The_live_tree_is_used_when_it_reaches_every_era_and_the_footer_says_which()
    {
        var h = Play.Open();
        // With an unedited world the live tree is used, and both the footer and the log say so.
        Assert.Contains("tree built from the game", h.Screen());
        Assert.Contains("built live from the game", Play.Log);

        var w = Play.World();
        ((Newtonsoft.Json.Linq.JObject)w["prefabs"]).Remove("Bonemass");
        h = Play.Open(w);
        Assert.Contains("tree shipped", h.Screen());
        Assert.Contains("live tree cannot reach Mountain", Play.Log);
    }

    [Fact]
    public void The_title_row_counts_the_players_progress()
    {
        var h = Play.Open();
        // Progress recomputed from the current tree gives the counter shown in the title row; the
        // test world is partly done, so the count is neither zero nor full.
        var p = Progress.Compute(Provider.Current);
        Assert.Contains($"{p.DoneCount} / {p.Total}", h.Screen());
        Assert.True(p.DoneCount > 0 && p.DoneCount < p.Total);
        // A done node shows its name in gold; an undiscovered boss shows only ? with its id, in
        // grey.
        Assert.Contains("[Wood] Wood (gold)", h.Screen());
        Assert.Contains("[?] mob:gd_king (grey)", h.Screen());
    }

    [Fact]
    public void Five_tabs_with_counts_show_their_theme_with_edges_and_the_frontier_selected()
    {
        // With the Ocean known, the first root is done; the page opens on a node to get next.
        var w = Play.World();
        ((Newtonsoft.Json.Linq.JArray)w["player"]["m_knownBiome"]).Add("Ocean");
        var h = Play.Open(w);
        var s = h.Screen();
        foreach (var tab in new[] { "Exploration", "Crafting", "Building", "Combat", "Food & farming" })
            Assert.Matches($@"\[{tab} \d+/\d+\]", s);
        Assert.Contains("[Flint] Flint", s);
        // Some node page is open at load, with its status line reading Available.
        Assert.Matches(@"\n(.+)\n  Available\n", s);
        Assert.True(h.Click("Building"));
        s = h.Screen();
        // Building turns gold and the shown nodes change: the workbench appears and Flint, from
        // Exploration, is gone.
        Assert.Matches(@"\[Building \d+/\d+\] btn \(gold\)", s);
        Assert.Contains("[Workbench] piece_workbench", s);
        Assert.DoesNotContain("[Flint] Flint", s);
        // The edges container holds drawn lines once the tab is shown.
        Assert.True(Widget("edges").childCount > 0);
    }

    [Fact]
    public void A_node_page_shows_status_ways_requirements_and_unlocks_and_hides_undiscovered_ones()
    {
        var h = Play.Open();
        h.Click("Crafting");
        Assert.True(h.Click("AxeFlint"));
        var s = h.Screen();
        // The flint axe is done in the test world; its way lists each material with a tick and a
        // count, and the station with a tick.
        Assert.Contains("Flint axe\n  Done\n", s);
        Assert.Contains("How to get it", s);
        Assert.Matches(@"✓ Wood ×\d+", s);
        Assert.Matches(@"✓ Flint ×\d+", s);
        Assert.Contains("✓ Workbench", s);
        h.Click("Exploration");
        Assert.True(h.Click("mob:gd_king"));
        s = h.Screen();
        // An undiscovered node keeps its name hidden as ?, and its page lists what it comes after
        // without naming the boss.
        Assert.Contains("?\n  Not discovered yet\n  \n  Comes after", s);
        Assert.DoesNotContain("The Elder", s);
    }

    [Fact]
    public void A_link_opens_its_node_on_its_own_tab()
    {
        var h = Play.Open();
        h.Click("Crafting");
        h.Click("AxeFlint");
        // Link follows a requirement shown on the page; Flint belongs to Exploration, so that tab
        // becomes the selected one.
        Assert.True(h.Link("Flint"));
        var s = h.Screen();
        Assert.Matches(@"\[Exploration \d+/\d+\] btn \(gold\)", s);
        Assert.Contains("\nFlint\n  Done\n", s);
    }

    [Fact]
    public void Search_ranks_discovered_hits_caps_them_at_ten_and_opens_the_one_picked()
    {
        var h = Play.Open();
        h.Type("wo");
        // Takes the id after each hit marker, up to the first space, keeping screen order.
        var hits = h.Screen().Split('\n').Where(l => l.Contains("] hit:")).Select(l => l.Substring(l.IndexOf("] hit:") + 6).Split(' ')[0]).ToList();
        // The name starts with it, the available first; then only the id holds it. Undiscovered
        // nodes are left out.
        Assert.Equal("ArrowWood", hits[0]);
        Assert.Contains("Wood", hits);
        // The last two hits, in this order, match only by id.
        Assert.Equal(new[] { "piece_workbench_ext2", "piece_workbench_ext1" }, hits.Skip(hits.Count - 2));
        Assert.DoesNotContain("YggdrasilWood", hits);
        // Escape empties the search, so each query below starts from an empty field.
        h.Press(KeyCode.Escape);
        h.Type("e");
        // One letter matches more than ten nodes; the list stops at ten and a line says how many
        // more there are.
        Assert.Equal(10, h.Screen().Split('\n').Count(l => l.Contains("] hit:")));
        Assert.Matches(@"…\d+ more, keep typing", h.Screen());
        h.Press(KeyCode.Escape);
        h.Type("zzz");
        Assert.Contains("No match among discovered steps", h.Screen());
        h.Press(KeyCode.Escape);

        h.Type("flint ax");
        // Return opens the top hit, here the flint axe, and clears the list.
        h.Press(KeyCode.Return);
        Assert.Contains("\nFlint axe\n  Done\n", h.Screen());
        Assert.DoesNotContain("hit:", h.Screen());
        h.Type("resin");
        Assert.True(h.Click("hit:Resin"));
        Assert.Contains("\nResin\n", h.Screen());
        // Picking a hit with the mouse also clears the field back to its placeholder.
        Assert.Contains("<Search…>", h.Screen());
    }

    [Fact]
    public void A_French_game_gets_French_text()
    {
        var w = Play.World();
        // The world language alone switches tab names, biome names, the footer and the inventory
        // tooltip.
        w["language"] = "French";
        var h = Play.Open(w);
        var s = h.Screen();
        Assert.Matches(@"\[Artisanat \d+/\d+\]", s);
        Assert.Contains("[◈ Prairies] biome:Meadows", s);
        Assert.Contains("arbre lu dans le jeu", s);
        h.ShowInventory();
        Assert.Equal("Arbre de progression", UnlockButton.GetComponent<UITooltip>().m_text);
    }

    [Fact]
    public void Dev_mode_arranges_every_node_saves_drags_and_resets_the_page()
    {
        var h = Play.Open();
        // Without dev mode there is no Arrange button, so Click returns false.
        Assert.False(h.Click("Arrange"));
        h = Play.Open(cfg: Play.Dev);
        Assert.Contains("[?] mob:gd_king", h.Screen());
        // Arrange names every node, bosses included, so nothing stays hidden as ?.
        Assert.True(h.Click("Arrange"));
        Assert.DoesNotContain("[?]", h.Screen());
        Assert.Contains("Arrange (dev)", h.Screen());
        Assert.Contains("[☠ The Elder] mob:gd_king", h.Screen());
        var before = Widget("biome:Ocean").anchoredPosition;
        // A drag of 104 pixels down is one row: the stored offset for Ocean on the explore tab is
        // column 0, row 1, keyed as theme|id.
        Assert.True(h.Drag("biome:Ocean", 0, -104));
        Assert.Equal(before.y - 104, Widget("biome:Ocean").anchoredPosition.y, 1);
        Assert.Contains("\"explore|biome:Ocean\": [\n    0.0,\n    1.0\n  ]", File.ReadAllText(LayoutFile).Replace("\r", ""));
        Assert.True(h.Click("Reset page"));
        // Reset page drops every stored explore offset and returns the node to where it started.
        Assert.DoesNotContain("explore|", File.ReadAllText(LayoutFile));
        Assert.Equal(before, Widget("biome:Ocean").anchoredPosition);
    }

    [Fact]
    public void The_games_fonts_and_slot_sprite_are_used()
    {
        Play.Open();
        // The title and the counter use the game's own fonts, and node frames use its slot sprite.
        var title = Widget("title").GetComponent<TMP_Text>();
        Assert.Equal("Valheim-Norsebold", title.font.name);
        Assert.Equal("Valheim-AveriaSerifLibre", Widget("count").GetComponent<TMP_Text>().font.name);
        Assert.Equal("slot", Widget("Wood").GetComponent<Image>().sprite.name);
    }

    [Fact]
    public void Items_pieces_and_levels_show_their_icons_on_nodes_and_search_rows()
    {
        var h = Play.Open();
        // Null when the icon child carries no Image.
        Sprite Icon(string id) => Widget(id).Find("icon").GetComponent<Image>()?.sprite;
        Assert.Equal("Wood", Icon("Wood").name);
        h.Click("Building");
        Assert.Equal("piece_workbench", Icon("piece_workbench").name);
        // A level node reuses its station's icon, and a biome has none.
        Assert.Equal("piece_workbench", Icon("piece_workbench@2").name);
        Assert.Null(Icon("biome:Meadows"));
        h.Type("wood");
        Assert.Equal("Wood", Icon("hit:Wood").name);
    }

    [Fact]
    public void Unloading_unpatches_and_removes_the_window_and_the_button()
    {
        var h = Play.Open();
        h.ShowInventory();
        // Unloading removes the patches, the window under CustomGUIFront, the added button and any
        // input block it held.
        h.Unload();
        Assert.Equal(0, Patched);
        Assert.Equal(0, GUIManager.CustomGUIFront.transform.childCount);
        Assert.Equal(4, Row.Length);
        Assert.Equal(0, GUIManager.InputBlocks);
    }
}
