/*
 * Builds a right-aligned panel of key hints from copies of the game's build hint bar, and keeps it
 * in step with the player's situation. After KeyHints.Start, Create finds the bar's "Place" label
 * and key background, clones them into inactive templates under a new panel on the root canvas,
 * and remembers the picture to line up with. Tick, when called, does four things in order: it
 * realigns the panel once per screen size, compares a snapshot of player and settings state with
 * the last one and recollects the wanted Lines on any difference, shows the panel only while the
 * bar is shown, and refills the reused Rows. A null _panel means hints are off, and Tick then does
 * nothing.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace LetsBuild
{
    /// <summary>
    /// Key hints built from copies of the game's own hint bar (KeyHints.m_buildHints): the same
    /// key backgrounds and labels as the place/repair hints, lined up with the right edge of the
    /// picture drawn in that bar.
    /// </summary>
    [HarmonyPatch]
    internal static class HintPanel
    {
        private const float LineSpacing = 4f; // between hint lines, in the game's units
        private const float PartSpacing = 6f; // between a key and its label, and between keys

        /// <summary>
        /// Root of all hint lines. It is null when building never ran or failed, and every entry
        /// point checks it first.
        /// </summary>
        private static RectTransform _panel;
        /// <summary>
        /// The outermost canvas; the panel's position is computed in this transform's local space.
        /// </summary>
        private static RectTransform _root;
        /// <summary>
        /// The game's hint bar; the panel is shown only while this bar is active in the hierarchy.
        /// </summary>
        private static GameObject _bar;
        /// <summary>
        /// Image of the chosen picture, kept so _picture can be reset to it when the screen size
        /// changes. If the picture has no Image, the panel stays at the root's right edge.
        /// </summary>
        private static Image _edge;
        /// <summary>
        /// Screen size the panel was last lined up for. These start at 0, so the first Tick always
        /// resets _picture.
        /// </summary>
        private static int _alignedWidth;
        private static int _alignedHeight;
        private static Image _picture; // the picture still to be lined up with, null once done
        private static GameObject _labelTemplate;
        private static GameObject _keyTemplate;
        /// <summary>
        /// Rows made so far, one per line index. They are hidden when unused but never removed, so
        /// the count only grows.
        /// </summary>
        private static readonly List<Row> Rows = new List<Row>();
        /// <summary>
        /// The lines wanted now, rebuilt by Collect; Lines[i] is drawn by Rows[i].
        /// </summary>
        private static readonly List<Line> Lines = new List<Line>();
        private static State _state;
        /// <summary>
        /// False forces the next Changed call to report a change, so a freshly built panel collects
        /// its lines.
        /// </summary>
        private static bool _hasState;
        /// <summary>
        /// Set when Lines is recollected and cleared only after the rows are filled while shown, so
        /// lines collected while hidden are drawn on first show.
        /// </summary>
        private static bool _unfilled;
        /// <summary>
        /// Bumped on each language change and part of the snapshot, so the translated texts are
        /// collected again.
        /// </summary>
        private static int _language;
        private static bool _listening;

        [HarmonyPatch(typeof(KeyHints), nameof(KeyHints.Start))]
        [HarmonyPostfix]
        private static void Build(KeyHints __instance)
        {
            try
            {
                // On any exception the panel is nulled, so Tick stays idle instead of working on a
                // half-built panel.
                Create(__instance);
            }
            catch (Exception ex)
            {
                _panel = null;
                Log.Warning("Key hints could not be built from the game's hint bar: " + ex.Message);
            }
        }

        private static void Create(KeyHints vanilla)
        {
            // Rows from an earlier panel are dropped so Tick makes new ones under this panel; the
            // cleared state forces a fresh collection.
            Rows.Clear();
            _hasState = false;

            GameObject bar = vanilla.m_buildHints;
            UIInputHint hint = bar != null ? bar.GetComponent<UIInputHint>() : null;
            Transform keyboard = hint != null && hint.m_mouseKeyboardHint != null ? hint.m_mouseKeyboardHint.transform : null;
            Transform place = keyboard != null ? keyboard.Find("Place") : null;
            Transform label = place != null ? place.Find("Text") : null;
            Transform key = place != null ? place.Find("key_bkg") : null;
            if (label == null || key == null || key.Find("Key") == null)
            {
                Log.Warning("The game's build hints are not built as expected; key hints are off.");
                return;
            }

            // The panel lines up with a picture in the mouse/keyboard group of the bar: the group's
            // last visible entry, then that entry's last visible child with a graphic, or the entry
            // itself if it has none. Without such an entry the bar itself is used.
            Transform group = LastEntry(keyboard);
            Transform picture = group != null ? LastVisible(group) : bar.transform;
            Canvas canvas = bar.GetComponentInParent<Canvas>();
            if (canvas == null)
            {
                Log.Warning("The game's build hints have no canvas; key hints are off.");
                return;
            }

            // Positions are measured against the root canvas, so the panel can span the screen
            // rather than the bar's own area.
            _root = (RectTransform)canvas.rootCanvas.transform;
            _bar = bar;
            GameObject root = new GameObject("LetsBuild_KeyHints", typeof(RectTransform));
            _panel = (RectTransform)root.transform;
            _panel.SetParent(_root, false);
            // Take over the hint bar's scale, so the copied text and keys keep the bar's size.
            Vector3 barScale = bar.transform.lossyScale;
            Vector3 rootScale = _root.lossyScale;
            // Example: a bar lossy scale of 0.8 and a root scale of 0.5 give a local scale of 1.6,
            // so the panel's own lossy scale is also 0.8. A zero root scale falls back to 1 to
            // avoid dividing by zero.
            _panel.localScale = new Vector3(
                Mathf.Approximately(rootScale.x, 0f) ? 1f : barScale.x / rootScale.x,
                Mathf.Approximately(rootScale.y, 0f) ? 1f : barScale.y / rootScale.y,
                1f);
            // Anchored and pivoted at the root's middle right. AlignToPicture later sets only x,
            // to an offset of zero or less, and y stays 0.
            _panel.anchorMin = new Vector2(1f, 0.5f);
            _panel.anchorMax = new Vector2(1f, 0.5f);
            _panel.pivot = new Vector2(1f, 0.5f);
            _panel.anchoredPosition = Vector2.zero;
            Log.Info("Key hints line up with \"" + (group != null ? group.name + "/" : "") + picture.name + "\".");
            // The picture may carry no Image; then _edge and _picture are null and AlignToPicture
            // returns at once.
            _edge = picture.GetComponent<Image>();
            _picture = _edge;

            // Lines stack vertically and align right, so lines of different widths share one right
            // edge; with the right pivot, a growing panel extends to the left.
            VerticalLayoutGroup stack = root.AddComponent<VerticalLayoutGroup>();
            stack.childAlignment = TextAnchor.MiddleRight;
            stack.spacing = LineSpacing;
            stack.childControlWidth = false;    // each child keeps its own preferred size,
            stack.childControlHeight = false;
            stack.childForceExpandWidth = false; // parts of a line keep theirs as well
            stack.childForceExpandHeight = false;
            ContentSizeFitter fit = root.AddComponent<ContentSizeFitter>();
            fit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // The templates live under the panel but inactive, so the layout skips them and later
            // copies start from them.
            _labelTemplate = Template(label.gameObject, "label");
            _keyTemplate = Template(key.gameObject, "key");
            // The panel stays hidden until Tick has lines to show.
            root.SetActive(false);
        }

        /// <summary>
        /// Scans children from last to first and returns the first active RectTransform child with
        /// a Graphic, falling back to the entry itself. Example: children [icon active with Image,
        /// caption inactive] returns icon.
        /// </summary>
        private static Transform LastVisible(Transform entry)
        {
            for (int i = entry.childCount - 1; i >= 0; i--)
            {
                Transform child = entry.GetChild(i);
                if (child.gameObject.activeSelf && child is RectTransform && child.GetComponent<Graphic>() != null)
                {
                    return child;
                }
            }

            return entry;
        }

        /// <summary>
        /// Returns the last active RectTransform child, or null when there is none.
        /// </summary>
        private static Transform LastEntry(Transform keyboard)
        {
            for (int i = keyboard.childCount - 1; i >= 0; i--)
            {
                Transform child = keyboard.GetChild(i);
                if (child.gameObject.activeSelf && child is RectTransform)
                {
                    return child;
                }
            }

            return null;
        }

        /// <summary>
        /// Copies a piece of the bar under the panel. Anchors and pivot are centred and sizeDelta
        /// is set to the source's actual rect size, so a source stretched by its anchors keeps its
        /// drawn size. Example: a stretched source with sizeDelta (0,0) and rect 40x40 gives a copy
        /// with sizeDelta 40x40.
        /// </summary>
        private static GameObject Template(GameObject source, string name)
        {
            GameObject copy = Object.Instantiate(source, _panel, false);
            copy.name = "template_" + name;
            foreach (Localize localize in copy.GetComponentsInChildren<Localize>(true))
            {
                Object.DestroyImmediate(localize); // the text is set here, not by the game's localization
            }

            RectTransform from = (RectTransform)source.transform;
            RectTransform to = (RectTransform)copy.transform;
            Vector2 size = from.rect.size;
            to.anchorMin = new Vector2(0.5f, 0.5f);
            to.anchorMax = new Vector2(0.5f, 0.5f);
            to.pivot = new Vector2(0.5f, 0.5f);
            to.sizeDelta = size;
            copy.SetActive(false);
            return copy;
        }

        public static void Tick()
        {
            if (_panel == null)
            {
                return;
            }

            // A new resolution can resize the bar, so the next AlignToPicture measures again.
            if (Screen.width != _alignedWidth || Screen.height != _alignedHeight)
            {
                _alignedWidth = Screen.width;
                _alignedHeight = Screen.height;
                _picture = _edge; // the picture may have changed with the screen, line up again
            }

            // This returns at once unless _picture was reset, so the measuring runs once per
            // screen size.
            AlignToPicture();
            if (Changed())
            {
                Collect();
                _unfilled = true;
            }

            // With no lines, the panel is hidden even while the bar is shown.
            bool show = Lines.Count > 0 && _bar != null && _bar.activeInHierarchy;
            if (_panel.gameObject.activeSelf != show)
            {
                _panel.gameObject.SetActive(show); // only while the game shows its own bar
            }

            if (!show || !_unfilled)
            {
                return;
            }

            _unfilled = false;

            // Rows are only added, up to the largest line count seen; surplus rows are hidden in
            // the loop below.
            while (Rows.Count < Lines.Count)
            {
                Rows.Add(NewRow());
            }

            bool rebuild = false;
            for (int i = 0; i < Rows.Count; i++)
            {
                Row row = Rows[i];
                bool used = i < Lines.Count;
                if (row.Root.activeSelf != used)
                {
                    row.Root.SetActive(used);
                    rebuild = true;
                }

                if (used && Fill(row, Lines[i]))
                {
                    // A changed text or set of keys changes the line's size, so the layout is rebuilt.
                    rebuild = true;
                }
            }

            if (rebuild)
            {
                // Forced so the panel and its lines have their new sizes right away, not only
                // after the next layout pass.
                LayoutRebuilder.ForceRebuildLayoutImmediate(_panel);
            }
        }

        /// <summary>
        /// Moves the panel so its right edge meets the right edge of the picture as actually drawn.
        /// </summary>
        private static void AlignToPicture()
        {
            if (_picture == null || _panel == null)
            {
                return;
            }

            // Lined up once per screen size; a picture without a size yet is tried again next time.
            Rect rect = _picture.rectTransform.rect;
            if (rect.width <= 0f || rect.height <= 0f)
            {
                return;
            }

            Image picture = _picture;
            // Cleared before measuring, so a picture with a size is measured once; an exception
            // below would not cause repeated attempts.
            _picture = null;

            // With preserveAspect the sprite is drawn narrower than a wider rect, placed by the
            // rect's pivot, so only the drawn part counts.
            float drawLeft = rect.xMin;
            float drawWidth = rect.width;
            // Image draws overrideSprite in place of sprite when one is set, so that is the one
            // measured.
            Sprite sprite = picture.overrideSprite != null ? picture.overrideSprite : picture.sprite;
            if (sprite != null && picture.preserveAspect && sprite.rect.height > 0f)
            {
                // Example: a 64x32 sprite has aspect 2; in a 200x50 rect it is drawn 100 wide;
                // with pivot x 0.5, drawLeft = xMin + 50 and drawWidth = 100.
                float spriteAspect = sprite.rect.width / sprite.rect.height;
                float drawn = rect.height * spriteAspect;
                if (drawn < rect.width)
                {
                    drawLeft = rect.xMin + (rect.width - drawn) * picture.rectTransform.pivot.x;
                    drawWidth = drawn;
                }
            }

            // The sprite's mesh may not reach the right edge of its rect; the empty part on the
            // right, as a fraction of the sprite's width, is taken off the drawn width.
            float margin = 0f;
            if (sprite != null && sprite.rect.width > 0f)
            {
                // float.MinValue marks no vertex found, in which case the margin stays 0.
                float right = float.MinValue;
                Vector2[] vertices;
                try
                {
                    vertices = sprite.vertices; // may throw for a sprite with a broken mesh
                }
                catch (Exception)
                {
                    vertices = new Vector2[0];
                }

                foreach (Vector2 v in vertices)
                {
                    right = Mathf.Max(right, v.x);
                }

                if (right > float.MinValue)
                {
                    // Vertices are in units from the pivot; times pixelsPerUnit plus pivot.x gives
                    // pixels from the sprite rect's left. Example: width 64, pivot 32, 100 pixels
                    // per unit, rightmost vertex 0.24 gives 56, so the margin is 1 - 56/64 =
                    // 0.125.
                    float meshRight = right * sprite.pixelsPerUnit + sprite.pivot.x; // from the mesh's own origin to the pivot
                    margin = Mathf.Clamp01(1f - meshRight / sprite.rect.width);
                }
            }

            // Example: drawLeft -50, drawWidth 100 and margin 0.125 put the edge at 37.5 in the
            // picture's local space.
            float edge = drawLeft + drawWidth * (1f - margin);
            // The edge goes through world space into the root's local space, at the picture's
            // vertical centre.
            Vector3 world = picture.rectTransform.TransformPoint(new Vector3(edge, rect.center.y, 0f));
            float localX = _root.InverseTransformPoint(world).x;
            // The panel's right edge at the picture's, measured from the root's right edge and never
            // beyond it.
            float offset = Mathf.Min(0f, localX - _root.rect.xMax);
            _panel.anchoredPosition = new Vector2(offset, 0f);
            Log.Info("Key hints aligned to the drawn mouse: rect "
                + rect.width.ToString("0.#") + " x " + rect.height.ToString("0.#")
                + ", preserve aspect " + picture.preserveAspect
                + ", sprite " + (sprite != null ? sprite.rect.width + " x " + sprite.rect.height : "none")
                + ", right margin in sprite " + (margin * 100f).ToString("0") + " %, offset from the right "
                + offset.ToString("0.#") + ".");
        }

        /// <summary>
        /// A line is a right-aligned horizontal group that sizes to its content. The label is its
        /// first child, so it stands left of the keys that Fill adds after it.
        /// </summary>
        private static Row NewRow()
        {
            GameObject root = new GameObject("line", typeof(RectTransform));
            root.transform.SetParent(_panel, false);
            HorizontalLayoutGroup stack = root.AddComponent<HorizontalLayoutGroup>();
            stack.childAlignment = TextAnchor.MiddleRight;
            stack.spacing = PartSpacing;
            stack.childControlWidth = false;
            stack.childControlHeight = false;
            stack.childForceExpandWidth = false;
            stack.childForceExpandHeight = false;
            ContentSizeFitter fit = root.AddComponent<ContentSizeFitter>();
            fit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            return new Row { Root = root, Label = NewLabel(root.transform) };
        }

        /// <summary>
        /// Clones an active label from the template. NoWrap keeps every label to one line, so
        /// GetPreferredValues measures its full width.
        /// </summary>
        private static TMP_Text NewLabel(Transform parent)
        {
            GameObject copy = Object.Instantiate(_labelTemplate, parent, false);
            copy.name = "text";
            copy.SetActive(true);
            foreach (ContentSizeFitter fit in copy.GetComponents<ContentSizeFitter>())
            {
                Object.DestroyImmediate(fit); // SetText sizes the label itself
            }

            TMP_Text text = copy.GetComponent<TMP_Text>();
            text.textWrappingMode = TextWrappingModes.NoWrap;
            return text;
        }

        /// <summary>
        /// Returns false for unchanged text, so rows that are unchanged do not trigger a layout
        /// rebuild. The width is rounded up; the height never drops below the current one. Example:
        /// preferred 87.3 x 18 with a height of 24 gives 88 x 24.
        /// </summary>
        private static bool SetText(TMP_Text label, string text)
        {
            if (label.text == text)
            {
                return false;
            }

            label.text = text;
            Vector2 preferred = label.GetPreferredValues(text);
            label.rectTransform.sizeDelta = new Vector2(Mathf.Ceil(preferred.x), Mathf.Max(label.rectTransform.sizeDelta.y, preferred.y));
            return true;
        }

        /// <summary>
        /// Returns true when the label text or the key layout changed, which tells Tick to rebuild
        /// the layout.
        /// </summary>
        private static bool Fill(Row row, Line line)
        {
            bool textChanged = SetText(row.Label, line.Text);

            // The leading "+" or "|" separates combinations from alternatives; a control character
            // separates the key names so the shape compares the whole key list.
            string shape = (line.Combination ? "+" : "|") + string.Join("\u0001", line.Keys);
            if (shape == row.Shape)
            {
                return textChanged;
            }

            row.Shape = shape;
            foreach (GameObject part in row.Parts)
            {
                // Destroy finishes only at the end of the frame; deactivating first keeps old
                // parts out of this Tick's forced layout rebuild.
                part.SetActive(false);
                Object.Destroy(part);
            }

            row.Parts.Clear();
            for (int i = 0; i < line.Keys.Length; i++)
            {
                // Only combinations get a "+" label between keys. Example: Combination with keys
                // [Ctrl, G] gives key, "+", key; alternatives sit side by side with only the
                // spacing.
                if (i > 0 && line.Combination)
                {
                    TMP_Text plus = NewLabel(row.Root.transform);
                    // Emptied first so SetText sees a change and sizes the label, whatever text
                    // the copied template held.
                    plus.text = "";
                    SetText(plus, "+");
                    row.Parts.Add(plus.gameObject);
                }

                GameObject key = Object.Instantiate(_keyTemplate, row.Root.transform, false);
                key.name = "key";
                key.SetActive(true);
                // Create checked that the source key background has a "Key" child, so every copy
                // has one too.
                Transform face = key.transform.Find("Key");
                face.GetComponent<TMP_Text>().text = line.Keys[i];
                row.Parts.Add(key);
            }

            return true;
        }

        /// <summary>
        /// Reports whether anything the hint lines depend on differs from the last snapshot.
        /// Visible and Mode repeat the conditions and branches of Collect: 1 for plant lines, 2 for
        /// precision lines, 0 for neither.
        /// </summary>
        private static bool Changed()
        {
            if (!_listening)
            {
                _listening = true;
                // Subscribed once; only the change in the counter matters, not its value.
                Localization.OnLanguageChange += () => _language++;
            }

            Player player = Player.m_localPlayer;
            bool visible = Settings.ShowKeyHints.Value && player != null && !player.IsDead() && player.InPlaceMode()
                && !Hud.IsPieceSelectionVisible() && Keys.GameHasInput(player);

            int mode = 0;
            if (visible)
            {
                Piece piece = PlayerAccess.SelectedPiece(player);
                if (piece != null && PlantGrid.IsPlantPiece(piece))
                {
                    // A plant piece that climbs, or planting switched off, gives mode 0, just as
                    // Collect adds no plant lines for it.
                    mode = Settings.PlantingEnabled.Value && !PlantGrid.Climbs(piece) ? 1 : 0;
                }
                else if (Settings.PrecisionEnabled.Value && PrecisionBuild.HoldsHammer(player))
                {
                    mode = 2;
                }
            }

            // Planned and Reason count only in mode 1, so changes in them do not recollect the
            // lines in other modes. Setting values shown in the texts are not compared one by one;
            // a change in Settings.Version is what recollects them.
            State state = new State
            {
                Visible = visible,
                Mode = mode,
                Planned = mode == 1 ? PlantGrid.PlannedCount : 0,
                Reason = mode == 1 ? PlantGrid.MainReason : null,
                Holding = CreativeMode.Holding,
                Admin = CreativeMode.IsAdmin(),
                Active = CreativeMode.Active,
                ConfigVersion = Settings.Version,
                Language = _language,
            };

            if (_hasState && state.Visible == _state.Visible && state.Mode == _state.Mode && state.Planned == _state.Planned
                && state.Reason == _state.Reason && state.Holding == _state.Holding && state.Admin == _state.Admin
                && state.Active == _state.Active && state.ConfigVersion == _state.ConfigVersion && state.Language == _state.Language)
            {
                return false;
            }

            _state = state;
            _hasState = true;
            return true;
        }

        /// <summary>
        /// Refills Lines from scratch. The guard mirrors Changed's visibility test, and an empty
        /// result hides the panel. Creative lines follow any plant or precision lines whenever
        /// Holding, whatever the mode.
        /// </summary>
        private static void Collect()
        {
            Lines.Clear();
            Player player = Player.m_localPlayer;
            if (!Settings.ShowKeyHints.Value || player == null || player.IsDead() || !player.InPlaceMode()
                || Hud.IsPieceSelectionVisible() || !Keys.GameHasInput(player))
            {
                return;
            }

            Piece piece = PlayerAccess.SelectedPiece(player);
            if (piece != null && PlantGrid.IsPlantPiece(piece))
            {
                if (Settings.PlantingEnabled.Value && !PlantGrid.Climbs(piece))
                {
                    PlantLines();
                }
            }
            else if (Settings.PrecisionEnabled.Value && PrecisionBuild.HoldsHammer(player))
            {
                PrecisionLines();
            }

            if (CreativeMode.Holding)
            {
                if (CreativeMode.IsAdmin())
                {
                    Add("$lb_creative: " + Texts.OnOff(CreativeMode.Active), Settings.CreativeKey);
                }

                Add("$lb_camera_toggle", Settings.CameraKey);
            }
        }

        private static void PlantLines()
        {
            // At least 1 is shown. Example: PlannedCount 0 shows "1".
            int planned = Mathf.Max(1, PlantGrid.PlannedCount);
            Either("$lb_rows: " + Settings.Rows.Value, Settings.MoreRowsKey, Settings.FewerRowsKey);
            Either("$lb_columns: " + Settings.Columns.Value + "  (" + planned + " $lb_plants)", Settings.MoreColumnsKey,
                Settings.FewerColumnsKey);
            Add("$lb_plant_snap: " + Texts.OnOff(Settings.SnapToPlants.Value), Settings.GridKey);
            if (Settings.BulkHarvest.Value)
            {
                // Bulk harvest is one combination line: the modifier's parts followed by the
                // game's Use key.
                List<string> keys = new List<string>(Parts(Settings.BulkHarvestModifier));
                keys.Add(Texts.T("$KEY_Use"));
                Lines.Add(new Line { Text = Texts.T("$lb_bulk_harvest"), Keys = keys.ToArray(), Combination = true });
            }

            if (!string.IsNullOrEmpty(PlantGrid.MainReason))
            {
                // A keyless line; with no keys and Combination false, Fill gives it the shape "|"
                // and no key parts.
                Lines.Add(new Line { Text = "<color=#ff7a6a>" + Texts.T(PlantGrid.MainReason) + "</color>", Keys = new string[0] });
            }
        }

        private static void PrecisionLines()
        {
            bool grid = Settings.GridActive.Value;
            Add("$lb_grid: " + Texts.OnOff(grid), Settings.GridKey);
            // With the grid off, only its toggle line is shown.
            if (!grid)
            {
                return;
            }

            Add("$lb_grid_size: " + PrecisionBuild.Metres(Settings.GridSize.Value), Settings.GridSizeKey);
            Add("$lb_rotation_step: " + PrecisionBuild.Degrees(Settings.RotationStep.Value), Settings.RotationKey);
            Add("$lb_snap_target: " + Texts.T(Settings.SnapToCellCenters.Value ? "$lb_snap_centres" : "$lb_snap_corners"),
                Settings.SnapTargetKey);
        }

        /// <summary>
        /// Each part of the shortcut gets its own key box, joined by "+" labels in Fill.
        /// </summary>
        private static void Add(string text, ConfigEntry<KeyboardShortcut> entry)
        {
            Lines.Add(new Line { Text = Texts.T(text), Keys = Parts(entry), Combination = true });
        }

        /// <summary>
        /// Each shortcut is flattened into one key box, so the two appear side by side as
        /// alternatives. Example: a shortcut of LeftShift with UpArrow becomes one box "&lt;lshift
        /// name&gt; + &lt;up name&gt;".
        /// </summary>
        private static void Either(string text, ConfigEntry<KeyboardShortcut> first, ConfigEntry<KeyboardShortcut> second)
        {
            List<string> keys = new List<string>();
            keys.Add(string.Join(" + ", Parts(first)));
            keys.Add(string.Join(" + ", Parts(second)));
            Lines.Add(new Line { Text = Texts.T(text), Keys = keys.ToArray(), Combination = false });
        }

        /// <summary>
        /// An unbound shortcut shows a single "-". Otherwise the modifiers come first and the main
        /// key last.
        /// </summary>
        private static string[] Parts(ConfigEntry<KeyboardShortcut> entry)
        {
            KeyboardShortcut shortcut = entry.Value;
            if (shortcut.MainKey == KeyCode.None)
            {
                return new[] { "-" };
            }

            List<string> parts = new List<string>();
            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                parts.Add(KeyName(modifier));
            }

            parts.Add(KeyName(shortcut.MainKey));
            return parts.ToArray();
        }

        /// <summary>
        /// Fixed names for modifiers, a few special keys and the arrows; letters A to Z use the
        /// enum name, for example KeyCode.G gives "G"; anything else comes from ZInput.
        /// </summary>
        private static string KeyName(KeyCode key)
        {
            switch (key)
            {
                case KeyCode.LeftShift:
                    return Texts.T("$button_lshift");
                case KeyCode.RightShift:
                    return Texts.T("$button_rshift");
                case KeyCode.LeftAlt:
                    return Texts.T("$button_lalt");
                case KeyCode.RightAlt:
                    return Texts.T("$button_ralt");
                case KeyCode.LeftControl:
                    return Texts.T("$button_lctrl");
                case KeyCode.RightControl:
                    return Texts.T("$button_rctrl");
                case KeyCode.Space:
                    return Texts.T("$button_space");
                case KeyCode.Return:
                    return Texts.T("$button_return");
                case KeyCode.Mouse0:
                    return Texts.T("$button_mouse0");
                case KeyCode.Mouse1:
                    return Texts.T("$button_mouse1");
                case KeyCode.Mouse2:
                    return Texts.T("$button_mouse2");
                case KeyCode.UpArrow:
                    return Texts.T("$lb_key_up");
                case KeyCode.DownArrow:
                    return Texts.T("$lb_key_down");
                case KeyCode.LeftArrow:
                    return Texts.T("$lb_key_left");
                case KeyCode.RightArrow:
                    return Texts.T("$lb_key_right");
            }

            if (key >= KeyCode.A && key <= KeyCode.Z)
            {
                return key.ToString();
            }

            return ZInput.KeyCodeToDisplayName(key);
        }

        /// <summary>
        /// One wanted hint: translated text, key captions, and whether the keys are pressed
        /// together.
        /// </summary>
        private sealed class Line
        {
            public string Text;
            public string[] Keys;
            public bool Combination;
        }

        /// <summary>
        /// The objects drawing one line. Shape is the key layout last built, so unchanged keys are
        /// not recreated.
        /// </summary>
        private sealed class Row
        {
            public GameObject Root;
            public TMP_Text Label;
            public readonly List<GameObject> Parts = new List<GameObject>();
            public string Shape;
        }

        /// <summary>
        /// Snapshot that Changed compares field by field with the previous one.
        /// </summary>
        private struct State
        {
            public bool Visible;
            public int Mode;
            public int Planned;
            public string Reason;
            public bool Holding;
            public bool Admin;
            public bool Active;
            public int ConfigVersion;
            public int Language;
        }
    }
}
