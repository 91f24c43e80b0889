using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnlockTree
{
    /// <summary>A decision point in the game. An item OR a building OR a means, an achievement OR a boss.</summary>
    public partial class Node
    {
        public string Id;             /* item:Club · build:fire_pit · give:upgrade · do:kill:Eikthyr */
        public string Kind;
        public string Token;
        public string En, Fr;         /* player-text */
        public string Prefab;         /* game asset behind it, thumbnail */
        public int ItemType = -1;
        public string Station;        /* build requirement */
        public int Level;
        public string Tool;
        public int Tier;
        public List<string> Exts;     /* station extensions a level can be built on */
        public List<Option> Options = new List<Option>();

        /* filled by Solve() */
        public int Depth = int.MaxValue;   /* earliest age this contributes to */
        public Option Best;                /* the option that puts it there */
        public int Era = 99;               /* earliest biome whose HAND can reach this */
        public string Parent;              /* who better unlocks THIS — null if none */
        public bool Reachable => Depth != int.MaxValue;
    }

    /// <summary>One way of freeing up the node. ALL of Req must hold; How describes the way.</summary>
    public class Option
    {
        public List<string> Req = new List<string>();
        public List<JObject> How = new List<JObject>();
    }

    public class Tree
    {
        public Dictionary<string, Node> Nodes = new Dictionary<string, Node>();
        public string Source = "?";

        // ---------- loading ----------

        /* The pack the mod ships, embedded as a resource. */
        public static Tree LoadShipped()
        {
            // Throws if the embedded resource is missing, because the reader is then given a null
            // stream.
            using (Stream s = typeof(Tree).Assembly.GetManifestResourceStream("unlocktree.json"))
            using (StreamReader r = new StreamReader(s))
            {
                JObject pack = JObject.Parse(r.ReadToEnd());
                Tree t = new Tree { Source = "shipped" };
                foreach (JObject n in (JArray)pack["nodes"])
                {
                    Node nd = t.Make((string)n["id"], (string)n["kind"], (string)n["token"]);
                    nd.En = (string)n["en"];
                    nd.Fr = (string)n["fr"];
                    nd.Prefab = (string)n["prefab"];
                    // Absent numeric fields fall back to the same defaults the Node fields start
                    // with.
                    nd.ItemType = (int?)n["itype"] ?? -1;
                    nd.Station = (string)n["station"];
                    nd.Level = (int?)n["level"] ?? 0;
                    nd.Tool = (string)n["tool"];
                    nd.Tier = (int?)n["tier"] ?? 0;
                    // Anything other than an array leaves Exts null, and LevelOptions then leaves
                    // the level's options untouched.
                    nd.Exts = n["exts"]?.Type == JTokenType.Array ? n["exts"].Select(x => (string)x).ToList() : null;
                    foreach (JObject o in (JArray)n["options"])
                    {
                        Option op = new Option { Req = ((JArray)o["r"]).Select(x => (string)x).ToList() };
                        foreach (JObject h in (JArray)o["h"]) op.How.Add(h);
                        nd.Options.Add(op);
                    }
                }
                return t;
            }
        }

        public Tree() { }

        /* A node with no options YET must still exist — its requirements reference it. */
        public Node Make(string id, string kind, string token)
        {
            // The first call wins; the kind and token of a later call for an existing id are
            // ignored.
            if (!Nodes.TryGetValue(id, out Node n)) { n = new Node { Id = id, Kind = kind, Token = token }; Nodes[id] = n; }
            return n;
        }

        public Node Get(string id) => id != null && Nodes.TryGetValue(id, out Node n) ? n : null;

        public Dictionary<string, List<string>> MobDrops;

        // ---------- solving ----------

        /* ORDERED, earliest first. */
        public static readonly string[] Eras = { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "AshLands", "DeepNorth" };

        /* depth = the earliest age something contributes to. era = the earliest BIOME whose own
         * HAND gets there. */
        public void Solve()
        {
            int Depth(string id) => Nodes.TryGetValue(id, out Node n) ? n.Depth : int.MaxValue;
            foreach (Node n in Nodes.Values) { n.Depth = int.MaxValue; n.Best = null; n.Parent = null; }

            // Fixed-point relaxation. Depths only ever fall, so passes stop once nothing improves;
            // the cap bounds cycles.
            for (int pass = 0; pass < 300; pass++)
            {
                bool changed = false;
                foreach (Node n in Nodes.Values)
                {
                    // Rebuilt every pass, because which extension counts as earliest changes as
                    // their depths settle.
                    if (n.Kind == "level") LevelOptions(n);
                    foreach (Option o in n.Options)
                    {
                        // An option is as late as its latest requirement plus one. For example,
                        // requirements at 0 and 2 give 3; an empty Req gives 0.
                        int worst = 0; bool ok = true;        /* AND — the slowest part */
                        foreach (string r in o.Req)
                        {
                            int d = Depth(r);
                            // One unreachable requirement rules the whole option out for this
                            // pass.
                            if (d == int.MaxValue) { ok = false; break; }
                            worst = Math.Max(worst, d + 1);
                        }
                        // Strictly smaller only, so on a tie the option seen first stays Best.
                        if (ok && worst < n.Depth) { n.Depth = worst; n.Best = o; changed = true; }
                    }
                }
                if (!changed) break;
            }

            /* A biome's era is its place in Eras. Anything else takes the latest era among the
             * reachable requirements of its best option, and the one with the latest era, then
             * depth, then purpose becomes its parent. */
            Dictionary<string, int> prio = new Dictionary<string, int>
            { { "biome", 4 }, { "boss", 3 }, { "gate", 3 }, { "level", 2 }, { "station", 2 }, { "tool", 1 } };
            // A requirement is always at least one shallower than its dependent, so its Era is set
            // first.
            foreach (Node n in Nodes.Values.Where(x => x.Reachable).OrderBy(x => x.Depth))
            {
                if (n.Kind == "biome")
                {
                    // Drops the first six characters; a name not in Eras falls back to era 0.
                    string id = n.Id.Substring(6);                       /* id minus its prefix → Meadows */
                    int e = Array.IndexOf(Eras, id);
                    n.Era = e < 0 ? 0 : e;
                    continue;
                }
                List<string> needs = n.Best.Req.Where(r => Get(r)?.Reachable ?? false).ToList();
                // Era is inherited from the latest requirement; a node with no requirements sits
                // in the first era.
                n.Era = needs.Count == 0 ? 0 : needs.Max(r => Nodes[r].Era);
                if (needs.Count > 0)
                    n.Parent = needs.OrderByDescending(r => Nodes[r].Era)
                                    .ThenByDescending(r => Nodes[r].Depth)
                                    .ThenByDescending(r => prio.TryGetValue(Nodes[r].Kind, out int p) ? p : 0)
                                    .First();
            }

            // Biomes skipped the loop above, so they get a parent here: their deepest requirement
            // other than themselves.
            foreach (Node n in Nodes.Values.Where(x => x.Kind == "biome" && x.Reachable && x.Best != null))
            {
                List<string> need = n.Best.Req.Where(r => r != n.Id && (Get(r)?.Reachable ?? false)).ToList();
                if (need.Count > 0) n.Parent = need.OrderByDescending(r => Nodes[r].Depth).First();
            }

            /* What each requirement unlocks, along every option whose requirements are all reachable. */
            Unlocks.Clear();
            // Counts every fully reachable option, not just Best, so a node can appear under
            // several requirements.
            foreach (Node n in Nodes.Values.Where(x => x.Reachable))
                foreach (Option o in n.Options.Where(o => o.Req.All(r => r != n.Id && (Get(r)?.Reachable ?? false))))
                    foreach (string r in o.Req.Distinct().Where(r => r != n.Id))
                    {
                        if (!Unlocks.TryGetValue(r, out List<string> u)) Unlocks[r] = u = new List<string>();
                        if (!u.Contains(n.Id)) u.Add(n.Id);
                    }
        }

        public Dictionary<string, List<string>> Unlocks = new Dictionary<string, List<string>>();

        /* A level needs the station one level below, and one of its extensions, earliest first. */
        void LevelOptions(Node n)
        {
            if (n.Exts == null) return;
            List<string> exts = n.Exts.Where(e => Nodes.ContainsKey(e)).OrderBy(e => Nodes[e].Depth).ToList();
            // For example, level 3 needs the station's "@2" id plus the second-earliest extension;
            // level 2 needs the bare station id.
            int need = n.Level - 1;
            string levelBelow = need <= 1 ? n.Station : n.Station + "@" + need;
            /* keep how this level was described, if it was */
            List<JObject> how = n.Options.FirstOrDefault()?.How;
            // If the station or enough known extensions are missing, the level ends with no
            // options and stays unreachable.
            n.Options.Clear();
            if (exts.Count >= need && Nodes.ContainsKey(levelBelow))
                n.Options.Add(new Option { Req = new List<string> { levelBelow, exts[need - 1] }, How = how ?? new List<JObject>
                    { new JObject { ["t"] = "level", ["level"] = n.Level, ["exts"] = new JArray(n.Exts) } } });
        }
    }
}
