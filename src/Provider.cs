/*
 * Caches two trees. The shipped tree is loaded and solved on first use. The current tree is built
 * live from the game on first access and kept only if it passes two checks; otherwise the shipped
 * tree is used. Why records the outcome.
 */
using System.Linq;

namespace UnlockTree
{
    public static class Provider
    {
        static Tree _shipped, _tree;

        public static Tree Shipped
        {
            get
            {
                if (_shipped == null) { _shipped = Tree.LoadShipped(); _shipped.Solve(); }
                return _shipped;
            }
        }

        public static Tree Current
        {
            get
            {
                if (_tree != null) return _tree;
                try
                {
                    var live = LiveBuilder.Build(Shipped);
                    live.Solve();
                    int reach = live.Nodes.Values.Count(n => n.Reachable);
                    int shipped = Shipped.Nodes.Values.Count(n => n.Reachable);
                    // The live tree is rejected if any era's biome node is unreachable, or if it
                    // reaches fewer than 80% of the shipped reachable count. For example, with 500
                    // shipped nodes it needs at least 400.
                    var dead = Tree.Eras.Where(e => live.Get("biome:" + e)?.Reachable != true).ToList();
                    if (dead.Count > 0) Why = "live tree cannot reach " + string.Join(", ", dead);
                    else if (reach < shipped * 0.8) Why = $"live tree reaches only {reach} nodes (shipped: {shipped})";
                    else { _tree = live; Why = $"built live from the game: {reach} nodes (shipped tree: {shipped})"; }
                }
                catch (System.Exception e) { Why = "live build failed: " + e.Message; Plugin.Log.LogError(e); }
                // A rejection and a thrown exception both end here. Why gets a suffix in either
                // case.
                if (_tree == null) { _tree = Shipped; Why += " - using the shipped tree"; }
                Plugin.Log.LogInfo("Unlock Tree: " + Why);
                return _tree;
            }
        }
        /// <summary>
        /// Only the current tree is cleared, so the next Current access rebuilds it while Shipped
        /// stays cached.
        /// </summary>
        public static void Reset() { _tree = null; }
        public static string Why = "";
    }
}
