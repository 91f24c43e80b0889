using UnityEngine;

namespace UnlockTree
{
    /// <summary>The game's own picture for a node, when it has one.</summary>
    internal static class Icons
    {
        /// <summary>
        /// An item's first icon, a piece's or station's icon (a level uses its station's piece);
        /// null otherwise, so the caller draws its glyph.
        /// </summary>
        public static Sprite For(Tree t, Node n)
        {
            if (n == null) return null;
            var item = ObjectDB.instance?.GetItemPrefab(n.Prefab);
            var icons = item ? item.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_icons : null;
            if (icons != null && icons.Length > 0) return icons[0];
            var piece = ZNetScene.instance?.GetPrefab(n.Kind == "level" ? n.Station : n.Prefab)?.GetComponent<Piece>();
            return piece ? piece.m_icon : null;
        }
    }
}
