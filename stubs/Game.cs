// Stand-in for the game's data classes (global namespace, as in the game): the player and its
// profile, localization, the item/prefab/zone databases and the prefab components the plug-in
// reads. Enum values are the game's own. World.cs fills them from a sample world.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    HashSet<string> m_knownMaterial = new HashSet<string>(), m_knownRecipes = new HashSet<string>(),
        m_knownBiome = new HashSet<string>(), m_trophies = new HashSet<string>();
    Dictionary<string, int> m_knownStations = new Dictionary<string, int>();
}

/// <summary>
/// Game is a plain class built from a profile in this stub, unlike the game, where it is a
/// MonoBehaviour on a scene object.
/// </summary>
public class Game
{
    public static Game instance;
    PlayerProfile m_playerProfile;
    public Game(PlayerProfile profile) { m_playerProfile = profile; }
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public class PlayerProfile
{
    public PlayerStats[] m_playerStats;
    public class PlayerStats
    {
        public Dictionary<string, float>[] m_enemyStats;
        public Dictionary<string, float> m_itemPickupStats, m_itemCraftStats, m_piecesPlacedStats;
    }
}

public class Localization
{
    public static Localization instance;
    readonly string m_language;
    readonly Dictionary<string, string> m_translations;
    public Localization(string language, Dictionary<string, string> translations) { m_language = language; m_translations = translations; }
    public string GetSelectedLanguage() => m_language;
    /// <summary>Replaces each $token by its translation, or by [token] when it has none.</summary>
    public string Localize(string text) => text == null ? null : Regex.Replace(text, @"\$(\w+)",
        m => m_translations.TryGetValue(m.Groups[1].Value, out var v) ? v : "[" + m.Groups[1].Value + "]");
}

/// <summary>
/// A plain class here, but a MonoBehaviour in the game.
/// </summary>
public class ObjectDB
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public GameObject GetItemPrefab(string name) => name == null ? null : m_items.Find(g => g && g.name == name);
}

/// <summary>
/// A plain class here, but a MonoBehaviour in the game.
/// </summary>
public class ZNetScene
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>(), m_nonNetViewPrefabs = new List<GameObject>();
    public GameObject GetPrefab(string name) => name == null ? null : m_prefabs.Find(g => g && g.name == name) ?? m_nonNetViewPrefabs.Find(g => g && g.name == name);
}

/// <summary>
/// A plain class here, but a MonoBehaviour in the game.
/// </summary>
public class ZoneSystem
{
    public static ZoneSystem instance;
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    HashSet<string> m_globalKeys = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
    public bool GetGlobalKey(string key) => key != null && m_globalKeys.Contains(key);
    public class ZoneVegetation { public bool m_enable = true; public GameObject m_prefab; public Heightmap.Biome m_biome; }
}

/// <summary>
/// A plain class that only holds the Biome enum here, but a MonoBehaviour in the game.
/// </summary>
public class Heightmap
{
    [System.Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}

public class HitData
{
    public struct DamageTypes { public float m_chop, m_pickaxe; }
    public struct DamageModifiers { public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe; }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public class SharedData
        {
            public string m_name, m_description;
            public ItemType m_itemType = ItemType.Material;
            public HitData.DamageTypes m_damages;
            public int m_toolTier;
            public PieceTable m_buildPieces;
            public Sprite[] m_icons = new Sprite[0];
        }
        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7, Ammo = 9,
            Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16, Shoulder = 17,
            Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23
        }
    }
}

/// <summary>
/// Derives straight from UnityEngine.Object here, whereas in the game a piece table is a
/// MonoBehaviour.
/// </summary>
public class PieceTable : UnityEngine.Object { public List<GameObject> m_pieces = new List<GameObject>(); }

public class Character : MonoBehaviour { public string m_name, m_defeatSetGlobalKey; public bool m_boss; }

public class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = new List<Drop>();
    public class Drop { public GameObject m_prefab; public int m_amountMin = 1, m_amountMax = 1; public float m_chance = 1f; }
}

public class DropTable
{
    public List<DropData> m_drops = new List<DropData>();
    public struct DropData { public GameObject m_item; }
}

public class MineRock : MonoBehaviour { public string m_name; public int m_minToolTier; public HitData.DamageModifiers m_damageModifiers; public DropTable m_dropItems = new DropTable(); }
public class MineRock5 : MonoBehaviour { public string m_name; public int m_minToolTier; public HitData.DamageModifiers m_damageModifiers; public DropTable m_dropItems = new DropTable(); }
public class TreeBase : MonoBehaviour { public GameObject m_logPrefab, m_stubPrefab; public int m_minToolTier; public HitData.DamageModifiers m_damageModifiers; public DropTable m_dropWhenDestroyed = new DropTable(); }
public class TreeLog : MonoBehaviour { public GameObject m_subLogPrefab; public int m_minToolTier; public HitData.DamageModifiers m_damages; public DropTable m_dropWhenDestroyed = new DropTable(); }
public class Destructible : MonoBehaviour { public GameObject m_spawnWhenDestroyed; public int m_minToolTier; public HitData.DamageModifiers m_damages; }
public class DropOnDestroyed : MonoBehaviour { public DropTable m_dropWhenDestroyed = new DropTable(); }

public class SpawnSystem : MonoBehaviour
{
    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();
    public class SpawnData { public bool m_enabled = true; public GameObject m_prefab; public Heightmap.Biome m_biome; public string m_requiredGlobalKey = ""; }
}
/// <summary>
/// Derives straight from UnityEngine.Object here, whereas in the game a spawn list is a
/// MonoBehaviour.
/// </summary>
public class SpawnSystemList : UnityEngine.Object { public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>(); }
public class CreatureSpawner : MonoBehaviour { public GameObject m_creaturePrefab; public string m_requiredGlobalKey = ""; }
public class SpawnArea : MonoBehaviour
{
    public List<SpawnData> m_prefabs = new List<SpawnData>();
    public class SpawnData { public GameObject m_prefab; }
}

public class Pickable : MonoBehaviour { public GameObject m_itemPrefab; public DropTable m_extraDrops = new DropTable(); public string m_overrideName = ""; }

public class Piece : MonoBehaviour
{
    public string m_name, m_description;
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public class Requirement { public ItemDrop m_resItem; public int m_amount = 1; public bool m_upgraderResource; }
}
public class CraftingStation : MonoBehaviour { }
public class StationExtension : MonoBehaviour { public CraftingStation m_craftingStation; }

/// <summary>
/// Derives straight from UnityEngine.Object here, whereas in the game a recipe is a
/// ScriptableObject.
/// </summary>
public class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
    public bool m_enabled = true, m_requireOnlyOneIngredient;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1, m_amount = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Smelter : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public class ItemConversion { public ItemDrop m_from, m_to; }
}
public class Fermenter : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public class ItemConversion { public ItemDrop m_from, m_to; }
}
public class CookingStation : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public class ItemConversion { public ItemDrop m_from, m_to; }
}
public class SapCollector : MonoBehaviour { public ItemDrop m_spawnItem; }
public class Beehive : MonoBehaviour { public ItemDrop m_honeyItem; }
public class Plant : MonoBehaviour { public GameObject[] m_grownPrefabs = new GameObject[0]; }
public class WispSpawner : MonoBehaviour { public GameObject m_wispPrefab; }
public class Fish : MonoBehaviour
{
    public List<BaitSetting> m_baits = new List<BaitSetting>();
    public class BaitSetting { public ItemDrop m_bait; }
}
public class Trader : MonoBehaviour
{
    public string m_name;
    public List<TradeItem> m_items = new List<TradeItem>();
    public class TradeItem { public ItemDrop m_prefab; public int m_price; public string m_requiredGlobalKey = ""; }
}
