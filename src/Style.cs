/*
 * Finds the game's loaded fonts and the inventory's panel and slot sprites, and keeps them in
 * static fields next to fixed colours. Load works only while Body is null, and fills the sprites
 * only if the inventory exists at that moment.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace UnlockTree
{
    /// <summary>The game's own fonts and UI sprites, found at runtime.</summary>
    internal static class Style
    {
        public static TMP_FontAsset Body, Title;
        public static Sprite Panel;      /* the game's own menu panel and slot frame */
        public static Sprite Slot;
        public static Material PanelMat;
        public static Color Gold = new Color(1f, 0.78f, 0.36f);
        public static Color Steel = new Color(0.62f, 0.78f, 0.9f);
        public static Color Dim = new Color(0.55f, 0.55f, 0.55f);
        public static Color Ink = new Color(0.92f, 0.88f, 0.8f);
        public static Color LockedC = new Color(0.3f, 0.3f, 0.3f, 0.9f);

        public static void Load()
        {
            // Body is the loaded flag, so once a font is found, later calls skip the sprite lookup
            // as well.
            if (Body) return;
            TMP_FontAsset[] all = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            // If the named font is absent, the first loaded font is used; Title falls back to
            // Body.
            Body = all.FirstOrDefault(f => f.name == "Valheim-AveriaSerifLibre") ?? all.FirstOrDefault();
            Title = all.FirstOrDefault(f => f.name == "Valheim-Norsebold") ?? Body;

            /* the panel + slot frame the game's own inventory is drawn in */
            InventoryGui inv = InventoryGui.instance;
            if (inv)
            {
                // Takes the first sprite-bearing image under the player panel wider than 300
                // units, including inactive children.
                Image p = inv.m_player
                    ? inv.m_player.GetComponentsInChildren<Image>(true).FirstOrDefault(i => i.sprite && i.rectTransform.rect.width > 300)
                    : null;
                if (p) { Panel = p.sprite; PanelMat = p.material; }
                Image s = inv.m_playerGrid && inv.m_playerGrid.m_elementPrefab
                    ? inv.m_playerGrid.m_elementPrefab.GetComponent<Image>() : null;
                if (s) Slot = s.sprite;
            }
        }
    }
}
