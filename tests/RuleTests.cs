/*
 * Checks the rules the plugin rests on, using small trees built by hand. The areas covered are
 * Tree.Solve for depth, era, parent and station levels; Provider for choosing between live and
 * shipped trees; and Progress for what counts as done. They also cover Themes and View for
 * splitting nodes into tabs, Text for names, ways and amounts, and Layout for stored offsets and
 * placement. Nodes are created with Make and Add, and Solve runs before any fact reads depth, best
 * option, parent or unlocks. Facts touching Progress, Provider or Layout first start a session
 * with Play.Start, because those read the player, the cfg and the config folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnlockTree;
using Xunit;

/// <summary>The rules the jobs rest on: solving, choosing the tree, progress, themes, text, layout.</summary>
public class RuleTests
{
    /// <summary>A node with one option per string, its requirements separated by spaces.</summary>
    static Node N(Tree t, string id, string kind, params string[] opts)
    {
        // A null token; each string becomes one option, and because empty entries are dropped, an
        // empty string gives an option with no requirements, as every root in these facts has.
        var n = t.Make(id, kind, null);
        foreach (var o in opts) n.Add(o.Split(' ', StringSplitOptions.RemoveEmptyEntries), null);
        return n;
    }

    static Node Level(Tree t, string id, int level, params string[] exts)
    {
        // A level node with no options of its own; Station, Level and Exts are what Solve builds
        // its option from, as the level fact shows.
        var n = N(t, id, "level");
        n.Station = "st"; n.Level = level; n.Exts = exts.ToList();
        return n;
    }

    /// <summary>
    /// Replaces the game's Localization with one for the given language, holding only these
    /// key=value pairs; a pair without '=' would fail on p[1].
    /// </summary>
    static void Lang(string language, params string[] pairs) =>
        Localization.instance = new Localization(language, pairs.Select(p => p.Split('=')).ToDictionary(p => p[0], p => p[1]));

    [Fact]
    public void Solve_depth_is_the_latest_requirement_plus_one_and_unlocks_follow_every_reachable_option()
    {
        var t = new Tree();
        N(t, "c", "item", "biome:Meadows b", "a ghost", "x");   // before what it needs
        N(t, "biome:Meadows", "biome", "");
        N(t, "a", "item", "biome:Meadows");
        N(t, "b", "item", "a");
        N(t, "x", "item", "ghost");
        N(t, "d", "item", "a", "b", "x");
        // Worked through: Meadows 0, a 1, b 2. "a ghost" needs a node that does not exist and x
        // needs ghost, so neither is reachable. c therefore takes its first option, max(0, 2) + 1
        // = 3. d's cheapest option is a, 1 + 1 = 2, beating b at 3. c being declared first shows
        // order of creation does not matter.
        t.Solve();
        Assert.Equal(new[] { 0, 1, 2, 3, 2 }, new[] { "biome:Meadows", "a", "b", "c", "d" }.Select(id => t.Nodes[id].Depth));
        Assert.Equal(new[] { "biome:Meadows", "b" }, t.Nodes["c"].Best.Req);
        Assert.False(t.Nodes["x"].Reachable);
        // Unlocks follow reachable options only: c needs a only in the dead option with ghost, so
        // a unlocks b and d alone; unreachable x has no entry.
        Assert.Equal(new[] { "b", "d" }, t.Unlocks["a"]);
        Assert.Equal(new[] { "c", "d" }, t.Unlocks["b"]);
        Assert.False(t.Unlocks.ContainsKey("x"));
    }

    [Fact]
    public void Solve_era_and_parent_come_from_the_best_option()
    {
        var t = new Tree();
        N(t, "biome:Meadows", "biome", "");
        N(t, "biome:Ocean", "biome", "");
        N(t, "mob:Eikthyr", "boss", "biome:Meadows");
        N(t, "biome:BlackForest", "biome", "mob:Eikthyr");
        N(t, "i1", "item", "biome:Meadows");
        N(t, "i2", "item", "i1");
        N(t, "i3", "item", "i2");
        N(t, "st", "station", "biome:Meadows");
        N(t, "late", "item", "i3 biome:BlackForest");
        N(t, "deep", "item", "i1 i2");
        N(t, "kind", "item", "i1 st");
        N(t, "best", "item", "biome:BlackForest", "i1");
        t.Solve();
        var era = new[] { "biome:Meadows", "biome:Ocean", "mob:Eikthyr", "biome:BlackForest", "late", "deep", "best" };
        // Meadows, Ocean and Eikthyr are era 0; BlackForest, reached through the boss, is era 1,
        // and so is late, which needs it. best could come through BlackForest (depth 3) or i1
        // (depth 2); the cheaper i1 option wins, so best stays in era 0.
        Assert.Equal(new[] { 0, 0, 0, 1, 1, 0, 0 }, era.Select(id => t.Nodes[id].Era));
        var parent = new[] { "biome:BlackForest", "late", "deep", "kind" };
        // The parent is taken from the best option: deep gets i2, its deeper requirement. late
        // gets BlackForest although i3 is deeper. kind's two requirements share depth 1, and the
        // station st is chosen.
        Assert.Equal(new[] { "mob:Eikthyr", "biome:BlackForest", "i2", "st" }, parent.Select(id => t.Nodes[id].Parent));
    }

    [Fact]
    public void Solve_levels_need_the_level_below_and_the_next_earliest_extension()
    {
        var t = new Tree();
        N(t, "biome:Meadows", "biome", "");
        N(t, "st", "station", "biome:Meadows");
        N(t, "e1", "piece", "st");
        N(t, "e0", "piece", "e1");
        N(t, "e2", "piece", "e0");
        // Extensions are passed out of order on purpose; by depth they run e1 2, e0 3, e2 4, and
        // each level takes the earliest one that no lower level has used.
        foreach (var l in new[] { 2, 3, 4, 5 }) Level(t, "st@" + l, l, "e2", "e0", "e1");
        t.Solve();
        // st@2 needs st and e1: max(1, 2) + 1 = 3; st@3 needs st@2 and e0: max(3, 3) + 1 = 4; st@4
        // needs st@3 and e2: max(4, 4) + 1 = 5.
        Assert.Equal(new[] { "st", "e1" }, t.Nodes["st@2"].Options.Single().Req);
        Assert.Equal(new[] { "st@2", "e0" }, t.Nodes["st@3"].Options.Single().Req);
        Assert.Equal(new[] { "st@3", "e2" }, t.Nodes["st@4"].Options.Single().Req);
        Assert.Equal(new[] { 3, 4, 5 }, new[] { 2, 3, 4 }.Select(l => t.Nodes["st@" + l].Depth));
        // Three extensions serve only three levels, so st@5 gets no option and is unreachable.
        Assert.Empty(t.Nodes["st@5"].Options);
        Assert.False(t.Nodes["st@5"].Reachable);
    }

    /// <summary>
    /// Each row edits the test world, then names the expected start of Provider.Why and the chosen
    /// tree's Source. Unedited, the live tree is used. Without Fader it misses DeepNorth. With only
    /// the bosses, it reaches every era but holds too few nodes next to the shipped tree. With
    /// ZoneSystem cleared, the build fails.
    /// </summary>
    [Theory]
    [InlineData("", "built live from the game", "live")]
    [InlineData("boss", "live tree cannot reach DeepNorth - using the shipped tree", "shipped")]
    [InlineData("few", "live tree reaches only 16 nodes (shipped: 27) - using the shipped tree", "shipped")]
    [InlineData("throw", "live build failed: game databases not ready - using the shipped tree", "shipped")]
    public void Provider_uses_the_live_tree_only_when_it_holds(string edit, string why, string source)
    {
        var w = Play.World();
        var bosses = new[] { "Eikthyr", "gd_king", "Bonemass", "Dragon", "GoblinKing", "SeekerQueen", "Fader" };
        if (edit == "boss") ((JObject)w["prefabs"]).Remove("Fader");
        if (edit == "few")
        {
            // Only the bosses, each roaming the era biome before its own: every era biome, few nodes.
            w["prefabs"] = new JObject(bosses.Select(b => new JProperty(b, new JObject { ["Character"] = w["prefabs"][b]["Character"] })));
            // Boss i spawns in Tree.Eras[i], so each era biome gets a way in.
            w["spawnLists"] = new JArray(new JObject { ["m_spawners"] = new JArray(bosses.Select((b, i) => new JObject { ["m_prefab"] = b, ["m_biome"] = Tree.Eras[i] })) });
        }
        Play.Start(w);
        // Clearing ZoneSystem before the first read makes the live build fail.
        if (edit == "throw") ZoneSystem.instance = null;
        var t = Provider.Current;
        // Cleared after the first read, a second read must still return the same object: the tree
        // is chosen once and kept.
        ZoneSystem.instance = null;
        Assert.Same(t, Provider.Current);
        Assert.StartsWith(why, Provider.Why);
        Assert.Equal(source, t.Source);
        // The same reason is written to the log behind the plugin's prefix.
        Assert.Contains("Unlock Tree: " + Provider.Why, Play.Log);
    }

    [Fact]
    public void Progress_reads_done_from_the_player_and_infers_the_rest()
    {
        var w = Play.World();
        w["player"] = JObject.Parse("{m_knownMaterial:['$item_wood'],m_knownRecipes:['$piece_chestwood'],m_knownStations:{'$piece_workbench':2},"
            + "m_knownBiome:['Meadows','Swamp'],m_trophies:['TrophyDeer']}");
        w["profile"] = JObject.Parse("{m_playerStats:[{m_enemyStats:[{Troll:1,Boar:0}],m_itemPickupStats:{Stone:1},"
            + "m_itemCraftStats:{Hammer:1},m_piecesPlacedStats:{wood_wall:1}}]}");
        Play.Start(w);
        var t = new Tree();
        // Like N, but also sets the token that Progress matches against the player's known lists.
        Node P(string id, string kind, string token, params string[] o)
        {
            var n = N(t, id, kind, o);
            n.Token = token;
            return n;
        }
        P("biome:Meadows", "biome", null, "");
        P("biome:Swamp", "biome", null, "mob:gd_king");
        P("biome:BlackForest", "biome", null, "mob:Eikthyr");
        P("core", "item", "$c", "deep");   // before Wood, which implies it: a second pass
        P("Wood", "item", "$item_wood", "core x1", "core x2", "ghost");
        // Stone is done only through the pickup stats; deep, x1 and x2 are left for inference.
        foreach (var id in new[] { "deep", "x1", "x2", "Stone" }) P(id, "item", "$unknown", "biome:Meadows");
        P("ghost", "item", "$g", "nowhere");
        P("Hammer", "item", "$item_hammer", "Wood");
        P("wood_wall", "piece", "$piece_woodwall", "Hammer");
        P("piece_chest_wood", "piece", "$piece_chestwood", "Hammer");
        P("piece_workbench", "station", "$piece_workbench", "Hammer");
        // Both levels share the workbench token; the player knows the workbench at level 2, so @2
        // is done and @3 is not.
        foreach (var l in new[] { 2, 3 }) P("piece_workbench@" + l, "level", "$piece_workbench", "piece_workbench").Level = l;
        foreach (var m in new[] { "Eikthyr", "gd_king", "Deer", "Troll", "Boar" })
            P("mob:" + m, m == "Eikthyr" || m == "gd_king" ? "boss" : "mob", null, "biome:Meadows").Prefab = m;
        P("mob:Greydwarf", "mob", null, "biome:BlackForest").Prefab = "Greydwarf";
        // Boar also gets a BlackForest option; its Meadows option still makes it available, and
        // its kill count of 0 leaves it not done.
        t.Nodes["mob:Boar"].Add(new[] { "biome:BlackForest" }, null);
        t.Solve();
        // Wood's reachable options, "core x1" and "core x2", both need core, so core is implied
        // done; ghost needs a missing node and is ignored. core's only option needs deep, so deep
        // is implied too, though created before Wood. x1 and x2 each sit in only one option and
        // are not implied.
        var p = Progress.Compute(t);
        var done = new[] { "biome:Meadows", "biome:Swamp", "Wood", "core", "deep", "Stone", "Hammer", "wood_wall", "piece_chest_wood",
            "piece_workbench", "piece_workbench@2", "mob:Eikthyr", "mob:Deer", "mob:Troll" };
        Assert.Equal(done.OrderBy(x => x), p.Done.Where(x => x.Value).Select(x => x.Key).OrderBy(x => x));
        Assert.Equal(new[] { "core", "deep" }, p.Implied.OrderBy(x => x));
        var open = new[] { "biome:BlackForest", "x1", "piece_workbench@3", "mob:gd_king", "mob:Boar" };
        // Each open node has one option wholly done: BlackForest after Eikthyr, workbench@3 after
        // @2, Boar through Meadows. Greydwarf needs only BlackForest, which is not done, so it
        // stays locked.
        Assert.All(open, id => Assert.Equal(State.Available, p.Of(id)));
        Assert.Equal(State.Locked, p.Of("mob:Greydwarf"));
        Assert.Equal(State.Done, p.Of("core"));
        Assert.False(p.Done.ContainsKey("ghost"));
        // 22 nodes minus the unreachable ghost gives a total of 21, of which 14 are done.
        Assert.Equal((14, 21), (p.DoneCount, p.Total));
    }

    /// <summary>
    /// Each row gives id, kind, item type, comma-separated ways, one requirement line shared by
    /// those ways, and the expected themes, compared in sorted order.
    /// </summary>
    [Theory]
    [InlineData("biome:X", "biome", -1, "start", "", "build combat craft explore food")]
    [InlineData("mob:B", "boss", -1, "summon", "", "combat explore")]
    [InlineData("forge", "station", -1, "build", "", "build craft")]
    [InlineData("piece_cauldron", "station", -1, "build", "", "build craft food")]
    [InlineData("Sword", "item", 3, "craft", "", "combat craft")]
    [InlineData("Sword", "item", 3, "drop", "", "combat")]
    [InlineData("Meat", "item", 2, "drop", "", "food")]
    [InlineData("Berries", "item", 1, "pick,craft", "", "craft explore")]
    [InlineData("Bronze", "item", 1, "convert", "", "craft")]
    [InlineData("Resin", "item", 1, "drop", "", "explore")]
    [InlineData("Stew", "item", 1, "craft", "piece_cauldron", "craft food")]
    [InlineData("Mead", "item", 1, "craft", "piece_cauldron@2", "craft food")]
    public void Themes_follow_kind_item_type_and_ways(string id, string kind, int type, string hows, string req, string expect)
    {
        var t = new Tree();
        // A cauldron level whose Station is the cauldron, so a craft needing piece_cauldron@2 gets
        // food just as one needing piece_cauldron does, as Stew and Mead show.
        t.Make("piece_cauldron@2", "level", null).Station = "piece_cauldron";
        var n = N(t, id, kind);
        n.ItemType = type;
        foreach (var h in hows.Split(',')) n.Add(req.Split(' ', StringSplitOptions.RemoveEmptyEntries), new JObject { ["t"] = h });
        // No Solve here, so Best is set by hand for Themes to read.
        n.Best = n.Options[0];
        Assert.Equal(expect.Split(' '), Themes.Of(t, n).OrderBy(x => x));
    }

    [Fact]
    public void View_hangs_each_node_under_its_nearest_ancestor_in_the_theme()
    {
        var t = new Tree();
        N(t, "biome:Meadows", "biome", "");
        N(t, "st", "station", "biome:Meadows");
        // Sword is crafted at st; Trophy has an empty option and becomes a root; Lost needs a
        // missing node and is unreachable.
        N(t, "Sword", "item").ItemType = 3;
        t.Nodes["Sword"].Add(new[] { "st" }, new JObject { ["t"] = "craft" });
        N(t, "Trophy", "item", "").ItemType = 13;
        N(t, "Lost", "item", "nowhere").ItemType = 3;
        t.Solve();
        var themes = t.Nodes.Values.ToDictionary(n => n.Id, n => Themes.Of(t, n));
        var p = new Progress();
        p.Done["biome:Meadows"] = true;
        p.St["biome:Meadows"] = State.Done;
        p.St["st"] = State.Available;
        // Only Meadows is done, and st is set available by hand. In craft, Sword hangs under st,
        // its nearest ancestor in that theme, and Meadows is the one root.
        var craft = View.Build(t, p, "craft", themes);
        Assert.Equal(new[] { "biome:Meadows" }, craft.Roots);
        Assert.Equal(("biome:Meadows", "st"), (craft.Parent["st"], craft.Parent["Sword"]));
        Assert.Equal(new[] { Look.Done, Look.Done, Look.Locked }, new[] { "biome:Meadows", "st", "Sword" }.Select(id => craft.Shown[id]));
        Assert.Equal((1, 3), (craft.Done, craft.Total));
        // st is not in the combat theme, so Sword skips it and hangs under Meadows; Trophy,
        // needing nothing, is a second root, and unreachable Lost is left off.
        var combat = View.Build(t, p, "combat", themes);
        Assert.Equal(new[] { "biome:Meadows", "Trophy" }, combat.Roots);
        Assert.Equal("biome:Meadows", combat.Parent["Sword"]);
        Assert.False(combat.Shown.ContainsKey("Lost"));
    }

    [Fact]
    public void Name_falls_back_from_the_game_to_the_tree_to_the_id()
    {
        var t = new Tree();
        t.Make("Wood", "item", "$item_wood");
        var r = t.Make("Resin", "item", "$item_resin");
        r.En = "Resin"; r.Fr = "Résine";
        t.Make("Odd", "item", "$odd");
        var tool = t.Make("tool:pickaxe@2", "tool", null);
        tool.Tool = "pickaxe"; tool.Tier = 2;
        var a = t.Make("tool:chop@1", "tool", null);
        a.Tool = "chop"; a.Tier = 1;
        Level(t, "st@3", 3).Token = "$piece_workbench";
        Level(t, "st@2", 2);
        var ids = new[] { "Wood", "Resin", "Odd", "tool:pickaxe@2", "tool:chop@1", "st@3", "st@2", "nothing" };
        Lang("English", "item_wood=Wood", "piece_workbench=Workbench");
        // Odd's token is not in the localization and it has no En, so its id is used. st@3 uses
        // its token's text plus the level. st@2 has no token and uses its station id. nothing is
        // not in the tree at all.
        Assert.Equal(new[] { "Wood", "Resin", "Odd", "Pickaxe tier 2", "Axe tier 1", "Workbench 3", "st 2", "nothing" }, ids.Select(id => Text.Name(t, id)));
        Lang("French", "item_wood=Bois", "piece_workbench=Établi");
        Assert.Equal(new[] { "Bois", "Résine", "Odd", "Pioche niveau 2", "Hache niveau 1", "Établi 3", "st 2", "nothing" }, ids.Select(id => Text.Name(t, id)));
        Lang("German");
        // A language other than English or French falls back to the En name.
        Assert.Equal("Resin", Text.Name(t, "Resin"));
    }

    [Fact]
    public void Way_describes_the_first_step_with_its_biome_and_place()
    {
        var t = new Tree();
        foreach (var (id, en, fr) in new[] { ("mob:Deer", "Deer", "Cerf"), ("biome:Meadows", "Meadows", "Prairies"),
            ("piece_workbench", "Workbench", "Établi"), ("mob:Eikthyr", "Eikthyr", "Eikthyr") })
        {
            var n = t.Make(id, "item", null);
            n.En = en; n.Fr = fr;
        }
        // Builds one option from space-separated requirements and a single way object; the
        // requirement supplies the mob or biome the sentence names.
        string W(string req, string how) => Text.Way(t, new Option { Req = req.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList(), How = { JObject.Parse(how) } });
        const string loc = ",loc:['Mystical altar','Autel mystique']";
        Lang("English");
        // Level 1 and an amount of 1 are left out, a null station reads as by hand, and a 100%
        // chance drops the percentage.
        Assert.Equal("Craft at Workbench (level 2), makes 3", W("", "{t:'craft',st:'piece_workbench',level:2,amount:3}"));
        Assert.Equal("Craft at Workbench", W("", "{t:'craft',st:'piece_workbench',level:1,amount:1}"));
        Assert.Equal("Craft by hand", W("", "{t:'craft',st:null,level:1,amount:1}"));
        Assert.Equal("Dropped by Deer (50%)", W("mob:Deer", "{t:'drop',chance:50}"));
        Assert.Equal("Dropped by Deer", W("mob:Deer", "{t:'drop',chance:100}"));
        Assert.Equal("Pick up Raspberry bush in Meadows (Mystical altar)", W("biome:Meadows", "{t:'pick',src:['Raspberry bush','Framboisier']" + loc + "}"));
        // A story way takes its boss from its own boss field and leaves out the biome and the
        // place.
        Assert.Equal("Next biome after defeating Eikthyr", W("biome:Meadows", "{t:'story',boss:'mob:Eikthyr'" + loc + "}"));
        Assert.Equal("Where every journey starts", W("biome:Meadows", "{t:'start'" + loc + "}"));
        Lang("French");
        Assert.Equal("Fabriquer à : Établi (niveau 2), donne 3", W("", "{t:'craft',st:'piece_workbench',level:2,amount:3}"));
        Assert.Equal("Ramasser : Framboisier, Prairies (Autel mystique)", W("biome:Meadows", "{t:'pick',src:['Raspberry bush','Framboisier']" + loc + "}"));
    }

    [Fact]
    public void Amounts_take_the_first_res_row_and_summon_counts_win()
    {
        Dictionary<string, int> A(params string[] hows) => Text.Amounts(new Option { How = hows.Select(JObject.Parse).ToList() });
        // Only the first way's res rows count, so the Wood 9 of the second is ignored.
        Assert.Equal(new Dictionary<string, int> { ["Wood"] = 3, ["Stone"] = 2 },
            A("{t:'craft',res:[['Wood',3],['Stone',2]]}", "{t:'craft',res:[['Wood',9]]}"));
        // A summon's n replaces the res count for its item: 2, not 5.
        Assert.Equal(new Dictionary<string, int> { ["TrophyDeer"] = 2 }, A("{t:'summon',n:2,item:'TrophyDeer',res:[['TrophyDeer',5]]}"));
        // An offer with no res still gives its item a count of one.
        Assert.Equal(new Dictionary<string, int> { ["AncientSeed"] = 1 }, A("{t:'offer',item:'AncientSeed'}"));
    }

    [Fact]
    public void Layout_moves_are_saved_to_the_config_folder_only_in_dev_mode()
    {
        Play.Start(cfg: Play.Dev);
        var file = Path.Combine(BepInEx.Paths.ConfigPath, "unlocktree.layout.json");
        // Moves add up per theme and key; BlockKey gives the block its own key, stored as
        // block:Wood.
        Layout.Move("craft", "Wood", 1, 0);
        Layout.Move("craft", Layout.BlockKey("Wood"), 0, 1);
        Layout.Move("food", "Wood", 2, 0);
        Assert.Contains("craft|block:Wood", File.ReadAllText(file));
        // Moving Wood back by -1 brings its craft offset to zero, and a zero offset is dropped
        // from the file.
        Layout.Move("craft", "Wood", -1, 0);
        Assert.DoesNotContain("craft|Wood", File.ReadAllText(file));
        // ResetTheme drops every craft key but keeps other themes and the _v2 marker.
        Layout.ResetTheme("craft");
        Assert.Equal(new[] { "_v2", "food|Wood" }, Layout.Saved.Keys.OrderBy(k => k));
        Assert.DoesNotContain("craft|", File.ReadAllText(file));

        Play.Start(cfg: Play.Dev);
        File.WriteAllText(Path.Combine(BepInEx.Paths.ConfigPath, "unlocktree.layout.json"), "{'_v2':[2,0],'craft|Wood':[3,1]}");
        // The file is written after start and still read here: with _v2 present, craft|Wood gives
        // (3, 1).
        Assert.Equal((3f, 1f), Layout.Offset("craft", "Wood"));

        Play.Start(cfg: Play.Dev);
        File.WriteAllText(Path.Combine(BepInEx.Paths.ConfigPath, "unlocktree.layout.json"), "{'craft|Wood':[3,1]}");
        // Without _v2 the file counts as the old format; offsets read as zero and the log says so.
        Assert.Equal((0f, 0f), Layout.Offset("craft", "Wood"));
        Assert.Contains("old layout format", Play.Log);

        Play.Start();
        // Outside dev mode a move still applies in memory, but no file is written.
        Layout.Move("craft", "Wood", 1, 0);
        Assert.Equal((1f, 0f), Layout.Offset("craft", "Wood"));
        Assert.False(File.Exists(Path.Combine(BepInEx.Paths.ConfigPath, "unlocktree.layout.json")));
    }

    [Fact]
    public void Place_adds_a_nodes_own_its_blocks_and_its_parents_offsets()
    {
        Play.Start();
        var v = new View { Theme = "t", Roots = { "a" } };
        v.Kids["a"] = new List<string> { "b", "c1", "c2" };
        v.Kids["b"] = new List<string> { "d" };
        foreach (var (kid, par) in new[] { ("b", "a"), ("c1", "a"), ("c2", "a"), ("d", "b") }) v.Parent[kid] = par;
        // With no stored moves, Place gives the automatic positions that the shifted ones are
        // compared against.
        var auto = Layout.Place(v);
        var block = (Layout.Blocks.Single().C, Layout.Blocks.Single().R);
        Layout.Move("t", "a", 1, 0);
        Layout.Move("t", Layout.BlockKey("a"), 0, 2);
        Layout.Move("t", "c1", 0, 0.5f);
        Layout.Move("t", "b", 0, 3);
        var at = Layout.Place(v);
        var ids = new[] { "a", "b", "c1", "c2", "d" };
        // a moves by its own (1, 0). a's block adds (0, 2) to c1 and c2, and c1 adds its own 0.5.
        // b takes a's column plus its own 3 rows but not the block's rows, and d carries b's
        // total.
        Assert.Equal(new[] { (1f, 0f), (1f, 3f), (1f, 2.5f), (1f, 2f), (1f, 3f) },
            ids.Select(id => (at[id].col - auto[id].col, at[id].row - auto[id].row)));
        // The block itself shifts by a's offset plus its own: one column and two rows.
        Assert.Equal((block.C + 1, block.R + 2), (Layout.Blocks.Single().C, Layout.Blocks.Single().R));
    }
}
