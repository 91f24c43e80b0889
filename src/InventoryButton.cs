using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnlockTree;

// A way into the tree from the inventory, besides the hotkey.
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
internal static class InventoryButton
{
    private static GameObject _btn;
    private static Sprite _icon;

    public static void Destroy()
    {
        if (_btn) UnityEngine.Object.Destroy(_btn);
        _btn = null;
    }

    // The colour of the other buttons' icons: the average of the opaque pixels of the first
    // icon with enough of them, tinted like that icon; the game's gold if none is readable.
    private static Color? RowGold(List<RectTransform> line)
    {
        foreach (var r in line)
        {
            // The new button is already in the row and carries the copied icon, so it is skipped.
            if (r == _btn.transform) continue;
            foreach (var img in r.GetComponentsInChildren<Image>(true))
            {
                if (!img.sprite || img.name == "Background") continue;
                try
                {
                    var tex = img.sprite.texture;
                    var rect = img.sprite.textureRect;
                    // GetPixels throws on textures that are not readable; the catch moves on to
                    // the next image.
                    var px = tex.GetPixels((int)rect.x, (int)rect.y, (int)rect.width, (int)rect.height);
                    float R = 0, G = 0, B = 0; int n = 0;
                    foreach (var p in px)
                        if (p.a > 0.8f) { R += p.r; G += p.g; B += p.b; n++; }
                    // Fewer than 20 opaque pixels is too few to give a reliable colour.
                    if (n < 20) continue;
                    // An average of (0.8, 0.6, 0.3) under tint (1, 1, 1, 0.5) gives (0.8, 0.6,
                    // 0.3) with alpha 0.5, because alpha comes from the tint alone.
                    var c = new Color(R / n, G / n, B / n) * img.color;
                    c.a = img.color.a;
                    Plugin.Log.LogInfo($"row icon colour from {r.name}/{img.name}: {c}");
                    return c;
                }
                catch { }
            }
        }
        return new Color(0.79f, 0.6f, 0.31f);
    }

    // Our own icon, loaded once from the embedded resource.
    private static Sprite Icon()
    {
        if (_icon) return _icon;
        using var s = typeof(InventoryButton).Assembly.GetManifestResourceStream("button_icon.png");
        // A missing resource gives null, and the copied icon then stays.
        if (s == null) return null;
        var data = new byte[s.Length];
        s.Read(data, 0, data.Length);
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        var load = typeof(ImageConversion).GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
        // If the method is not found or decoding fails, null leaves the template's icon in place.
        if (load == null || !(bool)load.Invoke(null, new object[] { tex, data, false })) return null;
        return _icon = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
    }

    // Whether the button calls the given method through one of its persistent listeners.
    internal static bool CallsMethod(Button b, string m)
    {
        return Enumerable.Range(0, b.onClick.GetPersistentEventCount()).Any(i => b.onClick.GetPersistentMethodName(i) == m);
    }

    // The button joins the row of the game's own panel buttons, as a copy of one of them.
    private static void Postfix(InventoryGui __instance)
    {
        // Show runs every time the inventory opens, so this keeps a single button per session.
        // Destroy clears the field so a later Show can add it again.
        if (_btn) return;
        try
        {
            var anchors = __instance.GetComponentsInChildren<Button>(true)
                .Where(b => CallsMethod(b, "OnOpenTrophies") || CallsMethod(b, "OnOpenSkills") || CallsMethod(b, "OnOpenTexts") || CallsMethod(b, "OnOpenAchievements"))
                .ToList();
            // The trophies button is the preferred template; otherwise any other button of the row
            // is used.
            var src = anchors.FirstOrDefault(b => CallsMethod(b, "OnOpenTrophies")) ?? anchors.FirstOrDefault();
            if (!src) { Plugin.Log.LogWarning("inventory buttons not found; use the hotkey"); return; }

            _btn = UnityEngine.Object.Instantiate(src.gameObject, src.transform.parent);
            _btn.name = "UnlockTreeButton";
            var b = _btn.GetComponent<Button>();
            // RemoveAllListeners only drops listeners added in code. Without turning these off,
            // the copy would still call the copied button's method, for example OnOpenTrophies.
            for (int i = 0; i < b.onClick.GetPersistentEventCount(); i++)
                b.onClick.SetPersistentListenerState(i, UnityEventCallState.Off);
            b.onClick.RemoveAllListeners();
            // The inventory is hidden first so the tree window does not open on top of it.
            b.onClick.AddListener(() => { InventoryGui.instance.Hide(); SagaWindow.Open(); });

            // The first ancestor at least four buttons wide holds the whole row.
            var rt = (RectTransform)src.transform;
            var panel = rt.parent;
            var holder = panel;
            while (holder.parent && ((RectTransform)holder).rect.width < rt.rect.width * 4f) holder = holder.parent;
            float y = panel.InverseTransformPoint(rt.position).y;
            float w = rt.rect.width, h = rt.rect.height;
            // The row: active selectables outside the inventory grid, at the same height as the
            // copied button and less than two of its widths wide, ordered from left to right.
            var line = holder.GetComponentsInChildren<Selectable>(true)
                .Where(b => b && b.gameObject != _btn.gameObject && b.gameObject.activeSelf && !b.GetComponentInParent<InventoryGrid>()
                    && Mathf.Abs(panel.InverseTransformPoint(b.transform.position).y - y) < h * .3f
                    && ((RectTransform)b.transform).rect.width < w * 2f)
                .Select(b => (RectTransform)b.transform)
                .OrderBy(r => panel.InverseTransformPoint(r.position).x)
                .ToList();
            // into the row, just before the last button, the buttons spaced evenly between the ends
            var box = (RectTransform)_btn.transform;
            // With fewer than two buttons in the row, the copy keeps the template's position and
            // moves only by the configured offset.
            if (line.Count >= 2)
            {
                float x0 = panel.InverseTransformPoint(line[0].position).x;
                float x1 = panel.InverseTransformPoint(line[line.Count - 1].position).x;
                // The new button goes in before the spacing is computed, so the gap counts it. For
                // example, with ends at x 0 and 300 and three buttons plus ours, dx is 100 and the
                // buttons land at 0, 100, 200 and 300.
                line.Insert(line.Count - 1, box);
                float dx = (x1 - x0) / (line.Count - 1);
                for (int i = 0; i < line.Count; i++)
                {
                    var l = panel.InverseTransformPoint(line[i].position);
                    line[i].position = panel.TransformPoint(new Vector3(x0 + i * dx, y, l.z));
                }
            }
            // The configured offset is added after the even spacing, so it shifts the button away
            // from its slot in the row.
            box.anchoredPosition += Plugin.ButtonOffset.Value;
            // Last sibling draws above the rest of the row.
            _btn.transform.SetAsLastSibling();

            Plugin.Log.LogInfo($"inventory row ({line.Count}): " + string.Join(", ", line.Select(r => r.name + (r.parent == panel ? "" : " [other parent]"))));
            var sb = new System.Text.StringBuilder();
            foreach (var t in _btn.GetComponentsInChildren<Transform>(true))
                sb.Append($" [{t.name}: img={t.GetComponent<Image>()?.sprite?.name} txt={t.GetComponent<TMP_Text>()?.text}]");
            Plugin.Log.LogInfo("button parts:" + sb);
            // Every text in the copy is relabelled, not only the first, so no leftover caption
            // from the template shows.
            foreach (var t in _btn.GetComponentsInChildren<TMP_Text>(true)) t.text = Text.L("Unlock Tree", "Arbre de progression");
            var tip = _btn.GetComponent<UITooltip>();
            if (tip) tip.m_text = Text.L("Unlock Tree", "Arbre de progression");

            // its icon: the one that looks like one (the original icon's, in the button we cloned)
            var imgs = _btn.GetComponentsInChildren<Image>(true).Where(i => i.gameObject != _btn.gameObject && i.sprite).ToList();
            // The named icon child is preferred, then the last child image, then the button's own
            // image.
            var icon = imgs.FirstOrDefault(i => i.name == "Image" || i.name.ToLower().Contains("icon"))
                       ?? imgs.LastOrDefault() ?? (_btn.GetComponent<Image>() is var own && own && own.sprite ? own : null);
            if (icon)
            {
                var s = Icon();
                if (s != null)
                {
                    var col = icon.color;
                    // RowGold always returns a colour, so the copied tint is always replaced to
                    // match the row.
                    if (RowGold(line) is Color rgc) col = rgc;
                    icon.sprite = s;
                    icon.preserveAspect = true;
                    icon.color = col;
                }
            }
            Plugin.Log.LogInfo($"inventory button added next to '{src.name}' ({anchors.Count} buttons in the row)");
        }
        catch (Exception e) { Plugin.Log.LogWarning($"inventory button failed: {e}"); }
    }
}
