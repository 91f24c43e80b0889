// Stand-in for Jotunn's GUIManager, the mod library that hands the plug-in the game's GUI canvas
// and builds wood panels and input fields on it.
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();
        /// <summary>The canvas the host creates once the game is in a world.</summary>
        public static GameObject CustomGUIFront { get; set; }
        /// <summary>How many blocks are in force: each BlockInput(true) wants its BlockInput(false).</summary>
        public static int InputBlocks { get; set; }
        public static void BlockInput(bool block) => InputBlocks += block ? 1 : -1;

        static RectTransform Make(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var r = (RectTransform)go.transform;
            r.SetParent(parent, false);
            r.anchorMin = anchorMin; r.anchorMax = anchorMax; r.anchoredPosition = position; r.sizeDelta = new Vector2(width, height);
            return r;
        }

        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var r = Make("WoodPanel", parent, anchorMin, anchorMax, position, width, height);
            r.gameObject.AddComponent<Image>().sprite = Sprite.Create(new Texture2D(4, 4) { name = "woodpanel" }, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
            return r.gameObject;
        }

        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            InputField.ContentType contentType, string placeholderText, int fontSize, float width, float height)
        {
            var r = Make("InputField", parent, anchorMin, anchorMax, position, width, height);
            r.gameObject.AddComponent<Image>();
            r.gameObject.AddComponent<InputField>().contentType = contentType;
            var ph = Make("Placeholder", r, Vector2.zero, Vector2.one, Vector2.zero, 0, 0).gameObject.AddComponent<TextMeshProUGUI>();
            ph.text = placeholderText; ph.fontSize = fontSize;
            return r.gameObject;
        }
    }
}
