// Stand-in for the game's own UI classes that the plug-in reads or patches: the inventory with its
// row of panel buttons, chat, console, text input and the game menu. Global namespace, as in the
// game. The methods the plug-in patches with Harmony are kept out of line so the patches take.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGrid : MonoBehaviour { public GameObject m_elementPrefab; }
public class UITooltip : MonoBehaviour { public string m_text; }

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_player;
    public InventoryGrid m_playerGrid;
    /// <summary>The panel the last row button opened, as the player would see it.</summary>
    public string OpenPanel { get; private set; }
    GameObject _root;

    static RectTransform Rect(string name, Transform parent, float x, float y, float w, float h)
    {
        var r = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        r.SetParent(parent, false);
        r.anchoredPosition = new Vector2(x, y); r.sizeDelta = new Vector2(w, h);
        return r;
    }
    static Sprite Sprite(string name, Color fill, bool readable)
    {
        // An 8×8 texture, a transparent border round the fill.
        var tex = new Texture2D(8, 8) { name = name, isReadable = readable };
        for (int i = 0; i < 64; i++) tex.Pixels[i] = i / 8 % 7 == 0 || i % 8 % 7 == 0 ? Color.clear : fill;
        return UnityEngine.Sprite.Create(tex, new UnityEngine.Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f));
    }

    /// <summary>The game's inventory under the GUI canvas: the player panel, its grid and the row
    /// of four panel buttons, hidden until Show.</summary>
    public static InventoryGui Create(Transform canvas)
    {
        var inv = Rect("InventoryGui", canvas, 0, 0, 1200, 700).gameObject.AddComponent<InventoryGui>();
        instance = inv;
        inv._root = Rect("root", inv.transform, 0, 0, 1200, 700).gameObject;
        inv._root.SetActive(false);
        inv.m_player = Rect("Player", inv._root.transform, -200, 0, 600, 400);
        inv.m_player.gameObject.AddComponent<Image>().sprite = Sprite("panel", new Color(0.3f, 0.2f, 0.1f), false);
        inv.m_playerGrid = Rect("Grid", inv.m_player, 0, 0, 560, 300).gameObject.AddComponent<InventoryGrid>();
        var slot = new GameObject("InventoryElement", typeof(RectTransform));
        slot.AddComponent<Image>().sprite = Sprite("slot", new Color(0.2f, 0.2f, 0.2f), false);
        inv.m_playerGrid.m_elementPrefab = slot;
        var info = Rect("Info", inv._root.transform, 300, 250, 260, 60);
        string[] names = { "Trophies", "Skills", "Texts", "Achievements" };
        for (int i = 0; i < 4; i++)
        {
            var b = Rect(names[i], info, -90 + 60 * i, 0, 40, 40);
            b.gameObject.AddComponent<Image>().sprite = Sprite("button_bg", new Color(0.1f, 0.1f, 0.1f), false);
            b.gameObject.AddComponent<Button>().onClick.AddPersistent(inv, "OnOpen" + names[i]);
            b.gameObject.AddComponent<UITooltip>().m_text = names[i];
            Rect("Image", b, 0, 0, 32, 32).gameObject.AddComponent<Image>().sprite = Sprite(names[i].ToLower(), new Color(0.8f, 0.6f, 0.3f), true);
        }
        return inv;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show() { _root.SetActive(true); OpenPanel = null; }
    public void Hide() => _root.SetActive(false);
    public bool IsShown() => _root.activeSelf;
    void OnOpenTrophies() => OpenPanel = "Trophies";
    void OnOpenSkills() => OpenPanel = "Skills";
    void OnOpenTexts() => OpenPanel = "Texts";
    void OnOpenAchievements() => OpenPanel = "Achievements";
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool Focused;
    void Awake() => instance = this;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HasFocus() => Focused;
}

public static class Console
{
    public static bool Visible;
    public static bool IsVisible() => Visible;
}

public static class TextInput
{
    public static bool Visible;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => Visible;
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    bool _visible;
    void Awake() => instance = this;
    public static bool IsVisible() => instance && instance._visible;

    // Escape opens the game menu, and closes it again.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update() { if (Input.GetKeyDown(KeyCode.Escape)) _visible = !_visible; }
}
