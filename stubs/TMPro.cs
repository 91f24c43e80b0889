// Stand-in for TextMeshPro (TMPro): text components with the settings the plug-in uses, link tags
// read from the text, and a plain layout (fixed-width characters, one line per '\n') that maps a
// point on the text to the link under it.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_FontAsset : UnityEngine.Object { }

    public enum TextAlignmentOptions { TopLeft, Top, Left, Center, Right, MidlineLeft }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow, Ellipsis }

    public struct TMP_LinkInfo
    {
        internal string Id;
        internal int First, Length;
        public string GetLinkID() => Id;
    }

    public class TMP_TextInfo { public TMP_LinkInfo[] linkInfo = new TMP_LinkInfo[0]; }

    public class TMP_Text : Graphic
    {
        public TMP_FontAsset font;
        public float fontSize = 36, fontSizeMin, fontSizeMax, lineSpacing;
        public TextAlignmentOptions alignment;
        public bool richText = true, enableAutoSizing;
        public TextWrappingModes textWrappingMode;
        public TextOverflowModes overflowMode;
        public TMP_TextInfo textInfo { get; private set; } = new TMP_TextInfo();
        /// <summary>The visible characters: the text without its tags.</summary>
        internal string Plain = "";
        string _text = "";

        public string text
        {
            get => _text;
            set
            {
                _text = value ?? "";
                var links = new List<TMP_LinkInfo>();
                var plain = new System.Text.StringBuilder();
                int open = -1;
                foreach (Match m in Regex.Matches(_text, "<[^>]*>|[^<]+|<"))
                {
                    var tag = m.Value.Length > 1 && m.Value[0] == '<' && richText;
                    var link = tag ? Regex.Match(m.Value, "^<link=\"([^\"]*)\">$") : Match.Empty;
                    if (link.Success) { open = links.Count; links.Add(new TMP_LinkInfo { Id = link.Groups[1].Value, First = plain.Length }); }
                    else if (tag && m.Value == "</link>" && open >= 0)
                    {
                        var l = links[open]; l.Length = plain.Length - l.First; links[open] = l; open = -1;
                    }
                    else if (!tag) plain.Append(m.Value);
                }
                Plain = plain.ToString();
                textInfo = new TMP_TextInfo { linkInfo = links.ToArray() };
            }
        }

        float CharW => fontSize * 0.5f;
        float LineH => fontSize * 1.2f;

        /// <summary>Index of the visible character at a local point, or -1.</summary>
        internal int CharAt(Vector2 local)
        {
            var r = rectTransform.rect;
            int line = (int)Math.Floor((r.yMax - local.y) / LineH), col = (int)Math.Floor((local.x - r.xMin) / CharW);
            var lines = Plain.Split('\n');
            if (line < 0 || line >= lines.Length || col < 0 || col >= lines[line].Length) return -1;
            int at = col;
            for (int i = 0; i < line; i++) at += lines[i].Length + 1;
            return at;
        }

        /// <summary>World point at the middle of a link's first character.</summary>
        internal Vector3 LinkPoint(int link)
        {
            int at = textInfo.linkInfo[link].First, line = 0, col = at;
            var lines = Plain.Split('\n');
            while (col > lines[line].Length) { col -= lines[line].Length + 1; line++; }
            var r = rectTransform.rect;
            return transform.TransformPoint(new Vector3(r.xMin + (col + 0.5f) * CharW, r.yMax - (line + 0.5f) * LineH, 0));
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public static class TMP_TextUtilities
    {
        /// <summary>The index in textInfo.linkInfo of the link under the point, or -1.</summary>
        public static int FindIntersectingLink(TMP_Text text, Vector3 position, Camera camera)
        {
            int at = text.CharAt(text.transform.InverseTransformPoint(position));
            var links = text.textInfo.linkInfo;
            for (int i = 0; i < links.Length; i++)
                if (at >= links[i].First && at < links[i].First + links[i].Length) return i;
            return -1;
        }
    }
}
