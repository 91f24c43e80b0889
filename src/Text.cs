/*
 * Turns tree nodes and options into player-facing English or French text. Names prefer the game's
 * localization of a node's token, then the tree's own en/fr strings, then the raw id. Way turns an
 * option's first How entry into one sentence and appends clauses for biome, location, keys and
 * prerequisites. Amounts gathers per-item quantities.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace UnlockTree
{
    public static class Text
    {
        /// <summary>
        /// French is chosen only when the selected language is exactly "French". Every other
        /// language gets the English strings, although Loc still returns the game's own
        /// translation.
        /// </summary>
        public static bool Fr => Localization.instance != null && Localization.instance.GetSelectedLanguage() == "French";
        public static string L(string en, string fr) => Fr ? fr : en;

        static string Loc(string token)
        {
            if (string.IsNullOrEmpty(token) || Localization.instance == null) return null;
            var v = Localization.instance.Localize(token.StartsWith("$") ? token : "$" + token);
            // A "$" is added if missing. A result that is empty or begins with "[" is treated as a
            // failed lookup, and null is returned.
            return !string.IsNullOrEmpty(v) && !v.StartsWith("[") ? v : null;
        }

        public static string Name(Tree t, string id)
        {
            var n = t.Get(id); if (n == null) return id;
            switch (n.Kind)
            {
                // For example, Tool "pickaxe" with Tier 2 gives "Pickaxe tier 2". Any other Tool
                // value is named Axe.
                case "tool": return (n.Tool == "pickaxe" ? L("Pickaxe", "Pioche") : L("Axe", "Hache")) + L(" tier ", " niveau ") + n.Tier;
                // The name falls back to the raw Station id, followed by the level number.
                case "level": return (Loc(n.Token) ?? n.Station) + " " + n.Level;
                case "biome": return Loc(n.Token) ?? (Fr ? n.Fr : n.En) ?? id;
            }
            return Loc(n.Token) ?? (Fr ? n.Fr : n.En) ?? id;
        }

        public static string Src(JToken v)
        {
            if (v == null) return "";
            // An array source holds [English, French], and index 1 is used in French.
            if (v.Type == JTokenType.Array) return (string)v[Fr ? 1 : 0];
            var s = (string)v;
            // Only strings starting with "$" are localized, and the raw string is kept if that
            // fails.
            return s.StartsWith("$") ? Loc(s) ?? s : s;
        }

        public static string Description(Tree t, string id)
        {
            var go = ObjectDB.instance?.GetItemPrefab(id);
            var d = go ? go.GetComponent<ItemDrop>().m_itemData.m_shared.m_description : null;
            // The id is tried as an item prefab first, then as a piece. The result is null if
            // neither is found or the localization lookup fails.
            if (d == null) { var p = ZNetScene.instance?.GetPrefab(id)?.GetComponent<Piece>(); if (p != null) d = p.m_description; }
            return d == null ? null : Loc(d);
        }

        public static string Way(Tree t, Option o)
        {
            // Only the first How entry is used. An option without one gets an empty object, so
            // every field below takes its default.
            var h = o.How.FirstOrDefault() ?? new JObject();
            string N(string key) => h[key] == null ? "" : Name(t, (string)h[key]);
            var mob = o.Req.FirstOrDefault(r => r.StartsWith("mob:"));
            var biome = o.Req.FirstOrDefault(r => r.StartsWith("biome:"));
            // For example, craft with a station, level 2 and amount 3 gives "Craft at X (level 2),
            // makes 3".
            int level = (int?)h["level"] ?? 1, amount = (int?)h["amount"] ?? 1;
            string where;
            switch ((string)h["t"])
            {
                case "craft": where = h["st"] != null && h["st"].Type != JTokenType.Null ? L("Craft at ", "Fabriquer à : ") + N("st") + (level > 1 ? L($" (level {level})", $" (niveau {level})") : "") : L("Craft by hand", "Fabriquer à la main"); if (amount > 1) where += L($", makes {amount}", $", donne {amount}"); break;
                case "build": where = L("Build with the ", "Construire avec : ") + N("tool"); break;
                // The chance defaults to 100 and is shown only below 100.
                case "drop": var ch = (double?)h["chance"] ?? 100; where = L("Dropped by ", "Lâché par ") + Name(t, mob) + (ch < 100 ? $" ({ch}%)" : ""); break;
                case "mine": where = L("Mine ", "Miner : ") + Src(h["src"]); break;
                case "chop": where = L("Chop ", "Abattre : ") + Src(h["src"]); break;
                case "break": where = L("Break ", "Casser : ") + Src(h["src"]); break;
                case "pick": where = L("Pick up ", "Ramasser : ") + Src(h["src"]); break;
                case "loot": where = L("Loot from ", "Butin de : ") + Src(h["src"]); break;
                case "spawn": where = h["src"] != null ? L("Spawns from ", "Apparaît depuis : ") + Src(h["src"]) : L("Lives there", "Vit sur place"); break;
                case "roam": where = L("Roams", "Rôde"); break;
                case "summon": where = L($"Summon by offering {h["n"]}× ", $"Invoquer en offrant {h["n"]}× ") + N("item"); break;
                case "offer": where = L($"Open by offering {h["n"]}× ", $"Ouvrir en offrant {h["n"]}× ") + N("item"); break;
                // story and start return at once, so they skip the biome, location, key and after
                // clauses.
                case "story": return L("Next biome after defeating ", "Biome suivant après avoir vaincu ") + N("boss");
                case "start": return L("Where every journey starts", "Là où tout commence");
                case "tool": where = L($"Any tool of tier {h["tier"]}", $"Outil de niveau {h["tier"]}"); break;
                case "convert": where = L("Process in a ", "Transformer dans : ") + N("st"); break;
                case "produce": where = L("Collected from a ", "Récolté sur : ") + N("st"); break;
                case "grow": where = L("Grows from a planted ", "Pousse depuis : ") + N("st"); break;
                case "lure": where = L("Lured to a ", "Attiré par : ") + N("st"); break;
                case "fish": where = L("Fish with ", "Pêcher avec : ") + N("bait"); break;
                case "buy": where = L($"Buy from {Src(h["src"])} for {h["price"]} coins", $"Acheter à {Src(h["src"])} pour {h["price"]} pièces"); break;
                case "level": where = L("Previous level plus one more upgrade", "Niveau précédent plus une amélioration"); break;
                default: where = L("Get it", "Obtenir"); break;
            }
            // The biome comes from the option's requirements, not from the How entry.
            if (biome != null) where += L(" in ", ", ") + Name(t, biome);
            if (h["loc"] != null) where += " (" + Src(h["loc"]) + ")";
            foreach (var k in h["keys"] as JArray ?? new JArray()) where += L(", door locked with ", ", porte fermée par ") + Name(t, (string)k);
            foreach (var k in h["after"] as JArray ?? new JArray()) where += L(", after ", ", après ") + Name(t, (string)k);
            return where;
        }

        public static Dictionary<string, int> Amounts(Option o)
        {
            var r = new Dictionary<string, int>();
            foreach (var h in o.How)
            {
                // Rows are [id, count]. Across How entries the first row for an item wins.
                foreach (var row in h["res"] as JArray ?? new JArray()) if (!r.ContainsKey((string)row[0])) r[(string)row[0]] = (int)row[1];
                // A summon or offer item overwrites any earlier count, with n defaulting to 1.
                if (((string)h["t"] == "summon" || (string)h["t"] == "offer") && h["item"] != null) r[(string)h["item"]] = (int?)h["n"] ?? 1;
            }
            return r;
        }
    }
}
