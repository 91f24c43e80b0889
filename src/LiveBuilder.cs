/*
 * Builds a `Tree` of unlock options from the running game's databases, and ends by merging in
 * selected options from a shipped tree. `Build` first collects prefabs and items into lookup
 * tables. It then works out which biomes each placed object appears in, which mob sets each global
 * key, and where mobs spawn. After that it adds how-to-get options to item, mob, piece and station
 * nodes. Nodes are created lazily by the local helpers `node`, `mob`, `tool`, `pieceNode` and
 * `station`. Those helpers read the tables built earlier, so the table-building steps must run
 * before the first call to any of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace UnlockTree
{
    /// Builds the unlock tree from the game's runtime databases (ObjectDB,
    /// ZNetScene, ZoneSystem), so items, mobs and pieces added by mods show
    /// up in the browser. Options bound to a location, and summon, offering,
    /// story and start steps, are carried over from the shipped tree.
    public static class LiveBuilder
    {
        /// Biome bits as used by the game's biome masks, with the names used
        /// in `biome:` node ids.
        private static readonly (int Bit, string Name)[] Biomes = {
            (1, "Meadows"), (8, "BlackForest"), (2, "Swamp"), (4, "Mountain"),
            (16, "Plains"), (256, "Ocean"), (512, "Mistlands"),
            (32, "AshLands"), (64, "DeepNorth")
        };

        /// Names of the biomes set in a biome mask.
        private static IEnumerable<string> Bits(int mask) =>
            Biomes.Where(b => (mask & b.Bit) != 0).Select(b => b.Name);

        /// "Serpent (1)" → "Serpent"; "Rock_destructible5" → "Rock".
        /// Numbered copies of the same prefab collapse to one name, and
        /// repeated adjacent words are dropped.
        private static string Pretty(string prefab) {
            // Drops numbered-copy suffixes: "Serpent (1)" loses " (1)". For "Rock_destructible5",
            // the next line strips "_destructible" to give "Rock5", and the digit pass below then
            // yields "Rock".
            string s = Regex.Replace(prefab ?? "", @"\s*\(\d+\)", "");
            s = Regex.Replace(s, @"(_frac|_new|_destructible)", "").Replace('_', ' ');
            // Splits camelCase at each lower-to-upper boundary, so one prefab word becomes
            // separate words before numbers and duplicates are handled.
            s = Regex.Replace(s, @"(?<=[a-z])(?=[A-Z])", " ");      // OffPath → Off Path
            // Removes digits that end a word right after letters ("Rock5"), as well as standalone
            // numbers ("02").
            s = Regex.Replace(s, @"(?<=[A-Za-z])\d+\b|\b\d+\b", ""); // Stone 02 → Stone
            var w = new List<string>();
            // Keeps a word only if it differs, ignoring case, from the word kept just before it,
            // so "Stone stone" becomes "Stone".
            foreach (var x in s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                if (w.Count == 0 || !string.Equals(w[w.Count - 1], x, StringComparison.OrdinalIgnoreCase))
                    w.Add(x);
            s = string.Join(" ", w);
            // Capitalises only the first character; a null or fully stripped prefab returns an
            // empty string.
            return s.Length > 0 ? char.ToUpper(s[0]) + s.Substring(1) : s;
        }

        /// Display name for a place: the localization token when there is
        /// one, the prefab's Pretty form otherwise.
        private static string Label(string prefab, string token) {
            // Only a token beginning with "$" counts as a localization key; any other name,
            // including a plain override name, falls back to the prettified prefab.
            return (string.IsNullOrEmpty(token) || !token.StartsWith("$")) ? Pretty(prefab) : token;
        }

        /// Builds a how-step: the kind (`t`) plus the given fields. Null
        /// values are dropped, so builders can pass everything and let absent
        /// pieces fall away; string sequences become arrays.
        static JObject H(string t, params (string, object)[] kv) {
            // Only null values are skipped, so an empty list (such as an `after` with no setters)
            // is still written as an empty array.
            var o = new JObject { ["t"] = t };
            foreach (var (k, v) in kv)
                if (v != null) o[k] = v is IEnumerable<string> s && !(v is string) ? (JToken)new JArray(s) : JToken.FromObject(v);
            return o;
        }

        /// <summary>
        /// Every node this method creates comes from the live databases; `shipped` is read only in
        /// the final merge block.
        /// </summary>
        public static Tree Build(Tree shipped) {
            var t = new Tree { Source = "live" };
            var db = ObjectDB.instance;
            var zn = ZNetScene.instance;
            var zs = ZoneSystem.instance;
            // Fails fast rather than building a partial tree when any of the three game singletons
            // is missing.
            if (db == null || zn == null || zs == null) throw new Exception("game databases not ready");

            // Prefab name to object; networked prefabs are added first and the first object with a
            // given name wins, so later duplicates are ignored.
            var prefabs = new Dictionary<string, GameObject>();
            foreach (var g in zn.m_prefabs.Concat(zn.m_nonNetViewPrefabs ?? new List<GameObject>()))
                if (g && !prefabs.ContainsKey(g.name)) prefabs[g.name] = g;

            // Item prefab name to its ItemDrop, kept only for entries that have the component; the
            // first entry per name wins.
            var items = new Dictionary<string, ItemDrop>();
            foreach (var go in db.m_items) {
                if (!go) continue;
                var id = go.GetComponent<ItemDrop>();
                if (id != null && !items.ContainsKey(go.name)) items[go.name] = id;
            }

            // One node per biome, with a lowercase token built from the name, e.g. "BlackForest"
            // gives "$biome_blackforest".
            foreach (var b in Biomes)
                t.Make("biome:" + b.Name, "biome", "$biome_" + b.Name.ToLower());

            // biomes each vegetation prefab is placed in
            var vegBiomes = new Dictionary<string, HashSet<string>>();
            // Disabled vegetation and entries without a prefab are skipped; each entry's biome
            // mask is expanded into names and merged with any earlier entries for the same prefab.
            foreach (var veg in zs.m_vegetation)
                if (veg.m_enable && veg.m_prefab) addAll(vegBiomes, veg.m_prefab.name, Bits((int)veg.m_biome));

            // --- world structure: what a placed object leaves behind --------
            var links = new Dictionary<string, HashSet<string>>();
            // Creates the set on first use; set union means repeated biomes or names collapse.
            void addAll(Dictionary<string, HashSet<string>> map, string key,
                IEnumerable<string> values) {
                if (!map.TryGetValue(key, out var set)) map[key] = set = new HashSet<string>();
                set.UnionWith(values);
            }
            // Rescans every prefab on each call, yielding the prefab name with its component of
            // type T; prefabs without that component are left out.
            IEnumerable<(string Id, T Comp)> all<T>() where T : Component =>
                prefabs.Values.Select(g => (g.name, g.GetComponent<T>())).Where(x => x.Item2 != null);
            // Records that placing object `a` can leave behind `g`; a missing `g` adds nothing.
            void link(string a, GameObject g) { if (g) addAll(links, a, new[] { g.name }); }

            // Together with the next two lines, this fills `links` with what a destroyed object,
            // felled tree or split log turns into.
            foreach (var (id, d) in all<Destructible>()) link(id, d.m_spawnWhenDestroyed);
            foreach (var (id, tr) in all<TreeBase>()) { link(id, tr.m_logPrefab); link(id, tr.m_stubPrefab); }
            // The propagation below repeats six times because each pass copies biomes only one
            // link further (tree to log, log to sub-log), so chains up to six hops deep inherit
            // the biomes of their placed root. The `ToList` copies avoid enumerating a set while
            // `addAll` adds to it.
            foreach (var (id, log) in all<TreeLog>()) link(id, log.m_subLogPrefab);
            // whatever a placed object leaves behind occurs in that object's biomes
            for (int i = 0; i < 6; i++)
                foreach (var kv in links)
                    if (vegBiomes.TryGetValue(kv.Key, out var bs))
                        foreach (var nested in kv.Value.ToList()) addAll(vegBiomes, nested, bs.ToList());

            // --- mobs: which kill sets which global key ---------------------
            var chars = all<Character>().ToDictionary(x => x.Id, x => x.Comp);
            // Global key to the id of the first mob found whose defeat sets it, e.g. "mob:X" for a
            // key set by prefab X; later mobs with the same key are ignored.
            var setter = new Dictionary<string, string>();
            foreach (var kv in chars)
                if (!string.IsNullOrEmpty(kv.Value.m_defeatSetGlobalKey) && !setter.ContainsKey(kv.Value.m_defeatSetGlobalKey))
                    setter[kv.Value.m_defeatSetGlobalKey] = "mob:" + kv.Key;
            // For N from 1 to 3, a requirement on key "HildirN" resolves to the same mob as
            // "BossHildirN", when such a setter exists.
            for (int k = 1; k <= 3; k++)
                if (setter.TryGetValue("BossHildir" + k, out var boss)) setter["Hildir" + k] = boss;

            // --- enemy spawns: world SpawnSystems + authored lists ----------
            var spawnOpts = new Dictionary<string, List<(string biome, string gk)>>();
            {
                // Spawn lists come from SpawnSystem components on prefabs and from every loaded
                // SpawnSystemList; `Distinct` drops a list found both ways.
                var lists = new List<SpawnSystemList>();
                foreach (var ss in all<SpawnSystem>().Select(x => x.Comp))
                    lists.AddRange(ss.m_spawnLists.Where(l => l));
                lists.AddRange(Resources.FindObjectsOfTypeAll<SpawnSystemList>());
                foreach (var list in lists.Distinct()) {
                    foreach (var sd in list.m_spawners) {
                        int bits = (int)sd.m_biome;
                        // Masks of -1, 0, or 65535 and above are skipped, so only spawners tied to
                        // a specific set of biomes produce roam options.
                        if (!sd.m_enabled || !sd.m_prefab || bits == -1 || bits == 0 || bits >= 65535) continue;
                        foreach (var b in Bits(bits)) {
                            if (!spawnOpts.TryGetValue(sd.m_prefab.name, out var lst))
                                spawnOpts[sd.m_prefab.name] = lst = new List<(string, string)>();
                            // A null required key is stored as "", which `settersOf` turns into no
                            // requirement; identical biome/key pairs are added only once.
                            if (!lst.Contains(("biome:" + b, sd.m_requiredGlobalKey ?? "")))
                                lst.Add(("biome:" + b, sd.m_requiredGlobalKey ?? ""));
                        }
                    }
                }
            }

            // --- mobs in the world: placed spawners and spawn areas ---------
            List<string> settersOf(string key) =>
                !string.IsNullOrEmpty(key) && setter.TryGetValue(key, out var who) ? new List<string> { who } : new List<string>();
            // Mob prefab to its spawns from placed spawners, each with its requirement list (biome
            // plus any key setter) and its prebuilt how-step.
            var placedOpts = new Dictionary<string, List<(List<string> biomes, JObject how)>>();
            void placedOf(string mobPrefab, string spawnerPrefab, string gkey) {
                // A spawner that is not placed as vegetation, directly or through `links`, gives
                // the mob nothing.
                if (!vegBiomes.TryGetValue(spawnerPrefab, out var bs)) return;
                foreach (var b in bs) {
                    var pre = new List<string> { "biome:" + b };
                    // Adds the mob that sets `gkey`, if any, so the option needs that kill as well
                    // as the biome.
                    pre.AddRange(settersOf(gkey));
                    if (!placedOpts.TryGetValue(mobPrefab, out var lst)) placedOpts[mobPrefab] = lst = new List<(List<string>, JObject)>();
                    // The label is always the prettified spawner prefab, since no token is passed.
                    lst.Add((pre, H("spawn", ("src", Label(spawnerPrefab, null)), ("after", settersOf(gkey)))));
                }
            }
            // Only creature spawners carry a required key; spawn-area entries below pass null.
            foreach (var (id, c) in all<CreatureSpawner>())
                if (c.m_creaturePrefab) placedOf(c.m_creaturePrefab.name, id, c.m_requiredGlobalKey);
            foreach (var (id, ar) in all<SpawnArea>())
                foreach (var p in ar.m_prefabs) if (p.m_prefab) placedOf(p.m_prefab.name, id, null);

            // Returns null for anything that is not a known item, so callers use `node(x) != null`
            // both as the item check and to ensure the node exists. Repeat calls reapply the same
            // type and prefab.
            Node node(string p) {
                if (p == null || !items.TryGetValue(p, out var it)) return null;
                var sh = it.m_itemData.m_shared;
                var n = t.Make(p, "item", sh.m_name);
                n.ItemType = (int)sh.m_itemType;
                n.Prefab = p;
                return n;
            }
            // Returns null for prefabs without a Character. The mob node gets its spawn options
            // only once, on the first call that finds it with no options.
            Node mob(string p) {
                if (!chars.TryGetValue(p, out var c)) return null;
                var n = t.Make("mob:" + p, c.m_boss ? "boss" : "mob", c.m_name);
                n.Prefab = p;
                // A node that already has options (for instance one just made from the shipped
                // tree) or is flagged -1 is returned unchanged, so spawn options are never added
                // twice.
                if (n.Options.Count > 0 || n.Level == -1) return n;
                n.Level = -1;      // marks the spawn options as built
                if (spawnOpts.TryGetValue(p, out var sp))
                    foreach (var s in sp) {
                        // Requirements are the biome plus the key setter, e.g. ("biome:Swamp", key
                        // set by mob:X) gives ["biome:Swamp", "mob:X"], which the next line sorts.
                        var pre = new List<string> { s.biome }; pre.AddRange(settersOf(s.gk));
                        n.Add(pre.OrderBy(x => x), H("roam", ("after", settersOf(s.gk))));
                    }
                // placed spawners count for every mob but bosses
                if (!c.m_boss && placedOpts.TryGetValue(p, out var pl))
                    foreach (var q in pl) n.Add(q.biomes.OrderBy(x => x), q.how);
                // Bosses get only roam options here; their placed-spawner entries are skipped.
                return n;
            }

            // --- mob drops --------------------------------------------------
            var mobDrops = new Dictionary<string, List<string>>();
            // Calling `mob(id)` both filters out non-character prefabs and builds the mob node
            // with its spawn options.
            foreach (var (id, cd) in all<CharacterDrop>()) {
                if (mob(id) == null) continue;
                // The drop list is kept in full, including zero-chance drops and non-item prefabs,
                // unlike the options added below.
                mobDrops[id] = cd.m_drops.Where(d => d.m_prefab).Select(d => d.m_prefab.name).ToList();
                foreach (var d in cd.m_drops)
                    if (d.m_prefab && d.m_chance > 0f) {
                        // Chance is stored as a percent rounded to one decimal, e.g. 0.333 gives
                        // 33.3.
                        var p = node(d.m_prefab.name);
                        if (p != null)
                            p.Add(new[] { "mob:" + id }, H("drop", ("chance", Math.Round(d.m_chance * 100f, 1)),
                                ("lo", d.m_amountMin), ("hi", d.m_amountMax)));
                    }
            }
            t.MobDrops = mobDrops;

            // Item names that are the output of at least one enabled recipe; only these can enter
            // the tool pools.
            var recOuts = new HashSet<string>(db.m_recipes.Where(r => r && r.m_enabled && r.m_item).Select(r => r.m_item.name));

            // Tool pools: craftable items that chop or mine, by tier.
            var tools = new Dictionary<string, Dictionary<string, int>> {
                { "pickaxe", new Dictionary<string, int>() },
                { "chop", new Dictionary<string, int>() }
            };
            // Items in each pool are keyed by prefab with their tool tier; an item that both chops
            // and mines enters both pools.
            foreach (var kv in items) {
                if (!recOuts.Contains(kv.Key)) continue;
                var sh = kv.Value.m_itemData.m_shared;
                switch (sh.m_itemType) {
                    // Ammo is kept out of the damage-based pools, but the bomb check after the
                    // switch still applies to it.
                    case ItemDrop.ItemData.ItemType.Ammo:
                    case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                        break;
                    default:
                        if (sh.m_damages.m_pickaxe > 0) tools["pickaxe"][kv.Key] = sh.m_toolTier;
                        if (sh.m_damages.m_chop > 0) tools["chop"][kv.Key] = sh.m_toolTier;
                        break;
                }
                // high-tier bombs break rock too
                if (kv.Key.Contains("Bomb") && sh.m_toolTier > 3)
                    tools["pickaxe"][kv.Key] = sh.m_toolTier;
            }
            // Creates "tool:kind@tier" once, e.g. "tool:pickaxe@2". It gives one option for each
            // pooled item whose tier is at least the asked tier, so items of tier 2 and 3 qualify
            // but tier 1 does not. The node exists even when no item qualifies.
            string tool(string kind, int tier) {
                var id = $"tool:{kind}@{tier}";
                if (!t.Nodes.ContainsKey(id)) {
                    var n = t.Make(id, "tool", null);
                    n.Tool = kind;
                    n.Tier = tier;
                    foreach (var kv in tools[kind])
                        if (kv.Value >= tier && node(kv.Key) != null)
                            n.Add(new[] { kv.Key }, H("tool", ("tier", kv.Value)));
                }
                return id;
            }

            // --- world objects: rocks, ore, trees, destructibles ------------
            foreach (GameObject go in prefabs.Values) {
                // Exactly one of the branches below describes the object, checked in order: rock,
                // multi-part rock, tree, log, destructible. Prefabs with none of these are
                // skipped.
                HitData.DamageModifiers? resist = null;
                bool damaged = false;
                string resource = null;
                var drops = new List<string>();
                int tier;
                if (go.GetComponent<MineRock>() is MineRock rock) {
                    tier = rock.m_minToolTier; resist = rock.m_damageModifiers;
                    drops.AddRange(Drops(rock.m_dropItems)); resource = rock.m_name;
                } else if (go.GetComponent<MineRock5>() is MineRock5 r5) {
                    tier = r5.m_minToolTier; resist = r5.m_damageModifiers;
                    drops.AddRange(Drops(r5.m_dropItems)); resource = r5.m_name;
                } else if (go.GetComponent<TreeBase>() is TreeBase log) {
                    // Trees and logs set `damaged`, which forces the chop path regardless of their
                    // resistances.
                    tier = log.m_minToolTier; resist = log.m_damageModifiers; damaged = true;
                    drops.AddRange(Drops(log.m_dropWhenDestroyed));
                } else if (go.GetComponent<TreeLog>() is TreeLog log2) {
                    tier = log2.m_minToolTier; resist = log2.m_damages; damaged = true;
                    drops.AddRange(Drops(log2.m_dropWhenDestroyed));
                } else if (go.GetComponent<Destructible>() is Destructible dtc) {
                    tier = dtc.m_minToolTier; resist = dtc.m_damages;
                    // A destroyed object's spawn counts as a drop only when it is an item;
                    // non-item spawns matter only for biome propagation through `links`.
                    if (dtc.m_spawnWhenDestroyed && items.ContainsKey(dtc.m_spawnWhenDestroyed.name))
                        drops.Add(dtc.m_spawnWhenDestroyed.name);
                } else continue;
                if (go.GetComponent<DropOnDestroyed>() is DropOnDestroyed dod)
                    drops.AddRange(Drops(dod.m_dropWhenDestroyed));
                // Keeps distinct drops that are known items, creating their nodes as it goes.
                var its = drops.Distinct().Where(x => node(x) != null).ToList();
                if (its.Count == 0) continue;
                // Objects never placed in the world, directly or as what a placed object leaves
                // behind, add no options.
                if (!vegBiomes.TryGetValue(go.name, out var bs)) continue;

                string toolId; JObject how;
                // Chop applies to trees and logs and to objects that only chop damages. Mine
                // applies when only pickaxe damages or a tool tier is required: a rock with
                // minimum tier 2 and mixed resistances still needs "tool:pickaxe@2". Everything
                // else is a plain break with no tool.
                if (damaged || (resist != null && Only(resist.Value, "chop"))) {
                    toolId = tool("chop", tier);
                    how = H("chop", ("src", Label(go.name, resource)));
                } else if ((resist != null && Only(resist.Value, "pickaxe")) || tier > 0) {
                    toolId = tool("pickaxe", tier);
                    how = H("mine", ("src", Label(go.name, resource)));
                } else {
                    toolId = null;
                    how = H("break", ("src", Label(go.name, resource)));  // fists or tools
                }
                // Each dropped item gets one option per biome, requiring that biome and, when set,
                // the tool node.
                var toolReq = toolId != null ? new List<string> { toolId } : new List<string>();
                foreach (var id in its) foreach (var b in bs)
                    t.Nodes[id].Add(toolReq.Concat(new[] { "biome:" + b }), how);
            }

            // --- pickables ---------------------------------------------------
            foreach (var (hp, pick) in all<Pickable>()) {
                // Pickables not placed in any biome are skipped; the picked item and extra drops
                // get one "pick" option per biome.
                if (!vegBiomes.TryGetValue(hp, out var bs)) continue;
                var carried = new List<string>();
                if (pick.m_itemPrefab) carried.Add(pick.m_itemPrefab.name);
                carried.AddRange(Drops(pick.m_extraDrops));
                foreach (var id in carried.Distinct())
                    if (node(id) != null)
                        foreach (var b in bs)
                            t.Nodes[id].Add(new[] { "biome:" + b }, H("pick", ("src", Label(hp, pick.m_overrideName))));
            }

            // --- buildables: the tool whose piece table holds each piece ---
            var toolFor = new Dictionary<string, string>();
            // Piece prefab to the first item whose build table lists it; a piece is buildable here
            // only if it appears in this map.
            foreach (var kv in items) {
                var bp = kv.Value.m_itemData.m_shared.m_buildPieces;
                if (!bp) continue;
                foreach (var pc in bp.m_pieces)
                    if (pc && !toolFor.ContainsKey(pc.name)) toolFor[pc.name] = kv.Key;
            }
            // Station prefab to the prefabs of its extensions, in scan order.
            var extOf = new Dictionary<string, List<string>>();
            foreach (var (ext, se) in all<StationExtension>())
                if (se.m_craftingStation) {
                    if (!extOf.TryGetValue(se.m_craftingStation.name, out var ls)) extOf[se.m_craftingStation.name] = ls = new List<string>();
                    ls.Add(ext);
                }

            // Returns null unless the prefab exists, some tool item builds it, and it has a Piece.
            // Pieces with a CraftingStation become "station" nodes.
            Node pieceNode(string p) {
                if (p == null || !prefabs.TryGetValue(p, out var g) || !toolFor.ContainsKey(p)) return null;
                var pc = g.GetComponent<Piece>();
                if (!pc) return null;
                bool isStation = g.GetComponent<CraftingStation>() != null;
                bool fresh = !t.Nodes.ContainsKey(p);
                var n = t.Make(p, isStation ? "station" : "piece", pc.m_name);
                n.Prefab = p;
                // Options are added only on the first call for this id, so the repeated lookups
                // made from station, conversion and produce code do not duplicate the build
                // option.
                if (fresh) {
                    var res = pc.m_resources.Where(r => r.m_resItem && node(r.m_resItem.name) != null).ToList();
                    var req = res.Select(r => r.m_resItem.name).ToList();
                    if (pc.m_craftingStation) {
                        // The required station is the level-1 node, i.e. the station piece itself,
                        // which recursively makes sure that piece is buildable too.
                        var st = station(pc.m_craftingStation.name, 1);
                        if (st != null) req.Add(st);
                    }
                    // The building tool joins the requirements only when it is a known item,
                    // although it is named in the step either way.
                    if (node(toolFor[p]) != null) req.Add(toolFor[p]);
                    n.Add(req, H("build", ("tool", toolFor[p]),
                        ("near", pc.m_craftingStation ? pc.m_craftingStation.name : null),
                        ("res", new JArray(res.Select(r => new JArray(r.m_resItem.name, r.m_amount))))));
                }
                return n;
            }
            // station levels: level 1 is the station piece itself, higher
            // levels are `station@level` nodes listing the station's extensions
            string station(string p, int lvl) {
                // Level 0 or 1 resolves to the station piece id, or null if that piece is not
                // buildable.
                if (lvl <= 1) return pieceNode(p) != null ? p : null;
                // Higher levels become "p@lvl" nodes, e.g. "p@3". The node is created once, with
                // no options of its own; it lists the buildable extensions of the station.
                var id = $"{p}@{lvl}";
                if (!t.Nodes.ContainsKey(id)) {
                    var name = prefabs.TryGetValue(p, out var g) && g.GetComponent<Piece>() is Piece pc ? pc.m_name : null;
                    var n = t.Make(id, "level", name);
                    n.Station = p;
                    n.Level = lvl;
                    n.Exts = (extOf.TryGetValue(p, out var ex) ? ex : new List<string>()).Where(e => pieceNode(e) != null).ToList();
                }
                return id;
            }
            void linkConversion(string st, GameObject from, GameObject to) {
                // A conversion counts only when its input and output are items and the host is a
                // buildable piece. The option requires both the input item and the host.
                if (!from || !to || node(from.name) == null) return;
                var p = node(to.name);
                if (p != null && pieceNode(st) != null)
                    p.Add(new[] { from.name, st }, H("convert", ("st", st), ("src", from.name)));
            }

            // conversions: smelters, fermenters, cooking stations
            foreach (var (host, smelter) in all<Smelter>())
                foreach (var c in smelter.m_conversion)
                    linkConversion(host, c.m_from && c.m_from.gameObject ? c.m_from.gameObject : null,
                              c.m_to && c.m_to.gameObject ? c.m_to.gameObject : null);
            // Fermenters are handled exactly like smelters: input item plus host piece.
            foreach (var (host, fer) in all<Fermenter>())
                foreach (var c in fer.m_conversion)
                    linkConversion(host, c.m_from && c.m_from.gameObject ? c.m_from.gameObject : null,
                              c.m_to && c.m_to.gameObject ? c.m_to.gameObject : null);
            // Cooking stations also follow the smelter pattern.
            foreach (var (host, cst) in all<CookingStation>())
                foreach (var c in cst.m_conversion)
                    linkConversion(host, c.m_from && c.m_from.gameObject ? c.m_from.gameObject : null,
                              c.m_to && c.m_to.gameObject ? c.m_to.gameObject : null);
            // produce of placed pieces
            foreach (var (host, sc) in all<SapCollector>()) {
                // Produce needs only the built host piece, not any input item.
                if (!sc.m_spawnItem) continue;
                var p = node(sc.m_spawnItem.name);
                if (p != null && pieceNode(host) != null)
                    p.Add(new[] { host }, H("produce", ("st", host)));
            }
            // Hives follow the same rule as sap collectors: the item needs only the host piece.
            foreach (var (host, bh) in all<Beehive>()) {
                if (!bh.m_honeyItem) continue;
                var p = node(bh.m_honeyItem.name);
                if (p != null && pieceNode(host) != null)
                    p.Add(new[] { host }, H("produce", ("st", host)));
            }
            // The plant prefab itself must be buildable; each grown prefab's picked item then gets
            // a "grow" option requiring it.
            foreach (var (seed, pl) in all<Plant>()) {
                if (pieceNode(seed) == null) continue;
                foreach (var g in pl.m_grownPrefabs ?? new GameObject[0]) {
                    // `PickedItem` returns null for grown prefabs without a Pickable, and
                    // `node(null)` returns null, so those are skipped.
                    var p = node(PickedItem(g));
                    if (p != null) p.Add(new[] { seed }, H("grow", ("st", seed)));
                }
            }
            // The lure is whatever the spawned wisp yields when picked; it requires the built
            // spawn piece.
            foreach (var (spot, ws) in all<WispSpawner>()) {
                string lure = PickedItem(ws.m_wispPrefab);
                var p = node(lure);
                if (p != null && pieceNode(spot) != null) p.Add(new[] { spot }, H("lure", ("st", spot)));
            }
            // fish: the first known bait, plus the rod when it is an item
            foreach (var kv in items) {
                // Only items with a Fish component get this option; `node` also creates the fish's
                // item node.
                var fish = kv.Value.GetComponent<Fish>();
                if (!fish || node(kv.Key) == null) continue;
                // Uses the first bait, in list order, that is a known item; a fish with no such
                // bait gets no option.
                var bait = fish.m_baits.FirstOrDefault(b => b.m_bait && node(b.m_bait.name) != null);
                if (bait != null)
                    t.Nodes[kv.Key].Add(node("FishingRod") != null ? new[] { "FishingRod", bait.m_bait.name }
                                                                   : new[] { bait.m_bait.name },
                        H("fish", ("bait", bait.m_bait.name)));
            }
            // trader stock: bought with coins once the required key is set
            foreach (var (ts, tr) in all<Trader>())
                foreach (var ti in tr.m_items) {
                    // Stock entries without a prefab are skipped.
                    if (!ti.m_prefab) continue;
                    var p = node(ti.m_prefab.name);
                    // Purchases are added only when "Coins" is an item. The requirements are Coins
                    // plus the mob that sets the entry's key, if any.
                    if (p != null && node("Coins") != null) {
                        var after = settersOf(ti.m_requiredGlobalKey);
                        p.Add(new[] { "Coins" }.Concat(after), H("buy", ("src", Label(ts, tr.m_name)),
                            ("price", ti.m_price), ("after", after)));
                    }
                }

            // --- recipes: ingredients plus the station at the required level
            foreach (var r in db.m_recipes) {
                // The `node` call in this check also creates the output's node, which the
                // `t.Nodes` lookup below relies on.
                if (!r || !r.m_enabled || !r.m_item || node(r.m_item.name) == null) continue;
                // Upgrade-only resources and non-item resources do not count as ingredients.
                var needs = r.m_resources.Where(x => x.m_resItem && !x.m_upgraderResource
                    && node(x.m_resItem.name) != null).ToList();
                // Station level is clamped to at least 1: a minimum of 0 or 1 gives the station
                // piece itself, while 3 gives "station@3".
                string st = r.m_craftingStation ? station(r.m_craftingStation.name, Math.Max(1, r.m_minStationLevel)) : null;
                var p = t.Nodes[r.m_item.name];
                // a recipe that needs only one ingredient gets one option per ingredient
                if (r.m_requireOnlyOneIngredient) {
                    // Each ingredient alone, plus the station, forms a separate option, and the
                    // step lists only that ingredient.
                    foreach (var rq in needs) p.Add(new[] { rq.m_resItem.name }.Concat(st != null ? new[] { st } : new string[0]), CraftStep(new[] { rq }, r));
                    continue;
                }
                // Otherwise a single option requires every ingredient plus the station.
                var c = needs.Select(x => x.m_resItem.name).ToList(); if (st != null) c.Add(st);
                p.Add(c, CraftStep(needs, r));
            }
            {
                // Counts the shipped options copied into the live tree, for the log line.
                int n = 0;
                foreach (var p in shipped.Nodes.Values)
                    foreach (var opt in p.Options)
                        // options bound to a location, and summon, offering,
                        // story and start steps, come from the shipped tree
                        if (opt.How.Any(h => h["loc"] != null)
                            || opt.How.Any(h => new[]{"summon","offer","story","start"}
                                .Contains((string)h["t"]))) {
                        // When the live tree lacks the owner, only gate, item and mob or boss
                        // nodes are recreated. Anything that still resolves to null is dropped.
                        var owner = t.Get(p.Id);
                        if (owner == null) {
                            // For mobs without a stored prefab, the 4-character "mob:" prefix is
                            // stripped from the id, e.g. "mob:X" gives "X".
                            if (p.Kind == "gate") owner = t.Make(p.Id, "gate", p.Token);
                            else if (p.Kind == "item") owner = node(p.Id);
                            else if (p.Kind == "mob" || p.Kind == "boss") owner = mob(p.Prefab ?? p.Id.Substring(4));
                            if (owner == null) continue;
                            // Names are copied here only for owners created in this block; the
                            // final pass covers the rest.
                            owner.En = p.En; owner.Fr = p.Fr;
                        }
                        foreach (var rq in opt.Req)
                            if (!t.Nodes.ContainsKey(rq)) {
                                // Missing requirements are created from live data when the shipped
                                // tree says they are items or mobs. Any other kind, such as a
                                // gate, is not created here.
                                var rn = shipped.Get(rq);
                                if (rn?.Kind == "item") node(rq);
                                else if (rn?.Kind == "mob" || rn?.Kind == "boss") mob(rn.Prefab ?? rq.Substring(4));
                            }
                        // kept only when every requirement exists in the live tree
                        if (opt.Req.All(r => t.Nodes.ContainsKey(r))) {
                            // Each how-step becomes its own option with the same requirements, so
                            // a shipped option with two steps yields two live options.
                            foreach (var h in opt.How.DefaultIfEmpty())
                                owner.Add(opt.Req, h);
                            n++;
                        }
                    }
                // Fills names that are still missing from the shipped node with the same id; names
                // already set are kept.
                foreach (var p in t.Nodes.Values) {
                    var shippedNode = shipped.Get(p.Id);
                    if (shippedNode != null) { p.En = p.En ?? shippedNode.En; p.Fr = p.Fr ?? shippedNode.Fr; }
                }
                Plugin.Log.LogInfo($"live tree: {t.Nodes.Count} nodes, {n} location options from the shipped tree");
            }
            return t;
        }

        /// True when every damage type other than `k` has no effect.
        static bool Only(HitData.DamageModifiers m, string k) {
            // Example: chop Normal and the other four Immune or Ignore gives true for "chop"; any
            // other modifier on blunt, slash, pierce or pickaxe gives false.
            return new Dictionary<string, HitData.DamageModifier> {
                { "blunt", m.m_blunt }, { "slash", m.m_slash }, { "pierce", m.m_pierce },
                { "chop", m.m_chop }, { "pickaxe", m.m_pickaxe }
            }.Where(x => x.Key != k).All(x => NoEffect(x.Value));
        }
        static bool NoEffect(HitData.DamageModifier m) =>
            m == HitData.DamageModifier.Immune || m == HitData.DamageModifier.Ignore;
        /// <summary>
        /// A null table or drop list gives an empty list; entries without an item are skipped.
        /// </summary>
        static List<string> Drops(DropTable dt) =>
            dt?.m_drops?.Where(d => d.m_item).Select(d => d.m_item.name).ToList() ?? new List<string>();
        /// <summary>
        /// Returns null when the object is missing, has no Pickable, or its Pickable has no item
        /// prefab.
        /// </summary>
        static string PickedItem(GameObject g) {
            var pk = g ? g.GetComponent<Pickable>() : null;
            return pk?.m_itemPrefab ? pk.m_itemPrefab.name : null;
        }
        /// <summary>
        /// The step's `level` is the recipe's raw minimum, which can be 0, while the requirement
        /// list uses the clamped station level; `res` lists only the requirements passed in.
        /// </summary>
        static JObject CraftStep(IEnumerable<Piece.Requirement> rs, Recipe r) =>
            H("craft", ("st", r.m_craftingStation ? r.m_craftingStation.name : null),
                ("level", r.m_minStationLevel), ("amount", r.m_amount),
                ("res", new JArray(rs.Select(x => new JArray(x.m_resItem.name, x.m_amount))))
            );

    }
}
