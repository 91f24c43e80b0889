// The host loop: does the part of BepInEx and the game engine for the plug-in, for the example and
// the tests. It starts a game on a world, loads the plug-in as BepInEx does, runs frames, presses
// keys, clicks, types and drags as a player would, and prints the visible window as text (the
// screen's stand-in).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using Jotunn.Managers;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class Host
{
    public GameObject Plugins { get; private set; }
    static Dictionary<FieldInfo, object> _initial;

    /// <summary>Starts the game on a world, as a new process would, with BepInEx in the given
    /// folder (its config in &lt;dir&gt;/config), and loads the plug-ins of the assembly.</summary>
    public Host(string bepInExDir, JObject world, Assembly plugins)
    {
        foreach (var o in UnityEngine.Object.Live.ToList()) UnityEngine.Object.Destroy(o);
        Input.Down.Clear();
        GUIManager.InputBlocks = 0;
        Console.Visible = TextInput.Visible = false;
        ManualLogSource.Lines.Clear();
        FreshStatics(plugins);
        Paths.ConfigPath = Path.Combine(bepInExDir, "config");

        World.Load(world);
        var screen = (RectTransform)new GameObject("GUI", typeof(RectTransform), typeof(Canvas)).transform;
        // On an overlay canvas world space is screen space: the canvas covers 1920×1080 from (0, 0).
        screen.sizeDelta = new Vector2(1920, 1080); screen.anchoredPosition = new Vector2(960, 540);
        new GameObject("EventSystem").AddComponent<EventSystem>();
        new GameObject("Menu").AddComponent<Menu>();
        new GameObject("Chat").AddComponent<Chat>();
        InventoryGui.Create(screen);
        var front = (RectTransform)new GameObject("CustomGUIFront", typeof(RectTransform), typeof(Canvas)).transform;
        front.SetParent(screen, false);
        front.anchorMin = Vector2.zero; front.anchorMax = Vector2.one; front.sizeDelta = Vector2.zero;
        GUIManager.CustomGUIFront = front.gameObject;

        Plugins = new GameObject("BepInEx_Manager");
        foreach (var t in plugins.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && !t.IsAbstract))
            Plugins.AddComponent(t);
        Frame();
    }
    public Host(string bepInExDir, string worldPath, Assembly plugins)
        : this(bepInExDir, JObject.Parse(File.ReadAllText(worldPath)), plugins) { }

    /// <summary>The plug-in's static state as a new process has it: taken at the first start,
    /// put back at every later one.</summary>
    static void FreshStatics(Assembly asm)
    {
        var fields = asm.GetTypes().Where(t => !t.ContainsGenericParameters)
            .SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            .Where(f => !f.IsLiteral && !f.IsInitOnly);
        if (_initial == null) _initial = fields.ToDictionary(f => f, f => f.GetValue(null));
        else foreach (var kv in _initial) kv.Key.SetValue(null, kv.Value);
    }

    /// <summary>One frame: the player's input (clicks, typing) as the event system takes it,
    /// then Update and LateUpdate on every active behaviour; keys held for this frame are released
    /// after it.</summary>
    public void Frame(Action input = null)
    {
        Time.frameCount++;
        input?.Invoke();
        foreach (var m in new[] { "Update", "LateUpdate" })
            foreach (var b in UnityEngine.Object.Live.OfType<MonoBehaviour>().ToList())
                if (b && b.gameObject.activeInHierarchy) b.Message(m);
        Input.Down.Clear();
    }

    /// <summary>The key is down in the next frame.</summary>
    public void Hold(KeyCode key) => Input.Down.Add(key);
    public void Press(KeyCode key) { Hold(key); Frame(); }

    public void ShowInventory() => Frame(() => InventoryGui.instance.Show());

    public void Unload() { UnityEngine.Object.Destroy(Plugins); Frame(); }

    static IEnumerable<T> Visible<T>() where T : Component =>
        UnityEngine.Object.Live.OfType<T>().Where(c => c && c.gameObject.activeInHierarchy).ToList();

    static string Label(Component c) =>
        string.Join(" ", c.GetComponentsInChildren<TMP_Text>().Select(t => t.Plain.Trim()).Where(s => s.Length > 0));

    /// <summary>Clicks the visible button with this name, or this label (or tooltip), or the
    /// first whose label starts with it. Like a pointer, the click first takes the selection.</summary>
    public bool Click(string what)
    {
        var all = Visible<Button>();
        var b = all.FirstOrDefault(x => x.name == what)
             ?? all.FirstOrDefault(x => Label(x) == what || x.GetComponent<UITooltip>()?.m_text == what)
             ?? all.FirstOrDefault(x => Label(x).StartsWith(what));
        if (!b) return false;
        Frame(() => { EventSystem.current.SetSelectedGameObject(b.gameObject); b.onClick.Invoke(); });
        return true;
    }

    /// <summary>Clicks a link, named by its node id or its text, in a visible text.</summary>
    public bool Link(string what)
    {
        foreach (var t in Visible<TMP_Text>())
            for (int i = 0; i < t.textInfo.linkInfo.Length; i++)
            {
                var l = t.textInfo.linkInfo[i];
                if (l.Id != what && t.Plain.Substring(l.First, l.Length) != what) continue;
                var e = new PointerEventData(EventSystem.current) { position = t.LinkPoint(i) };
                Frame(() => t.GetComponent<IPointerClickHandler>()?.OnPointerClick(e));
                return true;
            }
        return false;
    }

    /// <summary>Types into the focused input field, focusing the first visible one if none is.</summary>
    public bool Type(string text)
    {
        var f = Visible<InputField>().FirstOrDefault(x => x.isFocused) ?? Visible<InputField>().FirstOrDefault();
        if (!f) return false;
        Frame(() => { EventSystem.current.SetSelectedGameObject(f.gameObject); foreach (var c in text) f.text += c; });
        return true;
    }

    /// <summary>Drags the visible node widget by (dx, dy) screen pixels, y up.</summary>
    public bool Drag(string id, float dx, float dy)
    {
        var w = Visible<RectTransform>().FirstOrDefault(r => r.name == id && r.GetComponent<IBeginDragHandler>() != null);
        if (!w) return false;
        var e = new PointerEventData(EventSystem.current) { position = w.TransformPoint(w.rect.center) };
        Frame(() =>
        {
            w.GetComponent<IBeginDragHandler>().OnBeginDrag(e);
            e.position += new Vector2(dx, dy);
            w.GetComponent<IDragHandler>().OnDrag(e);
            w.GetComponent<IEndDragHandler>().OnEndDrag(e);
        });
        return true;
    }

    /// <summary>What a player sees: the plug-in's window and the inventory, as text. Buttons read
    /// [label] name (colour); texts and input fields read as they show.</summary>
    public string Screen()
    {
        var sb = new StringBuilder();
        void Print(Transform t, int depth)
        {
            if (!t.gameObject.activeSelf) return;
            string line = null;
            if (t.GetComponent<Button>() is Button b)
            {
                var x = t.GetComponentInParent<InventoryGui>() ? $" at x={t.localPosition.x:0}" : "";
                line = $"[{(Label(b) is var l && l.Length > 0 ? l : b.GetComponent<UITooltip>()?.m_text ?? "")}] {b.name} ({Colour(b.GetComponent<Image>())}){x}";
            }
            else if (t.GetComponent<InputField>() is InputField f) line = $"<{(f.text.Length > 0 ? f.text : Label(f))}>{(f.isFocused ? " (typing)" : "")}";
            else if (t.GetComponent<TMP_Text>() is TMP_Text tx && tx.Plain.Trim().Length > 0) line = tx.Plain.Trim().Replace("\n", "\n" + new string(' ', depth * 2 + 2));
            if (line != null) sb.Append(new string(' ', depth * 2)).AppendLine(line);
            if (line == null || t.GetComponent<Button>() == null && t.GetComponent<InputField>() == null)
                foreach (Transform c in t) Print(c, depth + (line != null ? 1 : 0));
        }
        if (GUIManager.CustomGUIFront) Print(GUIManager.CustomGUIFront.transform, 0);
        if (InventoryGui.instance && InventoryGui.instance.IsShown()) { sb.AppendLine("Inventory:"); Print(InventoryGui.instance.transform, 1); }
        if (Menu.IsVisible()) sb.AppendLine("Game menu is open");
        return sb.ToString();
    }

    static string Colour(Graphic g)
    {
        if (!g) return "none";
        var c = g.color;
        float max = Math.Max(c.r, Math.Max(c.g, c.b)), min = Math.Min(c.r, Math.Min(c.g, c.b));
        return max - min < 0.12f ? (max < 0.3f ? "dark" : "grey") : c.r >= c.b ? "gold" : "blue";
    }
}
