using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace UnlockTree
{
    public class Option
    {
        public List<string> Req = new List<string>();
        public List<JObject> How = new List<JObject>();
    }

    public class Node
    {
        public string Id, Kind, Token;
        public string En, Fr, Prefab, Station, Tool;
        public int Level, Tier;
        public List<string> Exts;
        public int ItemType = -1;
        public List<Option> Options = new List<Option>();
        /// <summary>
        /// Depth stays int.MaxValue until the node is reached; Reachable depends on it.
        /// </summary>
        public int Era, Depth = int.MaxValue;

        /// Two drops that need the same items are one way, not two.
        public void Add(IEnumerable<string> req, JObject how)
        {
            var key = req.ToList();
            // Matches on the same requirements in any order.
            var o = Options.FirstOrDefault(x => x.Req.Count == key.Count && !x.Req.Except(key).Any());
            if (o == null) Options.Add(o = new Option { Req = key });
            // Ways are deduplicated by deep equality and capped at 12; any beyond that are dropped
            // without notice.
            if (how != null && o.How.Count < 12 && !o.How.Any(h => JToken.DeepEquals(h, how))) o.How.Add(how);
        }

        public Option Best;
        public string Parent;
        public bool Reachable => Depth != int.MaxValue;
    }
}
