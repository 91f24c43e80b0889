/*
 * Add files one drop under this node, merging drops whose requirement lists have the same count
 * and members into one option.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace UnlockTree
{
    public partial class Node
    {
        /// Two drops that need the same items are one way, not two.
        public void Add(IEnumerable<string> req, JObject how)
        {
            var key = req.ToList();
            // Order is ignored: ["a","b"] matches an option holding ["b","a"].
            var o = Options.FirstOrDefault(x => x.Req.Count == key.Count && !x.Req.Except(key).Any() && !key.Except(x.Req).Any());
            if (o == null) Options.Add(o = new Option { Req = key });
            // A null how still records the option; equal how records are kept once, at most 12 per
            // option.
            if (how != null && o.How.Count < 12 && !o.How.Any(h => JToken.DeepEquals(h, how))) o.How.Add(how);
        }
    }
}
