/*
 * Works out which reachable nodes of a tree the local player has already done. It reads the
 * player's private known-material, recipe, station, biome and trophy collections by reflection,
 * plus the profile's kill, pickup, craft and placement stats. A first pass marks nodes done from
 * direct evidence for each kind. A fixed-point pass then marks as done every requirement shared by
 * all usable options of a done node. A last pass labels each reachable node Done, Available or
 * Locked and counts them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace UnlockTree
{
    /// <summary>
    /// Snapshot of the player's progress against one tree. Done holds every reachable node, Implied
    /// holds those set by inference, and St holds Done, Available or Locked.
    /// </summary>
    public class Progress
    {
        public readonly Dictionary<string, bool> Done = new Dictionary<string, bool>();
        public readonly HashSet<string> Implied = new HashSet<string>();
        public readonly Dictionary<string, State> St = new Dictionary<string, State>();
        public int DoneCount, Total;

        /// <summary>
        /// AccessTools.Field returns null for a field name it cannot find, so a missing field makes
        /// GetValue throw.
        /// </summary>
        static T Field<T>(object o, string field) { return (T)AccessTools.Field(o.GetType(), field).GetValue(o); }

        internal static string ItemName(string prefab)
        {
            var go = ObjectDB.instance.GetItemPrefab(prefab);
            // Returns the shared name of the item, which is what the known-material set is
            // compared against. It returns null when ObjectDB has no such prefab.
            return go ? go.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : null;
        }

        public static Progress Compute(Tree t)
        {
            // A key counts only when it is non-empty and set as a global key. Without a ZoneSystem
            // it is always false.
            bool World(string key) => !string.IsNullOrEmpty(key) && ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key);
            var p = new Progress();
            var pl = Player.m_localPlayer;
            // With no local player, Total stays 0 and Of reports every node as Locked.
            if (!pl) return p;
            var mats = Field<HashSet<string>>(pl, "m_knownMaterial");
            var pieces = Field<HashSet<string>>(pl, "m_knownRecipes");
            var stations = Field<Dictionary<string, int>>(pl, "m_knownStations");
            var biomes = new HashSet<string>(Field<HashSet<string>>(pl, "m_knownBiome"));
            var trophies = Field<HashSet<string>>(pl, "m_trophies");

            var kills = new HashSet<string>();
            var pickups = new HashSet<string>();
            var built = new HashSet<string>();
            // Stats are optional evidence. If reading them throws, the sets keep whatever was
            // gathered so far and the known-collections checks still run.
            try
            {
                foreach (var s in Game.instance.GetPlayerProfile().m_playerStats ?? new PlayerProfile.PlayerStats[0])
                    if (s != null)
                    {
                        foreach (var ek in s.m_enemyStats ?? new Dictionary<string, float>[0])
                            if (ek != null) kills.UnionWith(ek.Where(x => x.Value > 0).Select(x => x.Key));
                        if (s.m_itemPickupStats != null) pickups.UnionWith(s.m_itemPickupStats.Keys);
                        // Crafted items share the pickup set, so crafting an item marks its node
                        // done just as picking it up does.
                        if (s.m_itemCraftStats != null) pickups.UnionWith(s.m_itemCraftStats.Keys);
                        if (s.m_piecesPlacedStats != null) built.UnionWith(s.m_piecesPlacedStats.Keys);
                    }
            }
            catch (Exception e) { Plugin.Log.LogWarning("player stats unavailable: " + e.Message); }

            // dropSources counts how many creature prefabs list each drop. The Distinct call
            // ensures each creature counts once per item.
            var dropSources = new Dictionary<string, int>();
            var dropsOf = new Dictionary<string, List<string>>();
            foreach (var go in ZNetScene.instance.m_prefabs)
            {
                if (!go) continue;
                var cd = go.GetComponent<CharacterDrop>(); if (cd == null) continue;
                var list = cd.m_drops.Where(d => d.m_prefab).Select(d => d.m_prefab.name).Distinct().ToList();
                dropsOf[go.name] = list;
                foreach (var it in list) dropSources[it] = dropSources.TryGetValue(it, out var n) ? n + 1 : 1;
            }

            var reach = t.Nodes.Values.Where(x => x.Reachable).ToList();
            foreach (var n in reach)
            {
                var d = false;
                switch (n.Kind)
                {
                    case "item": d = mats.Contains(n.Token ?? "") || pickups.Contains(n.Id); break;
                    case "piece": d = pieces.Contains(n.Token ?? "") || built.Contains(n.Id); break;
                    // A station is done if it is known at level 1 or higher, is a known recipe, or
                    // has been placed.
                    case "station": d = (stations.TryGetValue(n.Token ?? "", out var lv) && lv >= 1) || pieces.Contains(n.Token ?? "") || built.Contains(n.Id); break;
                    // For example, Level 3 with a known station level of 2 is not done.
                    case "level": d = stations.TryGetValue(n.Token ?? "", out var have) && have >= n.Level; break;
                    // Substring(6) removes the six-character prefix of a biome id, leaving the
                    // biome name.
                    case "biome": d = biomes.Contains(n.Id.Substring(6)); break;
                    case "tool": d = n.Options.Any(o => o.Req.Count > 0 && mats.Contains(ItemName(o.Req[0]) ?? "-")); break;
                    case "boss": case "mob":
                        var mp = ZNetScene.instance.GetPrefab(n.Prefab)?.GetComponent<Character>();
                        d = kills.Contains(n.Prefab) || (mp && (kills.Contains(mp.m_name) || World(mp.m_defeatSetGlobalKey)));
                        if (!d && dropsOf.TryGetValue(n.Prefab ?? "", out var ds))
                            d = ds.Any(x => (x.StartsWith("Trophy") || dropSources[x] <= 2) && (mats.Contains(ItemName(x) ?? "-") || trophies.Contains(x)));
                        break;
                    // Substring(5) removes the five-character prefix, leaving the global key name.
                    case "gate": d = World(n.Id.Substring(5)); break;
                }
                p.Done[n.Id] = d;
            }

            // Whichever open option the player took, the requirements common to all of them must
            // already be satisfied. For example, options {A,B} and {A,C} imply A. Flags only go
            // from false to true, and only for nodes already in Done, so the loop ends.
            bool again = true;
            while (again)
            {
                again = false;
                foreach (var n in t.Nodes.Values)
                {
                    if (!p.Done.TryGetValue(n.Id, out bool on) || !on || n.Kind == "biome") continue;
                    var open = n.Options.Where(o => o.Req.All(r => t.Get(r)?.Reachable ?? false)).ToList();
                    if (open.Count == 0) continue;
                    // The intersection is seeded with the first open option's requirements.
                    var common = open.Skip(1).Aggregate((IEnumerable<string>)open[0].Req, (a, o) => a.Intersect(o.Req)).ToList();
                    foreach (var r in common) if (p.Done.TryGetValue(r, out bool d0) && !d0) { p.Done[r] = true; p.Implied.Add(r); again = true; }
                }
            }

            foreach (var n in reach)
            {
                // The indexer cannot miss, because the first pass added every reachable node.
                var on = p.Done[n.Id];
                // A node is Available if every requirement of some option is done. An option with no
                // requirements makes it Available at once.
                p.St[n.Id] = on ? State.Done
                    : n.Options.Any(o => o.Req.All(r => p.Done.TryGetValue(r, out bool d0) && d0)) ? State.Available : State.Locked;
                // Total counts only reachable nodes.
                p.Total++; if (on) p.DoneCount++;
            }
            return p;
        }

        /// <summary>
        /// A null id becomes an empty-string lookup and reads as not done.
        /// </summary>
        public bool IsDone(string id) => Done.TryGetValue(id ?? "", out bool v) && v;
        /// <summary>
        /// An id with no state, including an unreachable one, reads as Locked.
        /// </summary>
        public State Of(string id) => St.TryGetValue(id ?? "", out var s) ? s : State.Locked;
    }

    public enum State { Locked, Available, Done }
}
