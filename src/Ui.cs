/*
 * Builds and drives an in-game panel that shows an unlock tree one theme page at a time: tab
 * buttons along the top, a scrollable tree of node icons joined by elbow-shaped edges, a
 * scrollable detail page with clickable links, a footer, and a search box over discovered nodes.
 * Create builds every widget once and keeps them in static fields. Refresh then re-reads the
 * current tree, recomputes progress and the page's view, updates tabs and counts, picks a
 * selection, and calls Draw and ShowDetail. Clicks on tabs, nodes, search hits and detail links
 * all route back through Refresh, Draw or Jump, so Create must run before any of them. In arrange
 * mode a nested drag handler moves nodes and passes the snapped offset to Layout.Move before
 * redrawing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnlockTree
{
    // The tree panel: tabs across the top, the tree in the middle, the selected
    // node's detail and a footer below. Built in code.
    internal static class Ui
    {
        /// <summary>
        /// W and H size the window in both the wood-panel and the standalone-canvas paths. Side is
        /// the width of the search results list, and it matches the 360-unit detail column.
        /// </summary>
        const float W = 1180f, H = 720f, Side = 360f;
        /// <summary>
        /// Vertical offset used by At for the first row. With the extra 8 it puts row 0's centre 50
        /// units below the top of the content.
        /// </summary>
        const float IconY = 42f;
        /// <summary>
        /// Maps each theme id from Themes.All to its tab button. Refresh indexes this for every
        /// theme, so every theme needs a tab built in Create.
        /// </summary>
        static readonly Dictionary<string, Button> _tabs = new Dictionary<string, Button>();
        static RectTransform _content, _viewport, _detail;
        static TMP_Text _title, _count, _detailText, _foot;
        static Button _arrangeBtn, _resetBtn;
        static Tree _tree;
        static Progress _prog;
        static View _view;
        /// <summary>
        /// _theme is the page being shown and starts on "explore". _selected is the node whose page
        /// fills the detail column; it stays null until Refresh picks one.
        /// </summary>
        static string _theme = "explore", _selected;
        /// <summary>
        /// Maps each reachable node id to the set of theme ids it belongs to. Its keys are the only
        /// nodes that search and Jump will accept.
        /// </summary>
        static Dictionary<string, HashSet<string>> _themes;
        /// <summary>
        /// The tree _themes was built from, compared by reference to decide whether to rebuild it.
        /// </summary>
        static Tree _themesFor;
        /// <summary>
        /// Grid position (column, row) of each node placed on the current page, as floats. Draw
        /// fills it from Layout.Place, and At turns it into content coordinates.
        /// </summary>
        static Dictionary<string, (float C, float R)> _pos;

        /// <summary>
        /// Arrange mode. While it is on, locked nodes are shown with their icons and names, node
        /// clicks no longer select, and each node gets a Dragger. Refresh forces it off unless dev
        /// mode is enabled.
        /// </summary>
        public static bool Arranging;

        /// <summary>
        /// Passing false to SetParent keeps the new rect's local values, so its layout is measured
        /// relative to the parent rather than the world.
        /// </summary>
        static RectTransform Rect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        /// <summary>
        /// Sets anchors and offsets in one call and returns the rect, so it can be chained into Img
        /// or Txt. Example: anchors (0,0)–(1,1) with offsets (6,0) and (-6,0) stretch the rect over
        /// its parent, less 6 units at the left and right.
        /// </summary>
        static RectTransform Place(RectTransform r, Vector2 aMin, Vector2 aMax, Vector2 oMin, Vector2 oMax)
        {
            r.anchorMin = aMin; r.anchorMax = aMax; r.offsetMin = oMin; r.offsetMax = oMax;
            return r;
        }

        /// <summary>
        /// With a sprite the image is sliced, so the slot frame keeps its border width when
        /// stretched. Without one it is a flat colour.
        /// </summary>
        static Image Img(RectTransform r, Color c, Sprite s = null)
        {
            var i = r.gameObject.AddComponent<Image>(); i.color = c; i.sprite = s;
            if (s) i.type = Image.Type.Sliced;
            return i;
        }

        /// <summary>
        /// Rich text lets the colour, size and link tags built elsewhere in this class render.
        /// Raycasts are off, so clicks pass through to the button or node underneath unless a
        /// caller turns them back on. Text that does not fit ends in an ellipsis.
        /// </summary>
        static TMP_Text Txt(RectTransform r, string s, float size, Color c,
                            TextAlignmentOptions al = TextAlignmentOptions.TopLeft, bool title = false)
        {
            var t = r.gameObject.AddComponent<TextMeshProUGUI>();
            t.font = title ? Style.Title : Style.Body;
            t.fontSize = size; t.color = c; t.alignment = al; t.text = s;
            t.richText = true; t.raycastTarget = false; t.textWrappingMode = TextWrappingModes.Normal;
            t.overflowMode = TextOverflowModes.Ellipsis;
            return t;
        }

        /// <summary>
        /// Buttons are 30 units high. The width is set both as the size and as the preferred layout
        /// width, so the button sizes correctly inside the tab bar's layout group and also when
        /// placed by hand, like the close button.
        /// </summary>
        static Button Btn(Transform parent, string label, float w, Action onClick)
        {
            var r = Rect("btn", parent);
            r.sizeDelta = new Vector2(w, 30);
            var le = r.gameObject.AddComponent<LayoutElement>();
            le.preferredWidth = w; le.preferredHeight = 30;
            Img(r, new Color(0, 0, 0, 0.45f), Style.Slot);
            var b = r.gameObject.AddComponent<Button>();
            b.onClick.AddListener(() => onClick());
            Txt(Place(Rect("t", r), Vector2.zero, Vector2.one, new Vector2(6, 0), new Vector2(-6, 0)), label, 16f, Style.Ink, TextAlignmentOptions.Center);
            return b;
        }

        /// <summary>
        /// On tints the background amber to mark the active tab or toggle. Off restores the dark
        /// translucent colour that Btn starts with.
        /// </summary>
        static void SetBtn(Button b, bool on)
        {
            b.GetComponent<Image>().color = on ? new Color(0.55f, 0.4f, 0.15f, 0.8f) : new Color(0, 0, 0, 0.45f);
        }

        /// <summary>
        /// Loads Style first because Txt and Img read its fonts and slot sprite, then builds the
        /// root object and every child widget, and returns the root.
        /// </summary>
        public static GameObject Create()
        {
            Style.Load();
            var gm = GUIManager.Instance;

            GameObject go;
            RectTransform win;
            // The wood panel needs both the front GUI layer and a GUIManager instance; if either
            // is missing, the standalone canvas is built instead.
            if (GUIManager.CustomGUIFront && gm != null)
            {
                // CreateWoodpanel decorates the panel with its 9-sliced textures.
                go = gm.CreateWoodpanel(GUIManager.CustomGUIFront.transform,
                                        new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, W, H);
                go.name = "UnlockTree";
                win = (RectTransform)go.transform;
            }
            else
            {
                // The menu scenes have no GUIFront — build our own canvas.
                go = new GameObject("UnlockTree", typeof(RectTransform));
                // Keeps the standalone canvas alive across scene loads.
                UnityEngine.Object.DontDestroyOnLoad(go);
                var canvas = go.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // A sorting order of 30 draws this overlay above overlay canvases with a lower
                // order.
                canvas.sortingOrder = 30;
                var cs = go.AddComponent<CanvasScaler>();
                // Scaling from a 1920×1080 reference with a match of 0.5 blends width and height
                // scaling, so the fixed 1180×720 window takes about the same share of the screen
                // at other resolutions.
                cs.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                cs.referenceResolution = new Vector2(1920, 1080);
                cs.matchWidthOrHeight = 0.5f;
                // Without a raycaster on this canvas, its buttons, scroll views and drags would
                // receive no pointer events.
                go.AddComponent<GraphicRaycaster>();
                win = Rect("window", go.transform);
                win.sizeDelta = new Vector2(W, H);
                Img(win, new Color(0.11f, 0.095f, 0.08f, 0.97f));
            }

            // The title and count share one header strip. The count is right-aligned and stops 64
            // units from the right edge, leaving room for the close button placed from -50 to -18.
            _title = Txt(Place(Rect("title", win), new Vector2(0, 1), new Vector2(1, 1),
                               new Vector2(24, -58), new Vector2(-24, -14)),
                         "Unlock Tree", 34f, Style.Gold, TextAlignmentOptions.Left, true);
            _count = Txt(Place(Rect("count", win), new Vector2(0, 1), new Vector2(1, 1),
                               new Vector2(24, -58), new Vector2(-64, -14)),
                         "", 18f, Style.Ink, TextAlignmentOptions.Right);
            var close = Btn(win, "×", 32, SagaWindow.Close);
            Place(close.GetComponent<RectTransform>(), new Vector2(1, 1), new Vector2(1, 1), new Vector2(-50, -50), new Vector2(-18, -18));

            // Tabs
            var bar = Place(Rect("bar", win), new Vector2(0, 1), new Vector2(1, 1), new Vector2(24, -98), new Vector2(-24, -64));
            // Force-expand is off, so each tab keeps the preferred width its LayoutElement asks
            // for, and only the spacer stretches.
            var hl = bar.gameObject.AddComponent<HorizontalLayoutGroup>();
            hl.spacing = 6; hl.childForceExpandWidth = false; hl.childControlWidth = true; hl.childControlHeight = true;
            // Each entry is an (id, English, French) triple. The foreach variable is captured per
            // iteration, so each tab's click sets its own theme before Refresh.
            foreach (var (id, en, fr) in Themes.All)
            {
                _tabs[id] = Btn(bar, Text.L(en, fr), 150, () => { _theme = id; Refresh(); });
            }
            // The flexible spacer takes up the spare width, pushing the Arrange and Reset buttons
            // to the right end of the bar.
            Rect("sp", bar).gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            _arrangeBtn = Btn(bar, Text.L("Arrange", "Disposer"), 120, () => { Arranging = !Arranging; Refresh(); }); // Dev mode only.
            // Reset clears the saved layout of the current page only. Refresh shows this button
            // only while arranging.
            _resetBtn   = Btn(bar, Text.L("Reset page", "Réinitialiser"), 140, () => { Layout.ResetTheme(_theme); Refresh(); });

            // Tree viewport
            var view = Place(Rect("view", win), Vector2.zero, Vector2.one, new Vector2(24, 44), new Vector2(-396, -106));
            // The tree area leaves 396 units on the right for the 360-wide detail column and its
            // gaps, and 44 at the bottom for the footer. With W and H this makes the viewport
            // 760×570.
            Img(view, new Color(0, 0, 0, 0.35f));
            // RectMask2D clips node icons, bands and edges to the viewport while scrolling.
            view.gameObject.AddComponent<RectMask2D>();
            _viewport = view;
            _content = Rect("content", view);
            // Pivot and anchors at the top-left mean an anchoredPosition of (0,0) shows the tree's
            // top-left corner. All node positions run right and downward (negative y) from that
            // corner.
            _content.pivot = _content.anchorMin = _content.anchorMax = new Vector2(0, 1);
            var scroll = view.gameObject.AddComponent<ScrollRect>();
            scroll.content = _content; scroll.viewport = view;
            // Clamped scrolling stops at the content edges, and with inertia off the tree stops as
            // soon as the drag ends.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 40f; scroll.inertia = false;

            // Detail
            _detail = Place(Rect("detail", win), new Vector2(1, 0), new Vector2(1, 1), new Vector2(-384, 44), new Vector2(-24, -106));
            // The detail column spans from -384 to -24 from the right edge, and shares the tree's
            // top and bottom margins.
            Img(_detail, new Color(0, 0, 0, 0.35f));
            _detail.gameObject.AddComponent<RectMask2D>();
            // A content rect that grows to fit its text, inside a ScrollRect: with
            // a fixed height the bottom of a long node page runs off the panel.
            var dc = Rect("dcontent", _detail);
            // The text rect is anchored to the top edge and stretched across with 14 units of
            // padding. Its pivot is at the top, so when the size fitter changes its height, it
            // grows downward.
            dc.anchorMin = new Vector2(0, 1); dc.anchorMax = new Vector2(1, 1); dc.pivot = new Vector2(0.5f, 1);
            dc.offsetMin = new Vector2(14, 0); dc.offsetMax = new Vector2(-14, -12);
            _detailText = Txt(dc, "", 16f, Style.Ink, TextAlignmentOptions.TopLeft);
            // Overflow replaces Txt's ellipsis so the whole page keeps its full height. The size
            // fitter then measures that height and the scroll view can reach the end.
            _detailText.overflowMode = TextOverflowModes.Overflow;
            // Links are TMP tags; a UI Button cannot receive them, only the text can.
            _detailText.raycastTarget = true;
            // LinkClicks reads the TMP_Text on its own object, so it has to sit on the same object
            // as the detail text.
            dc.gameObject.AddComponent<LinkClicks>();
            dc.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            var ds = _detail.gameObject.AddComponent<ScrollRect>();
            // Scrolling is vertical only; the text wraps to the column's width.
            ds.content = dc; ds.viewport = _detail; ds.horizontal = false;
            ds.movementType = ScrollRect.MovementType.Clamped; ds.scrollSensitivity = 30f;

            // The footer is a 28-unit strip along the bottom margin that the viewport and detail
            // column leave free.
            _foot = Txt(Place(Rect("foot", win), new Vector2(0, 0), new Vector2(1, 0), new Vector2(24, 10), new Vector2(-24, 38)),
                        "", 13f, Style.Dim, TextAlignmentOptions.Left);

            // The search box and its results list are created after every other widget, so the
            // list starts out drawn on top of them.
            CreateSearch(win, gm);
            return go;
        }

        // True while the search box owns the keyboard, so single-key shortcuts
        // stand down while you type.
        public static bool Typing => _search && _search.isFocused;

        // === Finding an unlock ===============================================
        //
        // The box searches the discovered steps only — searching unknown ones
        // would hand back the answer to the puzzle. It matches the shown name,
        // the English and French names and the id.

        static InputField _search;
        /// <summary>
        /// The results dropdown hangs under the search box and is hidden while the box is empty.
        /// MaxResults caps how many rows it lists.
        /// </summary>
        static RectTransform _results;
        const int MaxResults = 10;

        /// <summary>
        /// Without a GUIManager no search box is built and _search stays null; Typing,
        /// ConsumeEscape and ClearSearch all check for that. The results are rebuilt on every
        /// change of the text.
        /// </summary>
        static void CreateSearch(RectTransform win, GUIManager gm)
        {
            if (gm == null) return;
            _search = gm.CreateInputField(win, new Vector2(1, 1), new Vector2(1, 1),
                                          new Vector2(-340, -36), InputField.ContentType.Standard,
                                          Text.L("Search…", "Rechercher…"), 16, 300, 32)
                        .GetComponent<InputField>();
            _search.onValueChanged.AddListener(_ => ShowResults());
            // End-edit also fires when focus is lost by clicking elsewhere. The Enter check on
            // that frame limits the jump to the top hit to edits ended with Return or keypad
            // Enter.
            _search.onEndEdit.AddListener(_ =>
            {
                if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
                {
                    var first = Search(_search.text).FirstOrDefault();
                    if (first != null) Pick(first);
                }
            });

            _results = Rect("results", win);
            _results.anchorMin = _results.anchorMax = new Vector2(1, 1);
            _results.pivot = new Vector2(0.5f, 1);
            // The list's top-centre sits at the same x as the search box, so it hangs just below
            // the box.
            _results.anchoredPosition = new Vector2(-340, -54);
            Img(_results, new Color(0.08f, 0.07f, 0.06f, 0.97f), Style.Slot);
            var vl = _results.gameObject.AddComponent<VerticalLayoutGroup>();
            vl.padding = new RectOffset(4, 4, 4, 4); vl.spacing = 2;
            vl.childControlWidth = vl.childControlHeight = true; vl.childForceExpandHeight = false;
            // The fitter sets the list's height from its rows, while sizeDelta fixes the width at
            // Side.
            _results.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            _results.sizeDelta = new Vector2(Side, 0);
            _results.gameObject.SetActive(false);
        }

        // Escape empties the search before it closes the window — a box that
        // cannot be cancelled is a trap.
        public static bool ConsumeEscape()
        {
            // Returns true when Escape was used up by clearing the search: the box holds text, has
            // focus, or WasTyping is set. It returns false when there is nothing to clear, leaving
            // Escape to the caller.
            if (!_search) return false;
            if (string.IsNullOrEmpty(_search.text) && !_search.isFocused && !WasTyping) return false;
            ClearSearch();
            return true;
        }

        /// <summary>
        /// Deactivating the field and clearing the EventSystem selection both leave no widget
        /// holding the keyboard. The results list is hidden directly as well.
        /// </summary>
        public static void ClearSearch()
        {
            if (!_search) return;
            _search.text = "";
            _search.DeactivateInputField();
            if (EventSystem.current && EventSystem.current.currentSelectedGameObject == _search.gameObject)
                EventSystem.current.SetSelectedGameObject(null);
            if (_results) _results.gameObject.SetActive(false);
        }

        /// <summary>
        /// Makes text comparable for search. Tags are stripped, FormD splits each accented letter
        /// into its base letter and a combining mark, the marks are dropped, and the rest is
        /// lowercased. Example: "&lt;b&gt;Épée&lt;/b&gt;" becomes "epee". Null or empty input gives
        /// "".
        /// </summary>
        static string Fold(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Recipe names may carry colour tags; fold the text, keep the tags out.
            s = Regex.Replace(s, "<[^>]*>", "").Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(s.Length);
            foreach (var c in s)
            {
                var n = CharUnicodeInfo.GetUnicodeCategory(c);
                if (n == UnicodeCategory.NonSpacingMark) continue;
                sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns matching node ids, best first. Score 0 means the shown name starts with the
        /// query, 1 means a later word in it does, 2 means it appears elsewhere in the name, 3
        /// means only the English name, French name or id match, and -1 means no match. Example for
        /// "ax": "Axe" scores 0, "Bronze axe" 1, "Battleaxe" 2.
        /// </summary>
        static List<string> Search(string query)
        {
            var q = Fold(query).Trim();
            // Trimming after folding makes a whitespace-only query match nothing. Before the first
            // Refresh there is no tree or theme map, and the list comes back empty.
            if (q.Length == 0 || _tree == null || _themes == null) return new List<string>();

            int Score(string id)
            {
                var name = Fold(Text.Name(_tree, id));
                if (name.StartsWith(q)) return 0;
                if (name.Contains(" " + q)) return 1;
                if (name.Contains(q)) return 2;
                var n = _tree.Nodes[id];
                // The raw names and id are checked only after the shown name fails. Fold turns a
                // missing name into "", so a null En or Fr cannot throw here.
                if (!(Fold(n.En).Contains(q) || Fold(n.Fr).Contains(q) || Fold(id).Contains(q))) return -1;
                return 3;
            }
            // Candidates are the reachable nodes, filtered by Unknown. Outside arrange mode that
            // removes every locked node, and in arrange mode all reachable nodes can be found.
            // Ties go to available nodes, then shallower depth, then name, then id, so the order
            // is fixed.
            return _themes.Keys.Where(id => !Unknown(id))
                               .Select(id => (id, s: Score(id)))
                               .Where(x => x.s >= 0)
                               .OrderBy(x => x.s)
                               .ThenBy(x => _prog.Of(x.id) == State.Available ? 0 : 1) // From here first.
                               .ThenBy(x => _tree.Nodes[x.id].Depth)
                               .ThenBy(x => Text.Name(_tree, x.id))
                               .ThenBy(x => x.id)
                               .Select(x => x.id)
                               .ToList();
        }

        /// <summary>
        /// The list is rebuilt from scratch on every change. Old rows are destroyed first, and a
        /// blank query just hides it.
        /// </summary>
        static void ShowResults()
        {
            for (int i = _results.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(_results.GetChild(i).gameObject);

            if (string.IsNullOrWhiteSpace(_search.text)) { _results.gameObject.SetActive(false); return; }
            var hits = Search(_search.text);
            _results.gameObject.SetActive(true);
            // Moving the list to the last sibling draws it above the tree viewport and detail
            // column, which it overlaps.
            _results.SetAsLastSibling();

            if (hits.Count == 0)
            {
                var none = Rect("none", _results);
                none.gameObject.AddComponent<LayoutElement>().preferredHeight = 30;
                Txt(Place(Rect("t", none), Vector2.zero, Vector2.one, new Vector2(10, 0), new Vector2(-10, 0)),
                    Text.L("No match among discovered steps", "Aucun résultat parmi les étapes découvertes"),
                    14f, Style.Dim, TextAlignmentOptions.MidlineLeft);
                return;
            }

            // Example: 14 hits show 10 rows followed by "…4 more, keep typing".
            foreach (var id in hits.Take(MaxResults)) ResultRow(id);
            if (hits.Count > MaxResults)
            {
                var more = Rect("more", _results);
                more.gameObject.AddComponent<LayoutElement>().preferredHeight = 22;
                Txt(Place(Rect("t", more), Vector2.zero, Vector2.one, new Vector2(10, 0), new Vector2(-10, 0)),
                    Text.L($"…{hits.Count - MaxResults} more, keep typing", $"…{hits.Count - MaxResults} de plus, précise"),
                    13f, Style.Dim, TextAlignmentOptions.MidlineLeft);
            }
        }

        /// <summary>
        /// Each row shows an icon (or the kind glyph), the shown name, a small status, and the
        /// names of the themes the node belongs to. Clicking it picks the node.
        /// </summary>
        static void ResultRow(string id)
        {
            var n = _tree.Get(id);
            var s = _prog.Of(id);
            var row = Rect("hit:" + id, _results);
            row.gameObject.AddComponent<LayoutElement>().preferredHeight = 34;
            Img(row, new Color(0, 0, 0, 0.35f));

            var sprite = Icons.For(_tree, n);
            var ir = Place(Rect("icon", row), new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(4, -14), new Vector2(32, 14));
            if (sprite)
            {
                var im = Img(ir, Color.white); im.sprite = sprite; im.type = Image.Type.Simple;
                im.preserveAspect = true; im.raycastTarget = false;
            }
            else
            {
                Txt(ir, Glyph(n), 20, Style.Gold, TextAlignmentOptions.Center, true);
            }

            // Theme names follow Themes.All order. _themes[id] exists because every hit comes from
            // its keys.
            var themed = Themes.All.Where(t => _themes[id].Contains(t.id)).Select(t => Text.L(t.en, t.fr));
            var done = s == State.Done ? Text.L("done", "fait") : Text.L("available", "disponible");
            var label = Txt(Place(Rect("t", row), Vector2.zero, Vector2.one, new Vector2(40, 0), new Vector2(-8, 0)),
                Text.Name(_tree, id) + $"  <size=12><color=#{Hex(Style.Dim)}>{done} · {string.Join(", ", themed)}</color></size>",
                15f, s == State.Done ? Style.Gold : Style.Steel, TextAlignmentOptions.MidlineLeft);
            // No wrapping keeps each row to one line, and Txt's ellipsis trims a long name.
            label.textWrappingMode = TextWrappingModes.NoWrap;

            var b = row.gameObject.AddComponent<Button>();
            b.onClick.AddListener(() => Pick(id));
        }

        // A search hit: close the search and open the node's page.
        static void Pick(string id) { ClearSearch(); Jump(id); }

        /// <summary>
        /// ConsumeEscape treats this flag like focus on the search box.
        /// </summary>
        public static bool WasTyping;

        static string Glyph(Node n)
        {
            if (n.Kind == "biome") return "◈";
            if (n.Kind == "tool")  return "⚒";
            if (n.Kind == "gate")  return "⛩";
            if (n.Kind == "boss")  return "☠";
            return "?";
        }

        /// <summary>
        /// RGB hex without alpha or '#', which is why every colour tag that uses it writes the '#'
        /// itself.
        /// </summary>
        static string Hex(Color c) => ColorUtility.ToHtmlStringRGB(c);

        /// <summary>
        /// Recomputes everything for the current tree, page and selection, then redraws the tree
        /// and the detail page. Tabs, search hits, links and arrange toggles all end here.
        /// </summary>
        public static void Refresh()
        {
            // The tree is read again from Provider on every refresh, so a replaced tree takes
            // effect at the next call.
            _tree = Provider.Current;
            // Theming every node is costly; redo it only when the tree changes.
            if (_themesFor != _tree)
            {
                // Only reachable nodes get themes. Unreachable ones are therefore left out of
                // search, Jump and the tab counts.
                _themes = _tree.Nodes.Values.Where(n => n.Reachable)
                                     .ToDictionary(n => n.Id, n => Themes.Of(_tree, n));
                _themesFor = _tree;
            }
            // Progress and the page's view are rebuilt on every refresh, even when only the tab
            // changed.
            _prog = Progress.Compute(_tree);
            _view = View.Build(_tree, _prog, _theme, _themes);

            foreach (var th in Themes.All)
            {
                var id = th.id;
                SetBtn(_tabs[id], id == _theme);
                // have and total count the nodes in this theme that are done, and all of them.
                // Example: 12 of 40 done shows "12/40" next to the tab name.
                int have = _themes.Count(kv => kv.Value.Contains(id) && _prog.IsDone(kv.Key));
                int total = _themes.Count(kv => kv.Value.Contains(id));
                _tabs[id].GetComponentInChildren<TMP_Text>().text =
                    $"{Text.L(th.en, th.fr)} <size=12><color=#{Hex(Style.Dim)}>{have}/{total}</color></size>";
            }

            // Outside dev mode the panel cannot be rearranged and does not offer
            // the button.
            if (!Plugin.DevMode.Value) Arranging = false;
            // The Arrange toggle appears only in dev mode, and Reset only while arranging.
            _arrangeBtn.gameObject.SetActive(Plugin.DevMode.Value);
            SetBtn(_arrangeBtn, Arranging);
            _resetBtn.gameObject.SetActive(Arranging);

            // The header count covers the whole tree, while the footer's counts cover only this
            // page.
            _count.text = $"{_prog.DoneCount} / {_prog.Total}";
            // The frontier is the set of nodes on this page that are available now.
            int frontier = _view.Shown.Keys.Count(id => _prog.Of(id) == State.Available);
            // While arranging, the footer explains the mode instead of showing the counts.
            _foot.text = Arranging
                ? Text.L("Arrange (dev): every node is shown; drag them into place. Saved to BepInEx/config/unlocktree.layout.json, shipped by deploy.sh.",
                         "Disposer (dev) : tout est affiché ; glisse les éléments. Enregistré dans BepInEx/config/unlocktree.layout.json, intégré par deploy.sh.")
                : Text.L($"{frontier} available on this page · {_view.Done}/{_view.Total} done · tree {(_tree.Source == "live" ? "built from the game" : "shipped")}",
                         $"{frontier} disponibles sur cette page · {_view.Done}/{_view.Total} faits · arbre {(_tree.Source == "live" ? "lu dans le jeu" : "intégré")}");

            // Keep the selection while it is on this page; otherwise select the
            // shallowest available node, or the first root.
            if (_selected == null || !_view.Shown.ContainsKey(_selected))
            {
                // Falls back to the first root when nothing on the page is available.
                var avail = _view.Shown.Keys.Where(id => _prog.Of(id) == State.Available);
                _selected = avail.OrderBy(id => _tree.Nodes[id].Depth).FirstOrDefault() ?? _view.Roots.FirstOrDefault();
            }

            // The tree scrolls to the selection on every refresh except in arrange mode.
            Draw(!Arranging);
            ShowDetail(_selected);
        }

        // === The tree itself =================================================

        // Centre of a node's cell in content coordinates.
        static Vector2 At((float C, float R) p) => new Vector2(p.C * Layout.CW + 56f + 10f, -(p.R * Layout.CH + IconY + 8f));

        /// <summary>
        /// Rebuilds the tree from scratch. Content size is one cell more than the largest column
        /// and row, plus margins. At maps column C and row R to (C·CW + 66, −(R·CH + 50)), so cell
        /// (0,0) is centred at (66, −50). Blocks, then parent edges, then nodes are added, so later
        /// ones draw on top.
        /// </summary>
        static void Draw(bool scrollToFrontier = false)
        {
            // Clear
            for (int i = _content.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(_content.GetChild(i).gameObject);

            // Layout.Place supplies a grid position for each node the view places on this page.
            _pos = Layout.Place(_view);
            // DefaultIfEmpty keeps Max from throwing on an empty page, which then gets a one-cell
            // content.
            float maxC = _pos.Values.Select(p => p.C).DefaultIfEmpty(0).Max();
            float maxR = _pos.Values.Select(p => p.R).DefaultIfEmpty(0).Max();
            _content.sizeDelta = new Vector2((maxC + 1) * Layout.CW + 20, (maxR + 1) * Layout.CH + 24);

            // Edges first, so icons sit on top of them.
            var edges = Rect("edges", _content);
            edges.pivot = edges.anchorMin = edges.anchorMax = new Vector2(0, 1);

            // Ids drawn inside a block band. Their ordinary parent edges are skipped, because the
            // block's single entry edge replaces them.
            var inBlock = new HashSet<string>();
            // A band's top-left is 52 left and 38 above the centre of the block's first cell. It
            // spans Cols·CW−8 by Rows·CH−8, so neighbouring bands keep an 8-unit gap.
            foreach (var b in Layout.Blocks)
            {
                // A block whose step is not placed on this page draws nothing. Its ids stay out of
                // inBlock, so their ordinary edges are drawn instead.
                if (!_pos.TryGetValue(b.From, out var p)) continue;
                inBlock.UnionWith(b.Ids);
                // Top-left corner of the block's band.
                var pp = At((b.C, b.R)) + new Vector2(-52, 38);

                // One band around the whole block: a light grey one while any
                // icon in it is still to do, gold once every one is done.
                var back = Rect("block:" + b.From, edges);
                back.pivot = new Vector2(0, 1); back.anchorMin = back.anchorMax = new Vector2(0, 1);
                back.anchoredPosition = pp;
                back.sizeDelta = new Vector2(b.Cols * Layout.CW - 8, b.Rows * Layout.CH - 8);
                // All is true for a block with no ids, so an empty block counts as done.
                var done = b.Ids.All(_prog.IsDone);
                Img(back, done ? new Color(0.85f, 0.65f, 0.3f, 0.55f) : new Color(0.6f, 0.6f, 0.6f, 0.35f)).raycastTarget = false;
                // Black backing, matching the single icon boxes.
                Img(Place(Rect("fill", back), Vector2.zero, Vector2.one, new Vector2(2, 2), new Vector2(-2, -2)),
                    new Color(0.05f, 0.04f, 0.03f, 0.6f)).raycastTarget = false;

                // One branch out of the step, into the block's first cell.
                var entry = At((b.C, b.R)) - new Vector2(52, 0);
                // The entry edge is gold once the whole block is done, steel once the step it
                // comes from is done, and grey otherwise. It bends 4 units before the entry point,
                // so the vertical run stays just left of the band.
                var st = b.Ids.All(_prog.IsDone) ? State.Done : _prog.IsDone(b.From) ? State.Available : State.Locked;
                Edge(edges, At(p), entry, st, entry.x - 4f);
            }

            // Parent maps each child id to its parent. Each edge takes its child's state, and an
            // edge is skipped unless both ends are placed.
            foreach (var kv in _view.Parent)
            {
                if (inBlock.Contains(kv.Key)) continue;
                if (!_pos.TryGetValue(kv.Key, out var p) || !_pos.TryGetValue(kv.Value, out var pp)) continue;
                Edge(edges, At(pp), At(p), _prog.Of(kv.Key));
            }

            // Each widget is named by its node id, which Dragger uses to find the nodes of a
            // dragged branch.
            foreach (var kv in _pos) NodeWidget(kv.Key, At(kv.Value));


            // Bring the selected node on screen when you open the panel.
            if (scrollToFrontier && _selected != null && _pos.TryGetValue(_selected, out var sp))
            {
                // Puts the selected node 35% from the left and halfway down, clamped to the
                // content. Example with a 760×570 viewport, 2000×1200 content and a node at (1000,
                // −400): x = 734, y = 115, so the content moves to (−734, 115).
                var at = At(sp);
                var viewSize = _viewport.rect.size;
                float x = Mathf.Clamp(at.x - viewSize.x * 0.35f, 0, Mathf.Max(0, _content.sizeDelta.x - viewSize.x));
                float y = Mathf.Clamp(-at.y - viewSize.y * 0.5f, 0, Mathf.Max(0, _content.sizeDelta.y - viewSize.y));
                _content.anchoredPosition = new Vector2(-x, y);
            }
        }

        /// <summary>
        /// Colour comes from the state, and each of the three segments is a 3-unit-thick rectangle.
        /// Without bendX the vertical run sits halfway between the two ends.
        /// </summary>
        static void Edge(RectTransform parent, Vector2 a, Vector2 b, State st, float? bendX = null)
        {
            var col = st == State.Available ? new Color(Style.Steel.r, Style.Steel.g, Style.Steel.b, 0.6f)
                    : st == State.Done ? new Color(Style.Gold.r, Style.Gold.g, Style.Gold.b, 0.7f)
                    : new Color(0.35f, 0.35f, 0.35f, 0.7f);
            // Three segments: out of the parent, along a shared bend line, into
            // the child.
            void Seg(Vector2 p, Vector2 q)
            {
                var r = Rect("e", parent);
                r.pivot = new Vector2(0, 1);
                r.anchorMin = r.anchorMax = new Vector2(0, 1);
                // Sorting the ends gives x0 ≤ x1 and y0 ≥ y1 whichever way the segment runs.
                // Padding of 1.5 on every side keeps a segment that is flat on one axis 3 units
                // thick. Example: (10,−20) to (50,−20) gives a 43×3 rect at (8.5, −18.5).
                var x0 = Mathf.Min(p.x, q.x); var x1 = Mathf.Max(p.x, q.x);
                var y0 = Mathf.Max(p.y, q.y); var y1 = Mathf.Min(p.y, q.y);
                r.anchoredPosition = new Vector2(x0 - 1.5f, y0 + 1.5f);
                r.sizeDelta = new Vector2(x1 - x0 + 3, y0 - y1 + 3);
                Img(r, col).raycastTarget = false;
            }
            float mid = bendX ?? (a.x + b.x) / 2;
            Seg(a, new Vector2(mid, a.y));
            Seg(new Vector2(mid, a.y), new Vector2(mid, b.y));
            Seg(new Vector2(mid, b.y), b);
        }

        /// <summary>
        /// Builds one 60×60 node box centred on its cell, tinted by state, with an icon, glyph or
        /// "?", a name underneath, an optional selection halo, a click handler and, in arrange
        /// mode, a Dragger.
        /// </summary>
        static void NodeWidget(string id, Vector2 at)
        {
            var n = _tree.Get(id);
            var s = _prog.Of(id);
            var r = Rect(id, _content);
            r.pivot = new Vector2(0.5f, 0.5f);
            r.anchorMin = r.anchorMax = new Vector2(0, 1);
            r.anchoredPosition = at;
            r.sizeDelta = new Vector2(60, 60);

            // Without the slot sprite, fall back to flat dark colours.
            var bgImg = Img(r, s == State.Available ? new Color(0.75f, 0.85f, 0.95f, 1f)
                            : s == State.Done       ? new Color(0.9f, 0.7f, 0.3f, 1f)
                            : new Color(0.45f, 0.45f, 0.45f, 0.9f), Style.Slot);
            if (!Style.Slot) bgImg.color = s == State.Available ? new Color(0.2f, 0.27f, 0.33f)
                                         : s == State.Done       ? new Color(0.45f, 0.35f, 0.15f)
                                         : new Color(0.15f, 0.15f, 0.15f);
            // An undiscovered node shows no icon.
            var sprite = Unknown(id) ? null : Icons.For(_tree, n);
            var ir = Place(Rect("icon", r), Vector2.zero, Vector2.one, new Vector2(8, 8), new Vector2(-8, -8));
            // A locked node reaches the sprite branch only in arrange mode, since Unknown covers
            // every locked node otherwise. There its sprite is drawn as a dark silhouette.
            if (Unknown(id))
            {
                Txt(ir, "?", 30f, Style.Dim, TextAlignmentOptions.Center, true);
            }
            else if (sprite)
            {
                var im = Img(ir, s == State.Locked ? new Color(0, 0, 0, 0.85f) : Color.white);
                im.sprite = sprite; im.type = Image.Type.Simple; im.preserveAspect = true;
                im.raycastTarget = false;
            }
            else
            {
                Txt(ir, Glyph(n), 26f, s == State.Locked ? Style.Dim : Style.Gold, TextAlignmentOptions.Center, true);
            }

            // The world already has these, so treating them as not done would
            // fill the page with icons that have nothing to do.
            if (_prog.Implied.Contains(id)) bgImg.color = new Color(0.7f, 0.6f, 0.4f, 0.8f);

            // Under the icon, not beside it: a node at the right edge of the
            // window has nowhere to put its name beside it.
            var lr = Place(Rect("label", r), new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(-52, -38), new Vector2(52, -3));
            // The label rect is 104 units wide and runs from 3 to 38 units below the box, so it is
            // wider than the box. An undiscovered node gets an empty label.
            var lbl = Txt(lr, Unknown(id) ? "" : Text.Name(_tree, id), 13f,
                          s == State.Locked ? Style.Dim : s == State.Done ? Style.Gold : Style.Ink, TextAlignmentOptions.Top);
            // Auto-size shrinks a long name instead of spilling it out of the box.
            lbl.fontSize = 13; lbl.enableAutoSizing = true; lbl.fontSizeMin = 10; lbl.fontSizeMax = 13;
            // Negative line spacing pulls a wrapped two-line name together, so it fits the 35-unit
            // label.
            lbl.lineSpacing = -12;

            // Biome and boss nodes are scaled up to 69 units around the same centre.
            if (n.Kind == "biome" || n.Kind == "boss") r.localScale = Vector3.one * 1.15f;
            if (id == _selected)
                Img(Place(Rect("sel", r), Vector2.zero, Vector2.one, new Vector2(-4, -4), new Vector2(4, 4)),
                    new Color(1, 1, 1, 0.18f)).raycastTarget = false;

            var b = r.gameObject.AddComponent<Button>();
            b.transition = Selectable.Transition.ColorTint;
            // A click selects the node, redraws without scrolling, and shows its page. In arrange
            // mode clicks do nothing, leaving only dragging.
            b.onClick.AddListener(() => { if (!Arranging) { _selected = id; Draw(); ShowDetail(id); } });

            // Arrange mode: a node is dragged together with its branch.
            if (Arranging) r.gameObject.AddComponent<Dragger>().Id = id;
        }

        // === Dragging ========================================================

        class Dragger : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
        {
            /// <summary>
            /// Node id assigned by NodeWidget. It is matched against block ids and content child
            /// names.
            /// </summary>
            public string Id;
            /// <summary>
            /// Pointer position in content coordinates when the drag began.
            /// </summary>
            Vector2 _grab;
            /// <summary>
            /// Layout key passed to Layout.Move: the block's key when the node is in a block,
            /// otherwise the node id.
            /// </summary>
            string _key;
            /// <summary>
            /// Each rect being moved, paired with its anchored position at drag start.
            /// </summary>
            List<(RectTransform r, Vector2 at)> _moving;

            /// <summary>
            /// Collects what moves with this node: the node and all its descendants, or every
            /// descendant of every id when the node is in a block. Rects are matched by name, then
            /// raised so they draw above the rest while dragging.
            /// </summary>
            public void OnBeginDrag(PointerEventData e)
            {
                RectTransformUtility.ScreenPointToLocalPointInRectangle(_content, e.position, e.pressEventCamera, out _grab);
                var b = Layout.Blocks.FirstOrDefault(x => x.Ids.Contains(Id));
                IEnumerable<string> branch;
                if (b != null)
                {
                    _key = Layout.BlockKey(b.From);
                    branch = b.Ids.SelectMany(Branch);
                }
                else
                {
                    _key = Id;
                    branch = Branch(Id);
                }
                var ids = new HashSet<string>(branch);
                _moving = new List<(RectTransform, Vector2)>();
                foreach (Transform t in _content)
                {
                    if (!ids.Contains(t.name) && t.name != "block:" + (b?.From ?? "-")) continue;
                    _moving.Add(((RectTransform)t, ((RectTransform)t).anchoredPosition));
                }
                // The edge layer too, so lines follow instead of stranding.
                foreach (Transform t in _content.Find("edges"))
                    if (t.name == "block:" + (b?.From ?? "-") || ids.Any(x => t.name == "block:" + x))
                        _moving.Add(((RectTransform)t, ((RectTransform)t).anchoredPosition));
                // Raising each moved rect to the last sibling draws it over the others in its
                // parent during the drag.
                foreach (var m in _moving) m.r.SetAsLastSibling();
            }

            /// <summary>
            /// Depth-first walk through the view's Kids map: the node first, then each child's
            /// subtree in Kids order.
            /// </summary>
            static IEnumerable<string> Branch(string id)
            {
                yield return id;
                if (_view.Kids.TryGetValue(id, out var ks)) foreach (var k in ks) foreach (var d in Branch(k)) yield return d;
            }

            public void OnDrag(PointerEventData e)
            {
                RectTransformUtility.ScreenPointToLocalPointInRectangle(_content, e.position, e.pressEventCamera, out var p);
                // Every moved rect keeps its starting position plus the pointer's travel since the
                // grab.
                foreach (var m in _moving) m.r.anchoredPosition = m.at + (p - _grab);
            }

            /// <summary>
            /// Converts the pointer's travel into cell units snapped to halves; rows grow downward,
            /// hence −d.y. Example: 0.8 cell right and 1.3 down gives dx = 1 and dz = 1.5. Draw
            /// always runs, so a drag that snaps to zero puts everything back where it was.
            /// </summary>
            public void OnEndDrag(PointerEventData e)
            {
                RectTransformUtility.ScreenPointToLocalPointInRectangle(_content, e.position, e.pressEventCamera, out var p);
                var d = p - _grab;
                // Snap to half-cells.
                float dx = Mathf.Round(d.x / Layout.CW * 2) / 2;
                float dz = Mathf.Round(-d.y / Layout.CH * 2) / 2;
                if (dx != 0 || dz != 0) Layout.Move(_theme, _key, dx, dz);
                Draw();
            }
        }

        // === Detail panel ====================================================

        // A locked node stays hidden outside arrange mode.
        static bool Unknown(string id) => !Arranging && _prog.Of(id) == State.Locked;

        /// <summary>
        /// Undiscovered nodes show "?" in links and lists, so their names stay hidden.
        /// </summary>
        static string Name(string id) => Unknown(id) ? "?" : Text.Name(_tree, id);

        // A node name as a clickable link.
        static string Link(string id, string text) => $"<link=\"{id}\"><u>{text}</u></link>";

        // Open a node's page from a link, and from search: its theme on the left,
        // its row in view, and the page rendered.
        public static void Jump(string id)
        {
            // An id missing from the tree or from _themes, meaning an unreachable node, is
            // ignored.
            if (_tree.Get(id) == null || !_themes.TryGetValue(id, out var th)) return;
            // When the node is not on the current page, the first theme in Themes.All order that
            // contains it becomes the page.
            if (!th.Contains(_theme)) _theme = Themes.All.Select(t => t.id).First(th.Contains);
            _selected = id;
            Refresh();
        }

        /// <summary>
        /// Writes the node's page as one rich-text string. An undiscovered node gets only its
        /// requirements. Otherwise the page shows the title, status, description, up to six ways to
        /// get the node, and the nodes it unlocks.
        /// </summary>
        static void ShowDetail(string id)
        {
            var n = _tree.Get(id);
            if (n == null) { _detailText.text = ""; return; }
            var sb = new StringBuilder();
            var s = _prog.Of(id);

            if (Unknown(id))
            {
                // Only what it comes after; `Best` may be null here.
                sb.Append($"<size=24><b>?</b></size>\n<color=#{Hex(Style.Dim)}>{Text.L("Not discovered yet", "Pas encore découvert")}</color>\n\n");
                sb.Append($"<b>{Text.L("Comes after", "Vient après")}</b>\n");
                foreach (var r in (n.Best?.Req ?? new List<string>()).Distinct())
                    sb.Append($"   <color=#{Hex(_prog.IsDone(r) ? Style.Gold : Style.Dim)}>{(_prog.IsDone(r) ? "✓" : "✗")} {Link(r, Name(r))}</color>\n");
                _detailText.text = sb.ToString();
                return;
            }
            sb.Append($"<size=24><b>{Text.Name(_tree, id)}</b></size>\n");
            // Implied is checked first, so a node the world already has reads as done in the world
            // whatever its computed state.
            var status = _prog.Implied.Contains(id) ? Text.L("Done in the world", "Fait dans le monde")
                       : s == State.Available ? Text.L("Available", "Disponible")
                       : s == State.Done ? Text.L("Done", "Fait")
                       : Text.L("Locked", "Verrouillé");
            sb.Append($"<color=#{Hex(s == State.Available ? Style.Steel : s == State.Done ? Style.Gold : Style.Dim)}>{status}</color>\n");

            var flavour = Text.Description(_tree, id);
            if (!string.IsNullOrEmpty(flavour))
                sb.Append($"<i><color=#{Hex(Style.Dim)}>{flavour}</color></i>\n");

            // Only options whose requirements can all be reached.
            var opts = n.Options.Where(o => o.Req.All(r => _tree.Get(r)?.Reachable ?? false))
                        .OrderBy(o => _prog.Done.Count > 0 && o.Req.All(_prog.IsDone) ? 0 : 1)
                        .ThenBy(o => o == n.Best ? 0 : 1)
                        .ToList();
            // opts holds only options whose requirements are all reachable. When something is
            // done, fully met options come first, then the Best option; otherwise the original
            // order holds, since OrderBy is stable. The heading is singular only for exactly one
            // option.
            sb.Append($"\n<b>{(opts.Count == 1 ? Text.L("How to get it", "Comment l'obtenir") : Text.L($"{opts.Count} ways to get it", $"{opts.Count} façons de l'obtenir"))}</b>\n");
            // Only six options are listed, and a count line covers the rest.
            foreach (var o in opts.Take(6))
            {
                var all = o.Req.All(_prog.IsDone);
                sb.Append($"<color=#{Hex(all ? Style.Steel : Style.Ink)}>• {Text.Way(_tree, o)}</color>\n");
                // Requirements with an amount show it after their name, for example "×3".
                var amounts = Text.Amounts(o);
                foreach (var r in o.Req)
                {
                    var rd = _prog.IsDone(r);
                    sb.Append($"   <color=#{Hex(rd ? Style.Gold : Style.Dim)}>{(rd ? "✓" : "✗")} {Link(r, Name(r))}" +
                              (amounts.TryGetValue(r, out var amt) ? $" ×{amt}" : "") + "</color>\n");
                }
            }
            if (opts.Count > 6) sb.Append($"<color=#{Hex(Style.Dim)}>{Text.L($"…and {opts.Count - 6} more", $"…et {opts.Count - 6} de plus")}</color>\n");

            // List at most 30 unlocks, then a count of the rest.
            var unlocks = _tree.Unlocks.TryGetValue(id, out var list) ? list : new List<string>();
            // The heading says nothing else needs the node when its unlock list is missing or
            // empty.
            sb.Append($"\n<b>{(unlocks.Count == 0 ? Text.L("Nothing else needs this", "Rien d'autre n'en a besoin") : Text.L($"Unlocks {unlocks.Count}", $"Débloque {unlocks.Count}"))}</b>\n");
            // Unlocks are listed shallowest first. Example: 45 unlocks show 30 links followed by
            // "… +15".
            foreach (var x in unlocks.OrderBy(x => _tree.Nodes[x].Depth).Take(30))
                sb.Append($"<color=#{Hex(_prog.IsDone(x) ? Style.Gold : _prog.Of(x) == State.Available ? Style.Steel : Style.Dim)}>{Link(x, Name(x))}</color>   ");
            if (unlocks.Count > 30) sb.Append(Text.L($"… +{unlocks.Count - 30}", $"… +{unlocks.Count - 30}"));
            _detailText.text = sb.ToString();
        }

        // === Link handling ===================================================
        //
        // Links are TMP tags — <link="id"><u>text</u></link>. A click on the
        // detail text finds the link under the pointer and opens its node.

        class LinkClicks : MonoBehaviour, IPointerClickHandler
        {
            /// <summary>
            /// Finds the link under the pointer, or −1 when the click missed every link. The link
            /// id is the node id that Link wrote into the tag, and Jump opens that node.
            /// </summary>
            public void OnPointerClick(PointerEventData e)
            {
                var t = GetComponent<TMP_Text>();
                int i = TMP_TextUtilities.FindIntersectingLink(t, e.position, e.pressEventCamera);
                if (i >= 0) Jump(t.textInfo.linkInfo[i].GetLinkID());
            }
        }
    }
}
