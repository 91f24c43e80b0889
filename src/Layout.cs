using BepInEx;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnlockTree
{
    public static class Layout
    {
        /// Cell size in the content's local space (spacing folds in).
        public const float CW = 112;
        public const float CH = 104;

        // ── Dev-mode saved arrangement ───────────────────────────────────────────────
        // Values are OFFSETS from the auto-packed spot, applied on top of it — so the
        // saved file survives any future re-tiling of the library.

        private static Dictionary<string, float[]> _saved;
        private static string FilePath => Path.Combine(Paths.ConfigPath, "unlocktree.layout.json");

        public static Dictionary<string, float[]> Saved
        {
            get
            {
                if (_saved != null) return _saved;
                try
                {
                    // Dev mode: the live file in the config folder.
                    // Everyone else: the copy baked into the DLL, so every install
                    // arranges itself the same without touching the BepInEx config folder.
                    string text = null;
                    if (Plugin.DevMode.Value && File.Exists(FilePath))
                        text = File.ReadAllText(FilePath);
                    else
                    {
                        using var s = typeof(Layout).Assembly.GetManifestResourceStream("unlocktree.layout.json");
                        if (s != null) { using var r = new StreamReader(s); text = r.ReadToEnd(); }
                    }
                    if (text != null) _saved = JsonConvert.DeserializeObject<Dictionary<string, float[]>>(text);
                    // Only files carrying the "_v2" marker hold offsets. Any other file is dropped
                    // and the empty default is used.
                    if (_saved != null && !_saved.ContainsKey("_v2"))
                    {
                        Plugin.Log.LogWarning("old layout format (absolute positions) ignored");
                        _saved = null;
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning($"layout unreadable, using the automatic one: {e.Message}"); }
                // The fallback carries the marker itself, so a file saved from it is accepted on
                // the next load. The result is cached even after a failed read.
                return _saved ?? (_saved = new Dictionary<string, float[]> { ["_v2"] = new[] { 2f, 0 } });
            }
        }

        private static void Save()
        {
            // Outside dev mode, moves change only the in-memory copy.
            if (!Plugin.DevMode.Value) return;
            try { File.WriteAllText(FilePath, JsonConvert.SerializeObject(Saved, Formatting.Indented)); }
            catch (Exception e) { Plugin.Log.LogWarning(e.Message); }
        }

        public static string Key(string theme, string id) => $"{theme}|{id}";
        /// Saved-layout key for a sub-block, addressed by its "root" entry.
        public static string BlockKey(string from) => $"block:{from}";

        /// The offset stored for a node or block (zero when it sits on its auto spot).
        public static (float c, float r) Offset(string theme, string id) =>
            Saved.TryGetValue(Key(theme, id), out var o) ? (o[0], o[1]) : (0, 0);

        public static void Move(string theme, string id, float dc, float dr)
        {
            var (pc, pr) = Offset(theme, id);
            pc += dc; pr += dr;
            // A move that returns a node to within 0.01 of its auto spot deletes the key, so the
            // file lists only moved nodes.
            if (Math.Abs(pc) < 0.01f && Math.Abs(pr) < 0.01f) Saved.Remove(Key(theme, id));
            else Saved[Key(theme, id)] = new[] { pc, pr };
            Save();
        }

        public static void ResetTheme(string theme)
        {
            // Block offsets are stored as theme|block:…, so this prefix clears them as well.
            foreach (var k in Saved.Keys.Where(k => k.StartsWith(theme + "|")).ToList()) Saved.Remove(k);
            Save();
        }

        // ── Structural layout: recursive subtree packing ─────────────────────────────
        //
        // Each node's subtree is itself a compact shape built from the merge of its
        // children's shapes:
        //   * a leaf is a cell; one child continues in the same row;
        //   * a parent's leaf children are tiled in a grid to its right (two or more
        //     of them form a Block);
        //   * each subtree child sits one column to the right, dropped to the first
        //     row where it clears what is already placed.

        public static List<Block> Blocks = new List<Block>();

        public class Block
        {
            public string From;
            public float C, R;
            public int Cols;
            public int Rows;
            public List<string> Ids = new List<string>();
        }

        private class Shape
        {
            public List<(string id, int c, int r)> Cells = new List<(string, int, int)>();
            public List<Block> Blocks = new List<Block>();
            public Dictionary<int, (int min, int max)> Cols = new Dictionary<int, (int, int)>();
            public void Add(string id, int c, int r)
            {
                Cells.Add((id, c, r));
                Cols[c] = Cols.TryGetValue(c, out var e) ? (Math.Min(e.min, r), Math.Max(e.max, r)) : (r, r);
            }
            /// Smallest row delta at which `other` clears this shape in every column they share.
            public int Fit(Shape other, int gap)
            {
                int need = int.MinValue;
                foreach (var oc in other.Cols)
                    if (Cols.TryGetValue(oc.Key, out var m))
                        need = Math.Max(need, m.max + 1 + gap - oc.Value.min);
                // With no column in common there is nothing to clear, so the other shape is
                // aligned with this shape's top row, or row 0 when this shape is empty.
                return need == int.MinValue ? (Cols.Count == 0 ? 0 : Cols.Values.Min(x => x.min)) : need;
            }
            public void Merge(Shape o, int dc, int dr)
            {
                foreach (var (id, c, r) in o.Cells) Add(id, c + dc, r + dr);
                foreach (var b in o.Blocks) { b.C += dc; b.R += dr; Blocks.Add(b); }
            }
        }

        private static Shape Pack(View v, string id)
        {
            var s = new Shape();
            s.Add(id, 0, 0);

            var kids = v.Kids.TryGetValue(id, out var k) ? k : new List<string>();
            var leaves = kids.Where(c => !v.Kids.ContainsKey(c) || v.Kids[c].Count == 0).ToList();
            var subtrees = kids.Except(leaves).ToList();

            if (leaves.Count > 0)
            {
                int total = leaves.Count;
                // Up to five leaves make one row, and there are never more than three rows; for 7
                // leaves, rows = min(3, 11/5) = 2 and cols = ceil(7/2) = 4, and for 20 leaves it
                // is 3 rows by 7 columns.
                int rows = Math.Min(3, (total + 4) / 5), cols = (total + rows - 1) / rows;
                var block = new Block { From = id, C = 1, R = 0, Cols = cols, Rows = rows };
                for (int i = 0; i < leaves.Count; i++)
                {
                    s.Add(leaves[i], 1 + i % cols, i / cols);
                    block.Ids.Add(leaves[i]);
                }
                // A lone leaf gets a cell but no Block, so it moves only with its own offset and
                // its parent's.
                if (leaves.Count > 1) s.Blocks.Add(block);
            }

            foreach (var id2 in subtrees)
            {
                var kid = Pack(v, id2);
                // Clear everything already placed in the columns the child will occupy.
                var t = new Shape();
                foreach (var (cid, c, r) in kid.Cells) t.Add(cid, c + 1, r);
                // The child is shifted one column before fitting, so the test covers the columns
                // it will occupy. A node with no leaves keeps its first subtree on its own row,
                // and no subtree is ever lifted above the parent's row.
                int dr = s.Cells.Count == 1 ? 0 : Math.Max(s.Fit(t, 0), 0);
                s.Merge(kid, 1, dr);
            }
            return s;
        }

        /// Position of every node by id, in content-local cells (col, row).
        /// `Blocks` is repopulated with the packed block list.
        public static Dictionary<string, (float col, float row)> Place(View v)
        {
            var shape = new Shape();
            foreach (var root in v.Roots)
            {
                var c = Pack(v, root);
                // A gap of 1 leaves one empty row between root trees wherever they share a column.
                shape.Merge(c, 0, shape.Cells.Count == 0 ? 0 : Math.Max(shape.Fit(c, 1), 0));
            }

            // An id that appears twice in the tree throws here.
            var cells = shape.Cells.ToDictionary(x => x.id, x => ((float)x.c, (float)x.r));
            Blocks = shape.Blocks;

            var blockOf = new Dictionary<string, Block>();
            foreach (var b in Blocks) foreach (var id in b.Ids) blockOf[id] = b;

            // Cumulative dev-mode offset: a node's own, plus its block's (every member
            // of a block shares one), plus its parent's — so branches stay glued
            // together when one moves.
            var cum = new Dictionary<string, (float c, float r)>();
            (float c, float r) Off(string id)
            {
                if (cum.TryGetValue(id, out var o)) return o;
                o = Offset(v.Theme, id);
                if (blockOf.TryGetValue(id, out var b))
                {
                    var bo = Offset(v.Theme, BlockKey(b.From));
                    o = (o.c + bo.c, o.r + bo.r);
                }
                if (v.Parent.TryGetValue(id, out var p))
                {
                    var po = Off(p);
                    o = (o.c + po.c, o.r + po.r);
                }
                return cum[id] = o;
            }

            var placed = new Dictionary<string, (float, float)>();
            foreach (var kv in cells)
            {
                var o = Off(kv.Key);
                placed[kv.Key] = (kv.Value.Item1 + o.c, kv.Value.Item2 + o.r);
            }
            // A block is addressed by its root: this is what keeps its wiring, and
            // with it the owner's branch, glued to it when the block is dragged.
            foreach (var b in Blocks)
            {
                // The block's rectangle takes its root's cumulative offset plus the block's own
                // offset, so it follows the members it frames.
                var o = Off(b.From);
                var bo = Offset(v.Theme, BlockKey(b.From));
                b.C += o.c + bo.c;
                b.R += o.r + bo.r;
            }
            return placed;
        }
    }
}
