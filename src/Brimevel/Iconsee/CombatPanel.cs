/*
 * Draws a screen overlay panel in the bottom-right corner. It shows a DPS meter, a damage
 * breakdown for the latest fight by player or by damage type, and a leaderboard or fastest-kill
 * table built from stored fight records. Tick is the entry point: it toggles the open state from a
 * key and hides the canvas when the panel is not wanted. It builds the UI lazily once, routes
 * mouse input, and calls Refresh when marked dirty, when the refresh interval passes, or when
 * CombatStore.Version changes. Refresh turns the tab and sub-tab into a Mode, lets one Build
 * method fill pooled RowData through Row and SetHeader, then copies a scrolled window of those
 * rows into twelve fixed row widgets. All state is static: input handlers only change fields and
 * set _dirty, and the next Refresh draws the result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Brimevel.Iconsee
{
    // Панель боевого анализатора: DPS / Бой / Рейтинг.
    internal static class CombatPanel
    {
        /// <summary>
        /// Panel width in pixels. Rows, the tab strip and the DPS tooltip all use it, and every
        /// column layout in Cols fits inside it.
        /// </summary>
        private const float W = 300f;
        /// <summary>
        /// Number of row widgets built once in Build; when a header is present it takes the first
        /// widget, so only MaxRows - 1 data rows are visible.
        /// </summary>
        private const int MaxRows = 12;
        private const int MaxCols = 4;
        /// <summary>
        /// Seconds between periodic refreshes, compared against Time.unscaledTime in Tick.
        /// </summary>
        private const float RefreshInterval = 0.25f;

        /// <summary>
        /// Horizontal placement of one cell inside a row: left offset and width in pixels from the
        /// row's left edge, plus the text alignment.
        /// </summary>
        private struct ColDef
        {
            public float X;
            public float W;
            public TextAnchor Anchor;

            public ColDef(float x, float w, TextAnchor a)
            {
                X = x;
                W = w;
                Anchor = a;
            }
        }

        /// <summary>
        /// Content of one logical row, filled by Row or SetHeader; a null cell string is drawn as
        /// empty text by PutRow.
        /// </summary>
        private sealed class RowData
        {
            public readonly string[] C = new string[MaxCols];
            /// <summary>
            /// Non-negative values are clamped to 0..1 by PutRow and become the fill bar's width
            /// fraction.
            /// </summary>
            public float Ratio = -1f; // -1 = без полосы
            public bool Dim;
            public bool Span; // первая ячейка на всю ширину
        }

        /// <summary>
        /// Widgets for one on-screen row; Fill is a child of Bg whose right anchor is moved to draw
        /// a proportional bar.
        /// </summary>
        private sealed class RowUi
        {
            public GameObject Go;
            public Image Bg;
            public Image Fill;
            public RectTransform FillRt;
            public readonly Text[] C = new Text[MaxCols];
        }

        /// <summary>
        /// A clickable area: On runs on left click, and Base is the resting color that SetHover
        /// restores when the pointer leaves.
        /// </summary>
        private sealed class Btn
        {
            public Image Img;
            public Action On;
            public Color Base;
        }

        /// <summary>
        /// Tab order matters: Build casts the loop index to Tab and Refresh compares (int)_tab with
        /// the TabBtn index, so these must stay aligned with the tab buttons.
        /// </summary>
        private enum Tab
        {
            Dps,
            Boss,
            Rank
        }

        /// <summary>
        /// The layout actually rendered; CurrentMode derives it from the tab and that tab's
        /// sub-index.
        /// </summary>
        private enum Mode
        {
            Dps,
            BossPlayers,
            BossTypes,
            Leaderboard,
            Fastest
        }

        private static bool _open;
        private static Tab _tab = Tab.Dps;
        /// <summary>
        /// Sub-button index on the Boss tab (0 players, 1 damage types), kept apart from _subRank
        /// so each tab remembers its own choice.
        /// </summary>
        private static int _subBoss;
        private static int _subRank;
        /// <summary>
        /// Holds a boss prefab string from Bosses; Step moves it and BuildLeaderboard drops it when
        /// that prefab is no longer listed.
        /// </summary>
        private static string _bossFilter; // null = все боссы
        /// <summary>
        /// Index of the first data row shown. Handlers may push it out of range; Refresh clamps it
        /// to 0..rowCount-fit before drawing.
        /// </summary>
        private static int _scroll;
        private static float _nextRefresh;
        /// <summary>
        /// Forces a refresh on the next Tick regardless of the timer; input handlers set it so a
        /// change appears the same frame.
        /// </summary>
        private static bool _dirty = true;
        /// <summary>
        /// Last CombatStore.Version seen; a different value triggers an immediate refresh.
        /// </summary>
        private static int _lastStoreVersion = -1;
        /// <summary>
        /// Mode whose columns are applied to the row widgets. It is null until the first
        /// ApplyColumns, and Build resets it so columns are applied again; PutRow reads .Value, so
        /// it must be set before any row is drawn.
        /// </summary>
        private static Mode? _layoutMode;

        /// <summary>
        /// Last value passed to SetVisible; it is updated even while the canvas does not exist yet.
        /// </summary>
        internal static bool Visible { get; private set; }

        private static GameObject _canvasGo;
        private static RectTransform _panel;
        /// <summary>
        /// Every button made by MakeBtn, in creation order; HandleMouse hit-tests them in this
        /// order and takes the first match.
        /// </summary>
        private static readonly List<Btn> Btns = new List<Btn>();
        private static Btn _hover;
        private static readonly Btn[] TabBtn = new Btn[3];
        private static readonly Btn[] SubBtn = new Btn[2];
        private static readonly Text[] TabTx = new Text[3];
        private static readonly Text[] SubTx = new Text[2];
        private static Btn _prevBtn, _nextBtn, _resetBtn, _upBtn, _downBtn;
        private static Text _selLabel;
        private static GameObject _selLabelGo;
        private static Text _note, _resetTx;
        /// <summary>
        /// Language code the static labels were last written in; RelabelStatic compares it with
        /// Loc.Current.
        /// </summary>
        private static string _langShown;

        private static readonly RowUi[] Ui = new RowUi[MaxRows];
        /// <summary>
        /// Count of Rows entries filled during the current refresh; entries past it are leftovers
        /// from earlier refreshes.
        /// </summary>
        private static int _rowCount;
        /// <summary>
        /// Set by SetHeader; when true, Ui[0] shows Header and data rows start at Ui[1].
        /// </summary>
        private static bool _hasHeader;
        private static readonly List<RowData> Rows = new List<RowData>();
        private static readonly RowData Header = new RowData();
        /// <summary>
        /// Reused list of live fights followed by archived ones, rebuilt by CollectFights.
        /// </summary>
        private static readonly List<FightRecord> Fights = new List<FightRecord>();
        /// <summary>
        /// Boss prefab list that the leaderboard filter steps through, refilled by CollectBosses.
        /// </summary>
        private static readonly List<string> Bosses = new List<string>();
        private static readonly System.Text.StringBuilder Sb = new System.Text.StringBuilder();

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static readonly Color Plate = new Color(0f, 0f, 0f, 0.6f);
        /// <summary>
        /// Background for the selected tab and sub-button; other buttons use Plate.
        /// </summary>
        private static readonly Color PlateSel = new Color(0.5f, 0.36f, 0.06f, 0.85f);
        private static readonly Color FillRed = new Color(0.85f, 0.15f, 0.15f, 0.8f);
        private static readonly Color White = new Color(1f, 1f, 1f, 0.95f);
        private static readonly Color Dim = new Color(0.78f, 0.72f, 0.5f, 0.9f);

        /// <summary>
        /// Toggle handling runs before the visibility check, so the key can open a panel that is
        /// currently hidden.
        /// </summary>
        internal static void Tick()
        {
            // With the feature disabled the panel is hidden and the toggle key is not even read.
            if (!Plugin.CombatEnabled.Value)
            {
                SetVisible(false);
                return;
            }

            HandleToggle();
            // Shown only when opened, a local player exists, HudMarkers.Ctx is set, and this is
            // not a dedicated server; a missing ZNet counts as not dedicated.
            bool want = _open && Player.m_localPlayer != null && HudMarkers.Ctx != null &&
                        (ZNet.instance == null || !ZNet.instance.IsDedicated());
            if (!want)
            {
                SetVisible(false);
                return;
            }

            // Built on first show. Unity's overloaded == also treats a destroyed canvas as null,
            // so Build would run again in that case.
            if (_canvasGo == null)
                Build();
            SetVisible(true);

            // Without CombatCursor.Active the hover tint and tooltip are cleared, so they do not
            // stay stuck from the last cursor position.
            if (CombatCursor.Active)
                HandleMouse();
            else
            {
                if (_hover != null)
                    SetHover(null);
                HideDpsTip();
            }

            // Unscaled time keeps the periodic refresh running even when the game's time scale is
            // zero.
            float now = Time.unscaledTime;
            if (_dirty || now >= _nextRefresh || _lastStoreVersion != CombatStore.Version)
            {
                _dirty = false;
                _nextRefresh = now + RefreshInterval;
                _lastStoreVersion = CombatStore.Version;
                Refresh();
            }
        }

        // --- ввод ---

        private static void HandleToggle()
        {
            // Either the configured shortcut or, if set, a gamepad key read through
            // Input.GetKeyDown toggles the panel.
            bool pressed = Plugin.CombatToggleKey.Value.IsDown();
            KeyCode gk = Plugin.CombatGamepadKey.Value;
            // Кнопка геймпада читается напрямую
            if (!pressed && gk != KeyCode.None && Input.GetKeyDown(gk))
                pressed = true;
            // A press is ignored while CombatCursor.Typing() reports true.
            if (!pressed || CombatCursor.Typing())
                return;
            _open = !_open;
            _dirty = true;
        }

        /// <summary>
        /// SetActive is called only on an actual change; Visible is updated every call.
        /// </summary>
        private static void SetVisible(bool v)
        {
            if (_canvasGo != null && _canvasGo.activeSelf != v)
                _canvasGo.SetActive(v);
            Visible = v;
        }

        /// <summary>
        /// Hit tests use screen coordinates with a null camera, which matches the overlay canvas
        /// made in Build.
        /// </summary>
        private static void HandleMouse()
        {
            Vector2 m = Input.mousePosition;
            Btn over = null;
            for (int i = 0; i < Btns.Count; i++)
            {
                Btn b = Btns[i];
                // Inactive buttons, such as hidden sub-tabs or step arrows, are skipped, so they
                // cannot be hovered or clicked.
                if (b.Img.gameObject.activeInHierarchy &&
                    RectTransformUtility.RectangleContainsScreenPoint(b.Img.rectTransform, m, null))
                {
                    over = b;
                    break;
                }
            }

            if (!ReferenceEquals(over, _hover))
                SetHover(over);
            UpdateDpsTip(m);

            // The handler only changes state; because Tick checks _dirty after HandleMouse, the
            // result is drawn in the same Tick.
            if (over != null && Input.GetMouseButtonDown(0))
            {
                over.On();
                _dirty = true;
            }

            // Each wheel event moves exactly one row whatever its magnitude: positive (wheel up)
            // scrolls back, negative scrolls forward, and only while the pointer is over the
            // panel.
            float scroll = Input.mouseScrollDelta.y;
            if (scroll != 0f && RectTransformUtility.RectangleContainsScreenPoint(_panel, m, null))
            {
                _scroll += scroll > 0f ? -1 : 1;
                _dirty = true;
            }
        }

        // --- подсказка DPS ---

        private static GameObject _tipGo;
        /// <summary>
        /// Tooltip widgets are created on first need under the same canvas and then reused.
        /// </summary>
        private static RectTransform _tipRt;
        private static Text _tipText;

        private static void HideDpsTip()
        {
            if (_tipGo != null && _tipGo.activeSelf)
                _tipGo.SetActive(false);
        }

        /// <summary>
        /// Shows the localized help text for the DPS row under the pointer, or hides the tooltip
        /// when no DPS row is hovered.
        /// </summary>
        private static void UpdateDpsTip(Vector2 mouse)
        {
            string key = null;
            // Only in the DPS layout. BuildDps adds current, max and total in that order with no
            // header, so Ui[0..2] line up with these three keys.
            if (_tab == Tab.Dps && _layoutMode == Mode.Dps)
            {
                string[] keys = {"combat.tip.current", "combat.tip.max", "combat.tip.total"};
                for (int i = 0; i < keys.Length && i < Ui.Length; i++)
                {
                    RowUi u = Ui[i];
                    if (u == null || u.Go == null || !u.Go.activeInHierarchy)
                        continue;
                    if (RectTransformUtility.RectangleContainsScreenPoint(u.Go.transform as RectTransform, mouse, null))
                    {
                        key = keys[i];
                        break;
                    }
                }
            }

            if (key == null)
            {
                HideDpsTip();
                return;
            }

            if (_tipGo == null)
            {
                // Raycasts are disabled on the tooltip background and text.
                Image bg = UiUtil.MakeImage(_canvasGo.transform, "DpsTip", new Color(0f, 0f, 0f, 0.92f));
                bg.raycastTarget = false;
                _tipGo = bg.gameObject;
                _tipRt = bg.rectTransform;
                // Anchored at the canvas's bottom-left with a bottom-right pivot, so
                // anchoredPosition is in screen pixels and the tip extends left and up from the
                // cursor.
                _tipRt.anchorMin = _tipRt.anchorMax = Vector2.zero;
                _tipRt.pivot = new Vector2(1f, 0f);
                _tipText = UiUtil.MakeText(_tipRt, "Text", "", 11, TextAnchor.MiddleLeft, Color.white);
                _tipText.raycastTarget = false;
                RectTransform tr = _tipText.rectTransform;
                tr.anchorMin = Vector2.zero;
                tr.anchorMax = Vector2.one;
                tr.offsetMin = new Vector2(8f, 4f);
                tr.offsetMax = new Vector2(-8f, -4f);
            }

            string content = Loc.T(key);
            if (_tipText.text != content) _tipText.text = content;
            // Height follows the newline count: three lines give 14*3+10 = 52 pixels.
            int lines = 1;
            for (int i = 0; i < content.Length; i++)
                if (content[i] == '\n')
                    lines++;

            // Scaled like the panel and offset 14 pixels left and 8 up from the cursor;
            // SetAsLastSibling keeps it drawn above the panel.
            float s = Plugin.CombatPanelScale.Value;
            _tipRt.sizeDelta = new Vector2(W, 14f * lines + 10f);
            _tipRt.localScale = Vector3.one * s;
            _tipRt.anchoredPosition = mouse + new Vector2(-14f, 8f);
            _tipRt.SetAsLastSibling();
            if (!_tipGo.activeSelf)
                _tipGo.SetActive(true);
        }

        /// <summary>
        /// Restores the previous button's base color, then tints the new one 18% toward white.
        /// </summary>
        private static void SetHover(Btn b)
        {
            if (_hover != null)
                _hover.Img.color = _hover.Base;
            _hover = b;
            if (b != null)
                b.Img.color = Color.Lerp(b.Base, Color.white, 0.18f);
        }

        // --- построение (ленивое, один раз) ---

        private static void Build()
        {
            // отдельный корень для панели анализатора
            _canvasGo = new GameObject("Icons_CombatAnalyzer");
            // Creates the whole widget tree once. DontDestroyOnLoad keeps the canvas across scene
            // loads.
            UnityEngine.Object.DontDestroyOnLoad(_canvasGo);
            Canvas canvas = _canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 12;
            CanvasScaler scaler = _canvasGo.AddComponent<CanvasScaler>();
            // Constant pixel size at factor 1 makes all offsets raw pixels; user scaling is
            // applied later through the panel's localScale.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
            scaler.scaleFactor = 1f;

            // панель внизу справа
            GameObject pgo = new GameObject("Panel", typeof(RectTransform));
            // Anchored and pivoted at the bottom-right, so when Refresh changes sizeDelta the
            // panel grows upward and leftward from its corner.
            pgo.transform.SetParent(_canvasGo.transform, false);
            _panel = (RectTransform) pgo.transform;
            _panel.anchorMin = new Vector2(1f, 0f);
            _panel.anchorMax = new Vector2(1f, 0f);
            _panel.pivot = new Vector2(1f, 0f);
            // The initial size is only a placeholder; Refresh sets the real height each time.
            _panel.anchoredPosition = new Vector2(-14f, BottomMargin());
            _panel.sizeDelta = new Vector2(W, 100f);

            // Clearing the list and the hover reference keeps a rebuild from holding on to old
            // buttons.
            Btns.Clear();
            _hover = null;

            // Tab buttons are 98 wide at 101-pixel steps (0, 101, 202), so the last one ends
            // exactly at W; TopLeft overrides the position passed to MakeBtn.
            string[] tabKeys = {"combat.tab.dps", "combat.tab.boss", "combat.tab.rank"};
            for (int i = 0; i < 3; i++)
            {
                // The tab is copied into a per-iteration local so each lambda selects its own tab
                // rather than the loop's final value.
                Tab t = (Tab) i;
                TabBtn[i] = MakeBtn(
                    _panel, Loc.T(tabKeys[i]), 0f, 0f, 98f, 18f, 11, () =>
                    {
                        _tab = t;
                        _scroll = 0;
                    }, out TabTx[i]);
                UiUtil.TopLeft(TabBtn[i].Img.rectTransform, i * 101f, 0f, 98f, 18f);
            }

            // Two sub-buttons, 148 wide at x 0 and 152, share the second strip; idx is copied for
            // the same closure reason as the tabs.
            for (int i = 0; i < 2; i++)
            {
                int idx = i;
                SubBtn[i] = MakeBtn(_panel, "", 0f, 21f, 148f, 16f, 10, () => SetSub(idx), out SubTx[i]);
                UiUtil.TopLeft(SubBtn[i].Img.rectTransform, i * 152f, 21f, 148f, 16f);
            }

            // The step arrows sit at both ends of the selection strip, with the label background
            // filling the 256 pixels between them.
            _prevBtn = MakeBtn(_panel, "<", 0f, 40f, 20f, 16f, 11, () => Step(-1), out _);
            _nextBtn = MakeBtn(_panel, ">", 280f, 40f, 20f, 16f, 11, () => Step(1), out _);
            Image selBg = UiUtil.MakeImage(_panel, "SelBg", Plate);
            _selLabelGo = selBg.gameObject;
            UiUtil.TopLeft(selBg.rectTransform, 22f, 40f, 256f, 16f);
            _selLabel = UiUtil.MakeText(selBg.transform, "SelLabel", "", 10, TextAnchor.MiddleCenter, UiUtil.ValheimYellow);
            UiUtil.AddOutline(_selLabel);
            UiUtil.Stretch(_selLabel.rectTransform, 0f);

            // All twelve rows are created now with four text cells each; ApplyColumns and Refresh
            // position them later.
            for (int r = 0; r < MaxRows; r++)
            {
                RowUi ui = new RowUi();
                ui.Go = new GameObject("Row" + r, typeof(RectTransform));
                ui.Go.transform.SetParent(_panel, false);
                ui.Bg = UiUtil.MakeImage(ui.Go.transform, "Bg", Plate);
                UiUtil.Stretch(ui.Bg.rectTransform, 0f);
                // The fill starts stretched over the whole background; PutRow narrows it by moving
                // anchorMax.x.
                ui.Fill = UiUtil.MakeImage(ui.Bg.transform, "Fill", FillRed);
                ui.FillRt = ui.Fill.rectTransform;
                ui.FillRt.anchorMin = new Vector2(0f, 0f);
                ui.FillRt.anchorMax = new Vector2(1f, 1f);
                ui.FillRt.offsetMin = Vector2.zero;
                ui.FillRt.offsetMax = Vector2.zero;
                for (int c = 0; c < MaxCols; c++)
                {
                    ui.C[c] = UiUtil.MakeText(
                        ui.Go.transform, "C" + c, "", 11, TextAnchor.MiddleLeft, UiUtil.ValheimYellow);
                    UiUtil.AddOutline(ui.C[c]);
                }

                Ui[r] = ui;
            }

            _note = UiUtil.MakeText(_panel, "Note", Loc.T("combat.note"), 9, TextAnchor.MiddleLeft, Dim);
            UiUtil.AddOutline(_note);
            // The reset button clears the DPS meter; it is shown only in the DPS layout.
            _resetBtn = MakeBtn(
                _panel, Loc.T("combat.reset"), 0f, 0f, 56f, 14f, 10, () => CombatCollector.Meter.Reset(),
                out _resetTx);
            // The arrows change _scroll without bounds; Refresh clamps it.
            _upBtn = MakeBtn(_panel, "^", 0f, 0f, 26f, 14f, 10, () => _scroll -= 1, out _);
            _downBtn = MakeBtn(_panel, "v", 0f, 0f, 26f, 14f, 10, () => _scroll += 1, out _);

            // Recording the language avoids an immediate relabel, and a null layout forces
            // ApplyColumns on the first Refresh.
            _langShown = Loc.Current;
            _layoutMode = null;
            _dirty = true;
        }

        /// <summary>
        /// Rewrites labels that are set only once in Build, and only when Loc.Current differs from
        /// the language last shown. Sub-button and selection texts are not handled here because
        /// Refresh rewrites them every time.
        /// </summary>
        private static void RelabelStatic()
        {
            string lang = Loc.Current;
            if (lang == _langShown)
                return;
            _langShown = lang;
            string[] tabKeys = {"combat.tab.dps", "combat.tab.boss", "combat.tab.rank"};
            for (int i = 0; i < 3; i++)
                if (TabTx[i] != null)
                    TabTx[i].text = Loc.T(tabKeys[i]);
            if (_note != null)
                _note.text = Loc.T("combat.note");
            if (_resetTx != null)
                _resetTx.text = Loc.T("combat.reset");
            if (_tipText != null)
                _tipText.text = "";
            _dirty = true;
        }

        /// <summary>
        /// Creates a Plate-colored image with a centered, outlined label stretched over it, places
        /// it with UiUtil.TopLeft, registers it in Btns for hit testing, and returns the label
        /// through text.
        /// </summary>
        private static Btn MakeBtn(Transform parent, string label, float x, float y, float w, float h, int size,
            Action on, out Text text)
        {
            Image img = UiUtil.MakeImage(parent, "Btn", Plate);
            UiUtil.TopLeft(img.rectTransform, x, y, w, h);
            text = UiUtil.MakeText(img.transform, "Label", label, size, TextAnchor.MiddleCenter, UiUtil.ValheimYellow);
            UiUtil.AddOutline(text);
            UiUtil.Stretch(text.rectTransform, 0f);
            Btn b = new Btn {Img = img, On = on, Base = Plate};
            Btns.Add(b);
            return b;
        }

        /// <summary>
        /// If the button is currently hovered, the new base is shown with the hover tint so a
        /// selection change does not drop the highlight.
        /// </summary>
        private static void SetBase(Btn b, Color c)
        {
            b.Base = c;
            b.Img.color = ReferenceEquals(b, _hover) ? Color.Lerp(c, Color.white, 0.18f) : c;
        }

        /// <summary>
        /// Changes only the active tab's sub-index; the DPS tab has none because its sub-buttons
        /// are hidden.
        /// </summary>
        private static void SetSub(int idx)
        {
            if (_tab == Tab.Boss) _subBoss = idx;
            else if (_tab == Tab.Rank) _subRank = idx;
            _scroll = 0;
        }

        /// <summary>
        /// Steps the leaderboard's boss filter without wrapping. With Bosses [A, B, C], a null
        /// filter (index -1) steps to A, C stays at C, and A stepping back returns to all bosses. A
        /// filter not in the list gives index -1, so the next step goes to the first boss. Other
        /// modes only reset the scroll.
        /// </summary>
        private static void Step(int dir)
        {
            if (_tab != Tab.Rank || _subRank != 0)
            {
                _scroll = 0;
                return;
            }

            CollectBosses();
            int i = _bossFilter == null ? -1 : Bosses.IndexOf(_bossFilter);
            i += dir; // -1 = «все боссы»
            if (i < -1) i = -1;
            if (i >= Bosses.Count) i = Bosses.Count - 1;
            _bossFilter = i < 0 ? null : Bosses[i];
            _scroll = 0;
        }

        /// <summary>
        /// Column layouts per mode, all fitting within the 300-pixel width. The default branch is
        /// the fastest-kill table: boss, time, date and group.
        /// </summary>
        private static ColDef[] Cols(Mode m)
        {
            switch (m)
            {
                case Mode.Dps:
                    return new[] {new ColDef(6f, 150f, TextAnchor.MiddleLeft), new ColDef(160f, 134f, TextAnchor.MiddleRight)};
                case Mode.BossPlayers:
                case Mode.BossTypes:
                    return new[]
                    {
                        new ColDef(4f, 140f, TextAnchor.MiddleLeft),
                        new ColDef(146f, 90f, TextAnchor.MiddleRight),
                        new ColDef(238f, 58f, TextAnchor.MiddleRight)
                    };
                case Mode.Leaderboard:
                    return new[]
                    {
                        new ColDef(2f, 22f, TextAnchor.MiddleCenter),
                        new ColDef(28f, 160f, TextAnchor.MiddleLeft),
                        new ColDef(190f, 52f, TextAnchor.MiddleRight),
                        new ColDef(244f, 52f, TextAnchor.MiddleRight)
                    };
                default:
                    return new[]
                    {
                        new ColDef(4f, 100f, TextAnchor.MiddleLeft),
                        new ColDef(104f, 56f, TextAnchor.MiddleRight),
                        new ColDef(162f, 68f, TextAnchor.MiddleRight),
                        new ColDef(232f, 64f, TextAnchor.MiddleRight)
                    };
            }
        }

        /// <summary>
        /// Cells beyond the layout's column count are hidden. The DPS layout uses 22-pixel rows
        /// with a 12-point label and 14-point values; the others use 15-pixel rows at 11 points.
        /// </summary>
        private static void ApplyColumns(Mode m)
        {
            ColDef[] cols = Cols(m);
            bool big = m == Mode.Dps;
            float rowH = big ? 22f : 15f;
            for (int r = 0; r < MaxRows; r++)
            {
                for (int c = 0; c < MaxCols; c++)
                {
                    Text t = Ui[r].C[c];
                    if (c >= cols.Length)
                    {
                        t.gameObject.SetActive(false);
                        continue;
                    }

                    t.gameObject.SetActive(true);
                    UiUtil.TopLeft(t.rectTransform, cols[c].X, 0f, cols[c].W, rowH);
                    t.alignment = cols[c].Anchor;
                    t.fontSize = big ? (c == 0 ? 12 : 14) : 11;
                }
            }

            _layoutMode = m;
        }

        // --- рендер ---

        private static Mode CurrentMode()
        {
            // Boss sub-index 0 gives players and 1 gives types; Rank sub-index 0 gives the
            // leaderboard and 1 the fastest kills.
            if (_tab == Tab.Dps) return Mode.Dps;
            if (_tab == Tab.Boss) return _subBoss == 0 ? Mode.BossPlayers : Mode.BossTypes;
            return _subRank == 0 ? Mode.Leaderboard : Mode.Fastest;
        }

        /// <summary>Нижний отступ панели с учётом высоты экрана.</summary>
        private static float BottomMargin()
        {
            // 64 pixels at 1080 lines, scaled with screen height but never below 0.75: 720 lines
            // gives 48, 2160 gives 128.
            return 64f * Mathf.Max(0.75f, Screen.height / 1080f);
        }

        /// <summary>
        /// Rebuilds the row content for the current mode and lays out every visible widget. It
        /// returns early before Build has run.
        /// </summary>
        private static void Refresh()
        {
            if (_panel == null)
                return;
            // Labels are refreshed before the Build methods run, so this pass already uses the
            // current language.
            RelabelStatic();
            // масштаб и сдвиг задаём каждый раз
            _panel.localScale = Vector3.one * Plugin.CombatPanelScale.Value;
            _panel.anchoredPosition = new Vector2(-14f, BottomMargin());

            Mode mode = CurrentMode();
            // A mode change re-applies column positions and returns to the top of the list.
            if (_layoutMode != mode)
            {
                ApplyColumns(mode);
                _scroll = 0;
            }

            // The counters are reset so the Build methods refill pooled rows from index zero.
            _rowCount = 0;
            _hasHeader = false;
            // A non-null status makes a selection line appear under the tabs; BuildDps and
            // BuildFastest leave it null.
            string status = null;
            switch (mode)
            {
                case Mode.Dps:
                    BuildDps();
                    break;
                case Mode.BossPlayers:
                    status = BuildBoss(false);
                    break;
                case Mode.BossTypes:
                    status = BuildBoss(true);
                    break;
                case Mode.Leaderboard:
                    status = BuildLeaderboard();
                    break;
                default:
                    BuildFastest();
                    break;
            }

            for (int i = 0; i < 3; i++)
                SetBase(TabBtn[i], (int) _tab == i ? PlateSel : Plate);

            bool sub = _tab != Tab.Dps;
            for (int i = 0; i < 2; i++)
                SubBtn[i].Img.gameObject.SetActive(sub);
            if (sub)
            {
                bool boss = _tab == Tab.Boss;
                SetText(SubTx[0], Loc.T(boss ? "combat.sub.players" : "combat.sub.leader"));
                SetText(SubTx[1], Loc.T(boss ? "combat.sub.types" : "combat.sub.fast"));
                int cur = boss ? _subBoss : _subRank;
                SetBase(SubBtn[0], cur == 0 ? PlateSel : Plate);
                SetBase(SubBtn[1], cur == 1 ? PlateSel : Plate);
            }

            // Step arrows appear only when there is a status on the Rank tab, which means only on
            // the leaderboard.
            bool showSel = status != null;
            bool showStep = showSel && _tab == Tab.Rank;
            _prevBtn.Img.gameObject.SetActive(showStep);
            _nextBtn.Img.gameObject.SetActive(showStep);
            _selLabelGo.SetActive(showSel);
            if (showSel)
                SetText(_selLabel, status);

            // Vertical stacking starts below the tab strip at 21, with 19 more for each of the
            // sub-buttons and the selection line. The leaderboard starts its rows at 21+19+19 =
            // 59.
            float y = 21f;
            if (sub) y += 19f;
            if (showSel) y += 19f;

            bool barMode = mode == Mode.Dps;
            float contentRowH = barMode ? 22f : 15f;
            float pitch = barMode ? 24f : 16f;
            // With a header and 20 data rows, fit is 11 and scrolling is limited to 0..9.
            int fit = _hasHeader ? MaxRows - 1 : MaxRows;
            int maxScroll = Math.Max(0, _rowCount - fit);
            if (_scroll > maxScroll) _scroll = maxScroll;
            if (_scroll < 0) _scroll = 0;

            int cols = Cols(mode).Length;
            int shown = 0;
            // Ui[0] shows the header when there is one; otherwise widget r shows data row scroll +
            // r, minus one when a header is present. With scroll 3 and a header, Ui[1] shows
            // Rows[3].
            for (int r = 0; r < MaxRows; r++)
            {
                RowData data = null;
                if (_hasHeader && r == 0)
                    data = Header;
                else
                {
                    int idx = _scroll + r - (_hasHeader ? 1 : 0);
                    if (idx >= 0 && idx < _rowCount)
                        data = Rows[idx];
                }

                RowUi u = Ui[r];
                if (data == null)
                {
                    if (u.Go.activeSelf)
                        u.Go.SetActive(false);
                    continue;
                }

                if (!u.Go.activeSelf)
                    u.Go.SetActive(true);
                // Rows are placed by the shown count, so they stay packed; the pitch leaves a
                // 2-pixel gap between rows.
                UiUtil.TopLeft(u.Go.transform as RectTransform, 0f, y + shown * pitch, W, contentRowH);
                PutRow(u, data, cols, contentRowH, ReferenceEquals(data, Header));
                shown++;
            }

            // The footer sits 2 pixels below the last row, and the panel's height ends at the
            // bottom of the 14-pixel footer.
            float botY = y + shown * pitch + 2f;
            UiUtil.TopLeft(_note.rectTransform, 2f, botY, 190f, 14f);
            // Reset and the scroll arrows share the footer's right end; the mode decides which of
            // them is active.
            _resetBtn.Img.gameObject.SetActive(barMode);
            _upBtn.Img.gameObject.SetActive(!barMode);
            _downBtn.Img.gameObject.SetActive(!barMode);
            UiUtil.TopLeft(_resetBtn.Img.rectTransform, 244f, botY, 56f, 14f);
            UiUtil.TopLeft(_upBtn.Img.rectTransform, 244f, botY, 26f, 14f);
            UiUtil.TopLeft(_downBtn.Img.rectTransform, 272f, botY, 26f, 14f);
            _panel.sizeDelta = new Vector2(W, botY + 14f);
        }

        /// <summary>
        /// Applies one RowData to a widget: shows or hides the bar, writes the visible cells,
        /// colors them, and adjusts the first cell's width.
        /// </summary>
        private static void PutRow(RowUi ui, RowData d, int cols, float rowH, bool header)
        {
            bool bar = d.Ratio >= 0f;
            if (ui.Fill.gameObject.activeSelf != bar)
                ui.Fill.gameObject.SetActive(bar);
            if (bar)
                ui.FillRt.anchorMax = new Vector2(Mathf.Clamp01(d.Ratio), 1f);

            // Uses _layoutMode, which Refresh has already set through ApplyColumns before any row
            // is drawn.
            ColDef[] layout = Cols(_layoutMode.Value);
            for (int c = 0; c < cols && c < MaxCols; c++)
            {
                Text t = ui.C[c];
                SetText(t, d.C[c] ?? "");
                // The first column is yellow and the others white; header and dimmed rows use the
                // dim color in every column.
                Color col = c == 0 ? UiUtil.ValheimYellow : White;
                if (header)
                    col = Dim;
                else if (d.Dim)
                    col = Dim;
                if (t.color != col)
                    t.color = col;
            }

            // строка на всю ширину: всё в первой ячейке
            RectTransform c0 = ui.C[0].rectTransform;
            // A span row widens cell 0 and blanks the rest. Restoring the layout width otherwise
            // means a reused widget does not keep the wide cell; the half-pixel tolerance avoids
            // needless sizeDelta writes.
            float w0 = d.Span ? 292f : layout[0].W;
            if (Mathf.Abs(c0.sizeDelta.x - w0) > 0.5f)
                c0.sizeDelta = new Vector2(w0, c0.sizeDelta.y);
            if (d.Span)
                for (int c = 1; c < MaxCols; c++)
                    SetText(ui.C[c], "");
        }

        /// <summary>
        /// Writes only when the string differs.
        /// </summary>
        private static void SetText(Text t, string s)
        {
            if (t.text != s) t.text = s;
        }

        /// <summary>
        /// Optional cells default to null and are drawn empty; ratio -1 means no bar.
        /// </summary>
        private static RowData Row(string c0, string c1 = null, string c2 = null, string c3 = null,
            float ratio = -1f, bool dim = false, bool span = false)
        {
            // RowData objects are pooled and never removed; _rowCount counts the ones in use this
            // refresh, and entries beyond it hold stale data that is never read.
            if (_rowCount >= Rows.Count)
                Rows.Add(new RowData());
            RowData d = Rows[_rowCount++];
            d.C[0] = c0;
            d.C[1] = c1;
            d.C[2] = c2;
            d.C[3] = c3;
            d.Ratio = ratio;
            d.Dim = dim;
            d.Span = span;
            return d;
        }

        /// <summary>
        /// The header is a separate object outside Rows, so it never counts toward _rowCount or
        /// scrolling.
        /// </summary>
        private static void SetHeader(string c0, string c1 = null, string c2 = null, string c3 = null)
        {
            // The header is always dimmed, with no bar and no spanning.
            _hasHeader = true;
            Header.C[0] = c0;
            Header.C[1] = c1;
            Header.C[2] = c2;
            Header.C[3] = c3;
            Header.Ratio = -1f;
            Header.Dim = true;
            Header.Span = false;
        }

        /// <summary>
        /// Always exactly three rows in this fixed order, which UpdateDpsTip relies on. The current
        /// value is measured against the scaled Time.time.
        /// </summary>
        private static void BuildDps()
        {
            DpsMeter m = CombatCollector.Meter;
            Row(Loc.T("combat.dps.current"), Num1(m.Current(Time.time)));
            Row(Loc.T("combat.dps.max"), Num1(m.MaxDps));
            Row(Loc.T("combat.dps.total"), Num0(m.Total));
        }

        // живые бои, затем сохранённый архив
        private static void CollectFights()
        {
            // Live fights are sorted newest EndTime first. Archived records are appended and
            // sorted only within their own range, by FinishedUtc descending with ties broken by
            // ordinal Key, so live fights always come before archived ones.
            Fights.Clear();
            foreach (KeyValuePair<string, FightRecord> kv in CombatSync.Live)
                Fights.Add(kv.Value);
            Fights.Sort((a, b) => b.EndTime.CompareTo(a.EndTime));
            int live = Fights.Count;
            IList<FightRecord> stored = CombatStore.All;
            for (int i = 0; i < stored.Count; i++)
                Fights.Add(stored[i]);
            Fights.Sort(live, Fights.Count - live, Comparer<FightRecord>.Create((a, b) =>
            {
                int c = b.FinishedUtc.CompareTo(a.FinishedUtc);
                return c != 0 ? c : string.CompareOrdinal(a.Key, b.Key);
            }));
        }

        /// <summary>
        /// Shows only Fights[0], the newest live fight if any, otherwise the newest archived one.
        /// It returns that fight's label for the selection line; with no fights it returns the
        /// "none" text so the line still appears.
        /// </summary>
        private static string BuildBoss(bool types)
        {
            CollectFights();
            if (Fights.Count == 0)
            {
                Row(Loc.T("combat.none"), dim: true);
                return Loc.T("combat.none");
            }

            FightRecord f = Fights[0];
            if (!types)
            {
                SetHeader(Loc.T("combat.col.player"), Loc.T("combat.col.damage"), "%");
                double total = f.GroupDamage;
                // A copy is sorted so f.Players keeps its order: damage descending, ties by
                // ascending Id. Bars are relative to the top player and percentages to
                // GroupDamage. With GroupDamage 1000 and players at 600 and 300, the rows read
                // 60.0% with a full bar and 30.0% with a half bar.
                List<FightPlayer> pl = new List<FightPlayer>(f.Players);
                pl.Sort((a, b) =>
                {
                    int c = b.Damage.CompareTo(a.Damage);
                    return c != 0 ? c : a.Id.CompareTo(b.Id);
                });
                double max = pl.Count > 0 ? pl[0].Damage : 0d;
                for (int i = 0; i < pl.Count; i++)
                {
                    double pct = total > 0d ? pl[i].Damage / total * 100d : 0d;
                    Row(Trunc(pl[i].Name, 20), Num0(pl[i].Damage), Num1(pct) + "%",
                        ratio: max > 0d ? (float) (pl[i].Damage / max) : 0f);
                }

                // Unknown damage gets its own dimmed row with a dash instead of a percentage; the
                // small threshold ignores floating-point residue.
                if (f.UnknownDamage > 0.0001)
                    Row(Loc.T("combat.unknown"), Num0(f.UnknownDamage), "—", dim: true);
            }
            else
            {
                SetHeader(Loc.T("combat.col.type"), Loc.T("combat.col.damage"), "%");
                double total = f.TypesTotal;
                // Collects the damage-type indices with non-zero damage and sorts them by damage
                // descending; each index also chooses the type's localized label.
                List<int> idx = new List<int>();
                for (int i = 0; i < f.Types.Length; i++)
                    if (f.Types[i] > 0.0001)
                        idx.Add(i);
                idx.Sort((a, b) => f.Types[b].CompareTo(f.Types[a]));
                double max = idx.Count > 0 ? f.Types[idx[0]] : 0d;
                for (int i = 0; i < idx.Count; i++)
                {
                    double v = f.Types[idx[i]];
                    Row(Loc.T(CombatTypes.LocKey(idx[i])), Num0(v),
                        Num1(total > 0d ? v / total * 100d : 0d) + "%",
                        ratio: max > 0d ? (float) (v / max) : 0f);
                }
            }

            // Adds a "none" row when the fight has no rows to show.
            if (_rowCount == 0)
                Row(Loc.T("combat.none"), dim: true);
            return FightLabel(f);
        }

        /// <summary>
        /// Builds "[live] Name date duration" with the live tag only for unfinished fights and the
        /// date only for finished ones. A live fight's duration is the server time minus its start
        /// when ZNet exists, otherwise the stored Duration.
        /// </summary>
        private static string FightLabel(FightRecord f)
        {
            Sb.Length = 0;
            if (!f.Finished)
                Sb.Append('[').Append(Loc.T("combat.live")).Append("] ");
            Sb.Append(Trunc(BossName(f), 14)).Append(' ');
            if (f.Finished)
                Sb.Append(DateText(f.FinishedUtc, true)).Append(' ');
            double dur = f.Duration;
            if (!f.Finished && ZNet.instance != null)
                dur = ZNet.instance.GetTimeSeconds() - f.StartTime;
            Sb.Append(TimeText(dur));
            return Sb.ToString();
        }

        /// <summary>
        /// The boss list comes only from stored records, so a boss seen only in live fights cannot
        /// be chosen as a filter.
        /// </summary>
        private static void CollectBosses()
        {
            Bosses.Clear();
            Bosses.AddRange(CombatRules.BossTypes(CombatStore.All));
        }

        /// <summary>
        /// Drops a filter whose boss is no longer in the list, then shows entries with bars
        /// relative to the first entry's points. The selection line shows the filtered boss's name,
        /// or the all-bosses text.
        /// </summary>
        private static string BuildLeaderboard()
        {
            CollectBosses();
            if (_bossFilter != null && !Bosses.Contains(_bossFilter))
                _bossFilter = null;
            SetHeader(Loc.T("combat.col.place"), Loc.T("combat.col.player"),
                Loc.T("combat.col.points"), Loc.T("combat.col.fights"));
            List<LeaderEntry> rows = CombatRules.Leaderboard(CombatStore.All, _bossFilter);
            int max = rows.Count > 0 ? rows[0].Points : 0;
            for (int i = 0; i < rows.Count; i++)
            {
                LeaderEntry e = rows[i];
                Row(e.Place.ToString(Inv), Trunc(e.Name, 24), e.Points.ToString(Inv), e.Fights.ToString(Inv),
                    ratio: max > 0 ? (float) e.Points / max : 0f);
            }

            // The "none" message goes in the name column, leaving the place column empty.
            if (_rowCount == 0)
                Row("", Loc.T("combat.none"), dim: true);
            return _bossFilter != null ? BossNameByPrefab(_bossFilter) : Loc.T("combat.allBosses");
        }

        /// <summary>
        /// One row per record returned by CombatRules.FastestKills, sorted by displayed boss name
        /// in the current culture ignoring case. The group column formats the participant count
        /// through the "combat.players" text.
        /// </summary>
        private static void BuildFastest()
        {
            SetHeader(Loc.T("combat.col.boss"), Loc.T("combat.col.time"), Loc.T("combat.col.date"),
                Loc.T("combat.col.group"));
            List<FightRecord> rows = new List<FightRecord>(CombatRules.FastestKills(CombatStore.All).Values);
            rows.Sort((a, b) => string.Compare(BossName(a), BossName(b), StringComparison.CurrentCultureIgnoreCase));
            for (int i = 0; i < rows.Count; i++)
            {
                FightRecord f = rows[i];
                Row(Trunc(BossName(f), 14), TimeText(f.Duration), DateText(f.FinishedUtc, false),
                    string.Format(Loc.T("combat.players"), CombatRules.CountParticipants(f)));
            }

            if (_rowCount == 0)
                Row(Loc.T("combat.none"), dim: true);
        }

        /// <summary>
        /// Prefers the recorded display name over the prefab, and passes it through the game's
        /// Localization when that exists.
        /// </summary>
        private static string BossName(FightRecord f)
        {
            string raw = string.IsNullOrEmpty(f.BossName) ? f.BossPrefab : f.BossName;
            Localization loc = Localization.instance;
            return loc == null ? raw : loc.Localize(raw);
        }

        /// <summary>
        /// Uses the first stored record with a matching prefab; when none matches, the prefab
        /// string itself is shown.
        /// </summary>
        private static string BossNameByPrefab(string prefab)
        {
            IList<FightRecord> all = CombatStore.All;
            for (int i = 0; i < all.Count; i++)
                if (all[i].BossPrefab == prefab)
                    return BossName(all[i]);
            return prefab;
        }

        /// <summary>
        /// The invariant N0 format groups thousands with commas, which are then replaced; 1234567.4
        /// becomes "1,234,567" before the replacement.
        /// </summary>
        private static string Num0(double v)
        {
            // неразрывные пробелы — тысячи не разваливаются на строки посреди числа
            return v.ToString("N0", Inv).Replace(',', ' ');
        }

        /// <summary>
        /// One decimal with the same separator replacement; 1234.56 becomes "1,234.6" before the
        /// commas are replaced.
        /// </summary>
        private static string Num1(double v)
        {
            return v.ToString("N1", Inv).Replace(',', ' ');
        }

        /// <summary>
        /// Longer strings keep max - 1 characters plus an ellipsis, so the result is exactly max
        /// long; null or empty gives "".
        /// </summary>
        private static string Trunc(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Length > max ? s.Substring(0, max - 1) + "…" : s;
        }

        /// <summary>
        /// Negative or NaN input shows as zero. Under an hour it gives minutes and tenths, so 75.34
        /// becomes "1:15.3". From an hour up the seconds are truncated, so 3725.9 becomes
        /// "1:02:05".
        /// </summary>
        private static string TimeText(double sec)
        {
            if (double.IsNaN(sec) || sec < 0.0) sec = 0.0;
            // Rounded to tenths first, so 59.97 carries into the minutes as "1:00.0".
            if (sec < 3600.0) sec = Math.Round(sec, 1);
            int h = (int) (sec / 3600.0);
            int m = (int) ((sec - h * 3600.0) / 60.0);
            double s = sec - h * 3600.0 - m * 60.0;
            return h > 0
                ? h.ToString(Inv) + ":" + m.ToString("00", Inv) + ":" + ((int) s).ToString("00", Inv)
                : m.ToString(Inv) + ":" + s.ToString("00.0", Inv);
        }

        /// <summary>
        /// Converts Unix seconds to local time as "dd.MM HH:mm" or "dd.MM.yy". A value outside
        /// DateTimeOffset's range throws and is shown as a dash.
        /// </summary>
        private static string DateText(long unix, bool withTime)
        {
            try
            {
                DateTimeOffset dt = DateTimeOffset.FromUnixTimeSeconds(unix).ToLocalTime();
                return dt.ToString(withTime ? "dd.MM HH:mm" : "dd.MM.yy", Inv);
            }
            catch (Exception)
            {
                return "—";
            }
        }
    }
}
