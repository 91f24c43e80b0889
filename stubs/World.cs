// The stand-in's loader of a sample world (stubs/world.json): builds what the game would have
// loaded - localization, global keys, vegetation, prefabs with their components, ObjectDB with
// recipes, spawn lists, fonts, the player's profile stats and the local player with its known
// lists. Generic: components are found by type name and filled by Newtonsoft, a prefab name
// standing for that prefab (or its component), a sprite name for a placeholder sprite.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using UnityEngine;

public static class World
{
    /// <summary>Builds the game's databases and player from this world (the host clears the last
    /// world's objects first).</summary>
    public static void Load(JObject w)
    {
        var refs = new Refs();
        var js = JsonSerializer.Create(new JsonSerializerSettings { ContractResolver = new AllFields(), Converters = { refs } });

        var lang = (string)w["language"] ?? "English";
        Localization.instance = new Localization(lang, w["translations"]?[lang]?.ToObject<Dictionary<string, string>>() ?? new Dictionary<string, string>());

        // every prefab first, so fields can name any of them; then their components' fields
        var prefabs = (JObject)w["prefabs"] ?? new JObject();
        foreach (var p in prefabs.Properties())
        {
            var g = new GameObject(p.Name);
            foreach (var c in ((JObject)p.Value).Properties())
                g.AddComponent(typeof(World).Assembly.GetType(c.Name) ?? throw new Exception($"{p.Name}: no component type {c.Name}"));
            refs.Prefabs[p.Name] = g;
        }
        foreach (var p in prefabs.Properties())
            foreach (var c in ((JObject)p.Value).Properties())
                js.Populate(c.Value.CreateReader(), refs.Prefabs[p.Name].GetComponent(typeof(World).Assembly.GetType(c.Name)));

        var all = refs.Prefabs.Values.ToList();
        ZNetScene.instance = new ZNetScene { m_prefabs = all };
        ObjectDB.instance = new ObjectDB { m_items = all.Where(g => g.GetComponent<ItemDrop>()).ToList() };
        Fill(js, ObjectDB.instance.m_recipes, w["recipes"]);
        ZoneSystem.instance = Fill(js, new ZoneSystem(), w["zone"]);
        w["spawnLists"]?.ToObject<List<SpawnSystemList>>(js);
        foreach (var f in w["fonts"] ?? new JArray()) new TMPro.TMP_FontAsset { name = (string)f };
        Game.instance = new Game(Fill(js, new PlayerProfile(), w["profile"]));
        var pl = new GameObject("Player");
        Player.m_localPlayer = Fill(js, pl.AddComponent<Player>(), w["player"]);
    }

    static T Fill<T>(JsonSerializer js, T o, JToken j) { if (j != null) js.Populate(j.CreateReader(), o); return o; }

    /// <summary>Public fields and the object's own private ones (the player's known lists).</summary>
    class AllFields : DefaultContractResolver
    {
        protected override List<MemberInfo> GetSerializableMembers(Type t) =>
            t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Cast<MemberInfo>().ToList();
        protected override JsonProperty CreateProperty(MemberInfo m, MemberSerialization ms)
        {
            var p = base.CreateProperty(m, ms);
            p.Writable = true;
            return p;
        }
    }

    /// <summary>A string names a prefab (as a GameObject or its component of the wanted type) or
    /// a sprite (one placeholder per name); an object makes a new asset (Recipe, PieceTable,
    /// SpawnSystemList).</summary>
    class Refs : JsonConverter
    {
        public readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
        readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();
        public override bool CanConvert(Type t) => typeof(UnityEngine.Object).IsAssignableFrom(t);
        public override bool CanWrite => false;
        public override void WriteJson(JsonWriter w, object v, JsonSerializer s) => throw new NotSupportedException();
        public override object ReadJson(JsonReader r, Type t, object existing, JsonSerializer s)
        {
            if (r.TokenType == JsonToken.Null) return null;
            if (r.TokenType == JsonToken.StartObject)
            {
                var o = (UnityEngine.Object)Activator.CreateInstance(t);
                s.Populate(r, o);
                return o;
            }
            var n = (string)r.Value;
            if (t == typeof(Sprite))
            {
                if (!sprites.TryGetValue(n, out var sp))
                    sprites[n] = sp = Sprite.Create(new Texture2D(4, 4) { name = n }, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
                return sp;
            }
            // a name with no prefab (say one a test removed) is a missing reference: null
            if (!Prefabs.TryGetValue(n, out var g) || t == typeof(GameObject)) return g;
            return g.GetComponent(t) ?? throw new JsonException($"prefab {n} has no {t.Name} (at {r.Path})");
        }
    }
}
