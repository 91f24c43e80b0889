/*
 * Themes.Of gives a node a set of theme ids, chosen from its Kind, its item type and the "t" tags
 * of its options' How entries. View.Build takes a map from node ids to theme sets for the whole
 * tree. It keeps the reachable nodes in one theme and links each node to its nearest ancestor in
 * that theme. The result is a sorted forest with done and total counts.
 */
using System.Collections.Generic;
using System.Linq;
using ItemType = ItemDrop.ItemData.ItemType;

namespace UnlockTree;

/// <summary>
/// One node, several themes, from its kind, its item type and the ways it is obtained;
/// every node is in at least one theme.
/// </summary>
public static class Themes
{
    /// <summary>
    /// Each entry holds an id with English and French labels, and a biome node gets every id.
    /// </summary>
    public static readonly (string id, string en, string fr)[] All =
    {
        ("explore", "Exploration", "Exploration"), ("craft", "Crafting", "Artisanat"),
        ("build", "Building", "Construction"), ("combat", "Combat", "Combat"),
        ("food", "Food & farming", "Cuisine & culture"),
    };
    static readonly HashSet<int> Weapons = new() { (int)ItemType.OneHandedWeapon, (int)ItemType.Bow, (int)ItemType.TwoHandedWeapon, (int)ItemType.Attach_Atgeir, (int)ItemType.TwoHandedWeaponLeft, (int)ItemType.Shield };
    static readonly HashSet<int> Armour = new() { (int)ItemType.Helmet, (int)ItemType.Chest, (int)ItemType.Legs, (int)ItemType.Shoulder, (int)ItemType.Utility };
    static readonly HashSet<int> Ammo = new() { (int)ItemType.Ammo, (int)ItemType.AmmoNonEquipable };
    /// <summary>
    /// These tags are matched only against bestHow, the first tag of the node's best option.
    /// </summary>
    static readonly HashSet<string> Gather = new() { "pick", "mine", "chop", "break", "loot", "fish", "drop", "spawn", "roam", "buy" };
    static readonly HashSet<string> FoodStations = new() { "piece_cauldron", "piece_cookingstation", "piece_cookingstation_iron", "piece_oven", "fermenter", "piece_preptable", "piece_MeadCauldron" };

    public static HashSet<string> Of(Tree t, Node n)
    {
        var s = new HashSet<string>();
        // Tags from every option are collected, but bestHow looks only at the first tag of the best
        // option.
        var how = n.Options.SelectMany(o => o.How).Select(h => (string)h["t"]).ToList();
        string bestHow = n.Best?.How.Select(h => (string)h["t"]).FirstOrDefault();
        // True when any tag of any option is craft or convert.
        bool makes = how.Contains("craft") || how.Contains("convert");
        switch (n.Kind)
        {
            case "biome": foreach (var a in All) s.Add(a.id); break;
            case "gate":  s.Add("explore"); s.Add("combat"); break;
            case "boss": case "mob": s.Add("combat"); if (n.Kind == "boss") s.Add("explore"); break;
            case "piece": case "level": case "station":
                s.Add("build"); if (n.Kind != "piece") s.Add("craft");
                // Station is used when set, else the node's own Id, so a node with Id "piece_oven"
                // and no Station still gets food.
                if (FoodStations.Contains(n.Station ?? n.Id)) s.Add("food");
                break;
            case "tool": s.Add("craft"); s.Add("explore"); break;
            case "item":
                int ty = n.ItemType;
                if (Weapons.Contains(ty) || Armour.Contains(ty) || Ammo.Contains(ty)) { s.Add("combat"); if (makes) s.Add("craft"); }
                else if (ty == (int)ItemDrop.ItemData.ItemType.Consumable) s.Add("food");
                else if (ty == (int)ItemDrop.ItemData.ItemType.Trophy) s.Add("combat");
                else if (ty == (int)ItemDrop.ItemData.ItemType.Tool || ty == (int)ItemDrop.ItemData.ItemType.Torch) { s.Add("craft"); s.Add("explore"); }
                else
                {
                    // && binds before ||, so explore is added when the best first tag is a
                    // gathering tag or when nothing makes the item. For example, an item with only
                    // a craft option gets craft alone.
                    if (bestHow != null && Gather.Contains(bestHow) || !makes) s.Add("explore");
                    if (makes) s.Add("craft");
                }
                // This runs for every item type, so a weapon can be food too if it grows or needs
                // a food station. When a requirement has no node, or its node has no Station, the
                // requirement id itself is checked.
                if (how.Contains("grow") || n.Options.Any(o => o.Req.Any(r => FoodStations.Contains(t.Get(r)?.Station ?? r)))) s.Add("food");
                break;
            default: s.Add("explore"); break;
        }
        return s;
    }
}

public class View
{
    public string Theme;
    public Dictionary<string, Look> Shown = new();
    public Dictionary<string, string> Parent = new();
    public Dictionary<string, List<string>> Kids = new();
    public List<string> Roots = new();
    public int Done, Total;

    /// <summary>The theme's reachable nodes, each hung under its nearest ancestor in the same theme.</summary>
    public static View Build(Tree t, Progress p, string theme, Dictionary<string, HashSet<string>> themes)
    {
        // Ids missing from the map count as outside the theme.
        bool In(string id) => themes.TryGetValue(id, out var s) && s.Contains(theme);
        // the nearest ancestor that is in the theme too, stopping if the parents loop
        string Ancestor(Node x)
        {
            var seen = new HashSet<string>();
            // seen.Add returns false on an id already visited, which ends the walk on a parent
            // cycle.
            for (var a = t.Get(x.Parent); a != null && seen.Add(a.Id); a = t.Get(a.Parent))
                if (In(a.Id)) return a.Id;
            return null;
        }
        int BiomeLast(string id) => t.Nodes[id].Kind == "biome" ? 1 : 0;
        var v = new View { Theme = theme };
        var nodes = t.Nodes.Values.Where(n => n.Reachable && In(n.Id)).ToList();
        // Ancestors are found before the reachability filter, so a nearest in-theme ancestor that
        // is unreachable is not in Shown. The node then becomes a root instead of climbing
        // further.
        var under = nodes.ToDictionary(n => n.Id, Ancestor);
        v.Total = nodes.Count;
        v.Done = nodes.Count(n => p.IsDone(n.Id));
        // Every state other than Locked is drawn as Done.
        foreach (var n in nodes) v.Shown[n.Id] = p.Of(n.Id) == State.Locked ? Look.Locked : Look.Done;
        foreach (var id in v.Shown.Keys)
        {
            var par = under[id];
            // Nodes without an ancestor in the theme become roots.
            if (par != null && v.Shown.ContainsKey(par))
            {
                v.Parent[id] = par;
                if (!v.Kids.TryGetValue(par, out var k)) v.Kids[par] = k = new List<string>();
                k.Add(id);
            }
            else v.Roots.Add(id);
        }
        // Children are sorted with non-biomes before biomes, then by Depth, then by ordinal id.
        foreach (var l in v.Kids.Values) l.Sort((a, b) => BiomeLast(a).CompareTo(BiomeLast(b)) is var c && c != 0 ? c : t.Nodes[a].Depth.CompareTo(t.Nodes[b].Depth) is var d && d != 0 ? d : string.CompareOrdinal(a, b));
        // biome:Ocean comes first, then the other biomes, then the rest by Depth. OrderBy is
        // stable, so ties keep the Shown key order.
        v.Roots = v.Roots.OrderBy(r => r == "biome:Ocean" ? 0 : 1).ThenBy(r => t.Nodes[r].Kind == "biome" ? 0 : 1).ThenBy(r => t.Nodes[r].Depth).ToList();
        return v;
    }
}

public enum Look { Locked, Done }
