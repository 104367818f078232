/*
 * Shares each local player's health, combat flag, gear wear, rested and food state, overload and a
 * guessed activity with the other clients over one routed RPC, and shows what it receives as a
 * panel beside the small map. Tick drives the cycle: every SendInterval seconds it builds a
 * semicolon payload from hook timestamps and inventory scans, while RpcStatus parses incoming
 * payloads into Statuses, keyed by player name. PruneStale then drops silent senders, and
 * UpdatePanel sorts the remaining names and lays out pooled rows in normal or compact form.
 * Separately, Collect adds world markers for teammates beyond nameplate range, using map pins and
 * loaded players. All of this state is static and shared across these calls.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Icons
{
    // Synca tilläggsinformation mellan installerade spelare:
    // hälsa, stridsläge och utrustning som Valheim i grund och botten inte visar.
    internal static class TeamHud
    {
        /// <summary>
        /// Sender and receiver both use this name, so clients using a different name ignore each
        /// other's packets.
        /// </summary>
        private const string RpcName = "Icons_Status2";

        /// <summary>
        /// Send period in seconds; DetermineActivity also uses it as its idle step and as the
        /// window for recent mining or chopping.
        /// </summary>
        private const float SendInterval = 1.5f;
        /// <summary>
        /// A player counts as in combat for this many seconds after the last hit that OnDamage
        /// accepts.
        /// </summary>
        private const float CombatSeconds = 8f;
        /// <summary>
        /// PruneStale removes entries older than this; with a 1.5 s send period that is eight
        /// missed packets.
        /// </summary>
        private const float StaleSeconds = 12f;
        /// <summary>
        /// Caps the reported food count and the number of food bars in each row.
        /// </summary>
        private const int MaxFoodSlots = 3;
        private const float RowHeight = 46f;
        private const float RowGap = 4f;
        private const float CompactWidth = 130f;
        private const float CompactHeight = 20f;
        private const float BadgeSize = 18f;
        /// <summary>
        /// Room reserved after badgesX; the activity icon at badgesX + 112 with its 18 px size ends
        /// at 130, inside it.
        /// </summary>
        private const float BadgeBlockWidth = 142f;
        private const float MinNameWidth = 40f;

        /// <summary>
        /// Read by reflection; if the field is not found this is null and VanillaPlateRange uses
        /// its fixed fallback.
        /// </summary>
        private static readonly FieldInfo FMaxShow =
            AccessTools.Field(typeof(EnemyHud), "m_maxShowDistance");

        /// <summary>
        /// Latest status per player name; each packet overwrites the entry and PruneStale removes
        /// it by age.
        /// </summary>
        private static readonly Dictionary<string, Status> Statuses = new Dictionary<string, Status>();

        /// <summary>
        /// Positions and PinSprites are rebuilt on every Collect call.
        /// </summary>
        private static readonly Dictionary<string, Vector3> Positions = new Dictionary<string, Vector3>();

        private static readonly Dictionary<string, Sprite> PinSprites = new Dictionary<string, Sprite>();

        /// <summary>
        /// Scratch lists that are cleared before each use, so the repeated paths reuse them instead
        /// of allocating.
        /// </summary>
        private static readonly List<KeyValuePair<float, string>> Far = new List<KeyValuePair<float, string>>();
        private static readonly List<string> Order = new List<string>();
        private static readonly List<string> Stale = new List<string>();

        private static GameObject canvasGo;
        private static RectTransform canvasRoot;
        private static RectTransform panelRt;
        private static Vector2 panelPos;
        /// <summary>
        /// Next unscaled time at which the panel position is recomputed from the map rect.
        /// </summary>
        private static float nextLayout;

        private static float nextSend;


        internal static void Register(ZRoutedRpc rpc)
        {
            // Drops statuses left from an earlier registration; the first send waits two seconds
            // after this call.
            Statuses.Clear();
            nextSend = Time.time + 2f;
            rpc.Register<string, string>(RpcName, RpcStatus); // bump vid förändrat schema
        }

        // Invariant-tolkning av numerisk payload. Enda ingången för
        // payloadens tal - inga double.Parse på nätdata.
        private static bool TryF(string s, out float v)
        {
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        private static void RpcStatus(long sender, string playerName, string payload)
        {
            // Empty or over-long names and empty payloads are dropped before any parsing.
            if (string.IsNullOrEmpty(playerName) || playerName.Length > 64) return;
            if (string.IsNullOrEmpty(payload)) return;
            // payload = "hp;maxhp;combat;gear;rested;eaten;foodOk;overload;activity" (";"-avgränsat)
            var parts = payload.Split(';');
            // Exactly nine fields are required, so a payload with another field count is ignored
            // rather than misread.
            if (parts.Length != 9) return;
            float hp, max, gear, eaten, activity;
            // Health, max health, gear and food count must parse or the packet is dropped; only
            // the activity field falls back to 0.
            if (!TryF(parts[0], out hp) || !TryF(parts[1], out max) ||
                !TryF(parts[3], out gear) || !TryF(parts[5], out eaten)) return;
            if (!TryF(parts[8], out activity)) activity = 0f;
            // Stamp is the local receive time, not the sender's clock, so staleness is measured on
            // this client. Flags are true only for the exact text "1".
            Statuses[playerName] = new Status
            {
                Hp = hp,
                Max = max,
                Combat = parts[2] == "1",
                Gear = (int)gear,
                Rested = parts[4] == "1",
                Eaten = (int)eaten,
                FoodOk = parts[6] == "1",
                Overload = parts[7] == "1",
                Stamp = Time.time,
                Activity = (int)activity
            };
        }

        private static string B(bool v) => v ? "1" : "0";

        /// <summary>
        /// Builds the nine fields in the order RpcStatus expects and formats health with one
        /// decimal in the invariant culture, so receivers parse it regardless of locale.
        /// </summary>
        private static void SendStatus(Player player)
        {
            ZRoutedRpc r = ZRoutedRpc.instance;
            if (r == null) return;
            FoodInfo(player, out int eaten, out bool foodOk);
            string payload =
                player.GetHealth().ToString("0.0", CultureInfo.InvariantCulture) + ";" +
                player.GetMaxHealth().ToString("0.0", CultureInfo.InvariantCulture) + ";" +
                B(Time.time - lastAttacked < CombatSeconds) + ";" +
                GearState(player) + ";" +
                B(IsRested(player)) + ";" +
                eaten + ";" +
                B(foodOk) + ";" +
                B(player.IsEncumbered()) + ";" +
                DetermineActivity(player);
            // The display name is the key receivers store under, so two players with the same name
            // share one entry.
            r.InvokeRoutedRPC(0, RpcName, player.GetPlayerName(), payload);
        }

        /// <summary>
        /// Starts far in the past so no combat is reported before the first hit.
        /// </summary>
        private static float lastAttacked = -100f;

        internal static void OnDamage(Character target, HitData hit)
        {
            if (target == null || hit == null) return;
            // Only hits on the local player with positive damage and a known attacker refresh the
            // combat timer.
            if (target != Player.m_localPlayer) return;
            if (hit.GetTotalDamage() <= 0f) return;
            if (hit.GetAttacker() == null) return;
            lastAttacked = Time.time;
        }

        private static float lastChopped = -100f, lastMined = -100f;

        internal static void OnResourceHit(string kind, HitData hit)
        {
            // Only the local player's hits count; kind must be exactly "tree" or "rock", and any
            // other value is ignored.
            if (hit == null || hit.GetAttacker() != Player.m_localPlayer) return;
            if (kind == "tree") lastChopped = Time.time;
            else if (kind == "rock") lastMined = Time.time;
        }

        /// <summary>
        /// Returns the worst state among durability items that are equipped or lie in the
        /// inventory's top row.
        /// </summary>
        private static int GearState(Player player)
        {
            // 0 = ok, 1 = utrustning i varningsröd (<10 % hållbarhet), 2 = sönder (0).
            Inventory inv = player.GetInventory();
            if (inv == null) return 0;
            int worst = 0;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (item == null || item.m_shared == null || !item.m_shared.m_useDurability) continue;
                if (item.m_gridPos.y != 0 && !item.m_equipped) continue;
                // A broken item ends the scan at once, since nothing is worse. Example: 4 of 50
                // durability gives 0.08, below 0.1, so worst becomes 1 and the scan continues.
                if (item.m_durability <= 0.001f) return 2;
                float max = item.GetMaxDurability();
                if (max > 0f && item.m_durability / max < 0.1f) worst = 1;
            }
            return worst;
        }

        private static bool IsRested(Player player)
        {
            SEMan se = player.GetSEMan();
            if (se == null) return false;
            foreach (StatusEffect e in se.GetStatusEffects())
            {
                if (e == null) continue;
                // Matches any active status effect whose object name contains "Rested", ignoring
                // case.
                if (e.name.IndexOf("Rested", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Movement baseline kept between calls; every call resets it and advances idleTimer, so
        /// DetermineActivity must run once per send only.
        /// </summary>
        private static Vector3 lastPos;
        private static bool hasLastPos;

        // 0=ingenting, 1=Sova, 2=Matlagning, 3=Hantverk, 4=Pickaxe, 5=Fiske, 6=Yxa.
        private static float idleTimer;
        private const float IdleSeconds = 180f;

        private static int DetermineActivity(Player player)
        {
            Vector3 pos = player.transform.position;
            // The 0.04 squared-distance threshold means moving more than 0.2 units; the very first
            // call always counts as moved.
            bool moved = !hasLastPos || (pos - lastPos).sqrMagnitude > 0.04f;
            hasLastPos = true;
            lastPos = pos;

            bool building = player.InPlaceMode();
            bool doing = building || player.InAttack() || player.IsBlocking() || MapAccess.AnyWindowOpen();
            // Each still, idle call adds one send period, so 180 s takes 120 consecutive sends;
            // any movement or action resets the timer to zero.
            idleTimer = (moved || doing) ? 0f : idleTimer + SendInterval;

            // Checks run in priority order: building, mining, chopping, fishing rod in hand,
            // cooking nearby, and then idle sleep.
            if (building) return 3; // hantverk/bygge
            // The window equals one send period, so only a hit within the last 1.5 s counts;
            // mining takes precedence over chopping.
            if (Time.time - lastMined < SendInterval) return 4;
            if (Time.time - lastChopped < SendInterval) return 6;

            // The right-hand item is read by field name; a null item passes null through the
            // null-conditional chain, and Contains returns false for it.
            ItemDrop.ItemData equipped = Traverse.Create(player).Field("m_rightItem").GetValue<ItemDrop.ItemData>();
            if (Contains(equipped?.m_shared?.m_name, "FishingRod")) return 5;
            if (CookingHud.IsCooking(player.transform.position)) return 2;
            return idleTimer >= IdleSeconds ? 1 : 0;
        }

        private static bool Contains(string s, string needle)
        {
            return !string.IsNullOrEmpty(s) && s.IndexOf(needle, System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Codes 0 and any unknown value from another client give null, so the badge is hidden.
        /// </summary>
        private static Sprite ActivityIcon(int activity)
        {
            switch (activity)
            {
                case 1: return IconDraw.Zzz();
                case 2: return IconDraw.ChefHat();
                case 3: return IconDraw.Hammer();
                case 4: return IconDraw.Pickaxe();
                case 5: return IconDraw.Fish();
                case 6: return IconDraw.AxeIcon();
                default: return null;
            }
        }

        /// <summary>
        /// Reports how many food slots are filled, at most three, and whether eating now would
        /// help.
        /// </summary>
        private static void FoodInfo(Player player, out int eaten, out bool foodOk)
        {
            List<Player.Food> foods = player.GetFoods();
            eaten = foods != null ? Mathf.Min(foods.Count, MaxFoodSlots) : 0;

            // Names of the foods currently active, so inventory food of those kinds does not count
            // as fresh.
            var names = new HashSet<string>();
            if (foods != null)
                foreach (Player.Food f in foods)
                    if (f != null && f.m_item != null && f.m_item.m_shared != null)
                        names.Add(f.m_item.m_shared.m_name);

            // Example: two foods active and an inventory holding only those two kinds gives foodOk
            // false; with three active, any edible item gives true.
            bool edible = false;
            bool fresh = false;
            Inventory inv = player.GetInventory();
            if (inv != null)
                foreach (ItemDrop.ItemData item in inv.GetAllItems())
                {
                    if (item == null || item.m_shared == null) continue;
                    if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) continue;
                    // Consumables that give no health, stamina or eitr are skipped.
                    if (item.m_shared.m_food <= 0f && item.m_shared.m_foodStamina <= 0f
                        && item.m_shared.m_foodEitr <= 0f) continue; // ej ätligt

                    edible = true;
                    if (!names.Contains(item.m_shared.m_name)) fresh = true;
                }

            // Vid tre intagna matvärden räcker det med något ätligt - ny mat är
            // bara meningsfull när en plats blir ledig.
            foodOk = eaten >= MaxFoodSlots ? edible : fresh;
        }

        /// <summary>
        /// Each call sends at most once per SendInterval, prunes old statuses, and then shows or
        /// hides the panel.
        /// </summary>
        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                // Without a local player nothing is sent and the panel is hidden; Statuses is left
                // as it is until a later call prunes it.
                HideAll();
                return;
            }

            if (Time.time >= nextSend)
            {
                // Setting the next time before sending keeps a steady 1.5 s spacing measured from
                // each send.
                nextSend = Time.time + SendInterval;
                SendStatus(player);
            }

            // Pruning runs even when the panel is hidden, so Statuses keeps only recent senders.
            PruneStale();

            // Without a HudMarkers context the panel is hidden and the canvas is not created.
            if (HudMarkers.Ctx == null)
            {
                HidePanel();
                return;
            }

            EnsureCanvas();
            if (Plugin.ShowTeamPanel.Value)
                UpdatePanel(player);
            else
                HidePanel();
        }

        private static void PruneStale()
        {
            // Keys are collected first and removed afterwards, because removing from a Dictionary
            // while enumerating it throws.
            Stale.Clear();
            foreach (KeyValuePair<string, Status> kv in Statuses)
                if (Time.time - kv.Value.Stamp > StaleSeconds) Stale.Add(kv.Key);
            for (int i = 0; i < Stale.Count; i++) Statuses.Remove(Stale[i]);
        }

        private static void EnsureCanvas()
        {
            // The canvas is created once and kept across scene loads; later calls return at once.
            if (canvasGo != null) return;

            canvasGo = new GameObject("Icons_TeamHUD");
            Object.DontDestroyOnLoad(canvasGo);
            Canvas canvas = canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = -10;
            CanvasScaler scaler = canvasGo.AddComponent<CanvasScaler>();
            // Constant pixel size at scale 1 means panel offsets and sizes are in screen pixels.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
            scaler.scaleFactor = 1f;
            canvasRoot = (RectTransform)canvasGo.transform;

            GameObject panel = new GameObject("TeamPanel", typeof(RectTransform));
            panel.transform.SetParent(canvasRoot, false);
            panelRt = (RectTransform)panel.transform;
            // With anchor and pivot at the top-right, anchoredPosition is the offset of the
            // panel's top-right corner from the screen's top-right corner.
            panelRt.anchorMin = new Vector2(1f, 1f);
            panelRt.anchorMax = new Vector2(1f, 1f);
            panelRt.pivot = new Vector2(1f, 1f);
            // Starts hidden; UpdatePanel activates it when there is at least one row.
            panel.SetActive(false);
        }

        private static void HideAll()
        {
            HidePanel();
        }

        private static float VanillaPlateRange()
        {
            // A positive config value overrides; otherwise the game's plate distance is read, and
            // 30 is used when it cannot be read.
            float configured = Plugin.IconsShowBeyond.Value;
            if (configured > 0f) return configured;

            EnemyHud hud = EnemyHud.instance;
            if (hud != null && FMaxShow != null)
            {
                object v = FMaxShow.GetValue(hud);
                if (v is float f) return f;
            }
            return 30f;
        }

        /// <summary>
        /// Map pins give positions for players anywhere on the map; loaded Player objects then
        /// overwrite those with their transform position, while the pin sprite is kept.
        /// </summary>
        private static void BuildPositions(Player me)
        {
            Positions.Clear();
            PinSprites.Clear();
            string own = me.GetPlayerName();

            List<Minimap.PinData> pins = MapAccess.Pins();
            if (pins != null)
                for (int i = 0; i < pins.Count; i++)
                {
                    Minimap.PinData p = pins[i];
                    if (p == null || p.m_type != Minimap.PinType.Player) continue;
                    // Unnamed pins and the local player's own pin are skipped.
                    if (string.IsNullOrEmpty(p.m_name) || p.m_name == own) continue;
                    Positions[p.m_name] = p.m_pos;
                    if (p.m_icon != null) PinSprites[p.m_name] = p.m_icon;
                }

            List<Player> all = Player.GetAllPlayers();
            if (all != null)
                for (int i = 0; i < all.Count; i++)
                {
                    Player player = all[i];
                    if (player == null || player == me) continue;
                    string name = player.GetPlayerName();
                    if (string.IsNullOrEmpty(name) || name == own) continue;
                    Positions[name] = player.transform.position;
                }
        }

        /// <summary>
        /// Uses the player's pin sprite, or a generic figure when there is none, recoloured with
        /// the synced player color when one exists and the recolour succeeds.
        /// </summary>
        private static Sprite IconFor(string name)
        {
            Sprite pin;
            if (!PinSprites.TryGetValue(name, out pin))
                pin = IconDraw.Person();
            Color c;
            if (ColorSync.TryGetPlayerColor(name, out c))
            {
                Sprite shimmered = SpriteRecolor.Armor(pin, c);
                if (shimmered != null) return shimmered;
            }
            return pin;
        }

        internal static void Collect(HudContext c)
        {
            // Markers are added only for teammates beyond the nameplate range, nearest first.
            if (!Plugin.ShowTeammateIcons.Value) return;
            BuildPositions(c.Player);

            float range = VanillaPlateRange();

            Far.Clear();
            foreach (KeyValuePair<string, Vector3> kv in Positions)
            {
                float d = Vector3.Distance(c.PlayerPos, kv.Value);
                if (d > range) Far.Add(new KeyValuePair<float, string>(d, kv.Key));
            }
            if (Far.Count == 0) return;
            // Ascending distance, so the limit below keeps the closest ones. Example: max 2, range
            // 30, teammates at 40, 90 and 300 m shows the first two.
            Far.Sort((a, b) => a.Key.CompareTo(b.Key));

            // Count is clamped to 1..8, size to at least 8 and opacity to 0..1, whatever the
            // config holds.
            int     max  = Mathf.Clamp(Plugin.TeammateIconMax.Value, 1, 8);
            float   size = Mathf.Max(8f, Plugin.TeammateIconSize.Value);
            Color   tint = new Color(1f, 1f, 1f, Mathf.Clamp01(Plugin.TeammateIconOpacity.Value));
            bool    clamp= Plugin.IconsClampToEdge.Value;

            for (int i = 0; i < Far.Count && i < max; i++)
            {
                string name = Far[i].Value;
                // Each marker sits 2.3 units above the stored position.
                Vector3 pos = Positions[name] + Vector3.up * 2.3f;
                string dist = UiUtil.FormatDistance(Far[i].Key);
                HudMarkers.Add(c, IconFor(name), tint, size, pos, dist, clamp);
            }
        }
        private struct Status { public float Hp, Max, Stamp; public bool Combat; public int Gear;
                                 public bool Rested; public int Eaten; public bool FoodOk;
                                 public bool Overload; public int Activity; }

        /// <summary>
        /// Pooled UI for one panel line; the Last fields cache what was written, so text is
        /// reassigned only when it changes.
        /// </summary>
        private sealed class Row
        {
            public RectTransform Rt;
            public Image Bg;
            public NameLabel Name;
            public Image Sword;
            public Text Bang;
            public Image Moon;
            public Image Dash;
            public Image Weight;
            public Image Activity;
            public Image[] Bars = new Image[MaxFoodSlots];
            public Image BarBg;
            public RectTransform Fill;
            public Image FillImage;
            public Text HpText;
            public int LastHp = -1, LastMax = -1;
            public string LastName;
        }

        private static readonly Color Red = new Color(1f, 0.2f, 0.2f, 1f);
        private static readonly Color White = new Color(1f, 1f, 1f, 0.95f);

        private static readonly List<Row> Rows = new List<Row>();

        /// <summary>
        /// Rows are created on demand and never destroyed; this needs panelRt, so EnsureCanvas must
        /// have run first.
        /// </summary>
        private static Row GetRow(int index)
        {
            while (Rows.Count <= index) Rows.Add(CreateRow());
            return Rows[index];
        }

        private static Image Icon(Transform parent, string name, Sprite sprite)
        {
            Image image = UiUtil.MakeImage(parent, name, White);
            image.sprite = sprite;
            image.preserveAspect = true;
            image.raycastTarget = false;
            return image;
        }

        private static Row CreateRow()
        {
            Row row = new Row();

            // The background image is the row's root and is anchored top-left, so anchoredPosition
            // steps it down the panel.
            row.Bg = UiUtil.MakeImage(panelRt, "Row", new Color(0f, 0f, 0f, 0.45f));
            row.Bg.raycastTarget = false;
            row.Rt = row.Bg.rectTransform;
            row.Rt.anchorMin = new Vector2(0f, 1f);
            row.Rt.anchorMax = new Vector2(0f, 1f);
            row.Rt.pivot = new Vector2(0f, 1f);

            row.Name = new NameLabel(row.Rt, "Name", 17, TextAnchor.MiddleLeft, White);

            row.Sword = Icon(row.Rt, "Sword", IconDraw.Sword());
            row.Moon = Icon(row.Rt, "Rested", IconDraw.Moon());
            row.Weight = Icon(row.Rt, "Overload", IconDraw.Weight());
            row.Activity = Icon(row.Rt, "Activity", IconDraw.Zzz());
            row.Bang = UiUtil.MakeText(row.Rt, "Combat", "!", 19, TextAnchor.MiddleCenter, Red);
            row.Bang.fontStyle = FontStyle.Bold;
            UiUtil.AddOutline(row.Bang);

            for (int i = 0; i < MaxFoodSlots; i++)
            {
                row.Bars[i] = UiUtil.MakeImage(row.Rt, "Food" + i, White);
                row.Bars[i].raycastTarget = false;
            }
            row.Dash = UiUtil.MakeImage(row.Rt, "FoodNone", White);
            row.Dash.raycastTarget = false;

            row.BarBg = UiUtil.MakeImage(row.Rt, "BarBg", new Color(0f, 0f, 0f, 0.6f));
            row.BarBg.raycastTarget = false;
            row.FillImage = UiUtil.MakeImage(row.BarBg.transform, "Fill", new Color(0.3f, 0.85f, 0.3f, 1f));
            row.FillImage.raycastTarget = false;
            row.Fill = row.FillImage.rectTransform;
            // The fill covers the bar with a 1 px inset; UpdatePanel sets anchorMax.x to the
            // health fraction to shorten it.
            row.Fill.anchorMin = new Vector2(0f, 0f);
            row.Fill.anchorMax = new Vector2(1f, 1f);
            row.Fill.offsetMin = new Vector2(1f, 1f);
            row.Fill.offsetMax = new Vector2(-1f, -1f);
            row.HpText = UiUtil.MakeText(row.BarBg.transform, "Hp", "", 12, TextAnchor.MiddleCenter, UiUtil.ValheimYellow);
            UiUtil.Stretch(row.HpText.rectTransform, 0f);
            UiUtil.AddOutline(row.HpText);

            return row;
        }

        private static void HidePanel()
        {
            if (panelRt != null && panelRt.gameObject.activeSelf) panelRt.gameObject.SetActive(false);
        }

        /// <summary>
        /// SetActive is called only when the state actually differs.
        /// </summary>
        private static void Show(Component c, bool on)
        {
            if (c.gameObject.activeSelf != on) c.gameObject.SetActive(on);
        }

        private static void Show(GameObject go, bool on)
        {
            if (go.activeSelf != on) go.SetActive(on);
        }

        /// <summary>
        /// Rough guess of 0.56 times the font size per character, used when the text reports no
        /// preferred width. Example: "Erik" at size 17 gives 38.08, which the 40 px minimum
        /// replaces.
        /// </summary>
        private static float EstimateWidth(string s, int fontSize)
        {
            return s.Length * fontSize * 0.56f;
        }

        private static void UpdatePanel(Player player)
        {
            string self = player.GetPlayerName();

            Order.Clear();
            foreach (KeyValuePair<string, Status> kv in Statuses)
                if (kv.Key != self) Order.Add(kv.Key);
            // Case-insensitive ordinal order keeps the row order stable between calls; the local
            // player's own name was excluded above.
            Order.Sort(System.StringComparer.OrdinalIgnoreCase);

            // Known teammates, capped at the configured 1..8 rows.
            int rows = Mathf.Min(Order.Count, Mathf.Clamp(Plugin.TeamPanelMaxRows.Value, 1, 8));
            if (rows == 0)
            {
                HidePanel();
                return;
            }

            if (!panelRt.gameObject.activeSelf) panelRt.gameObject.SetActive(true);

            float scale = Mathf.Clamp(Plugin.TeamPanelScale.Value, 0.3f, 3f);
            // Compact mode applies when the clamped scale is below the configured threshold.
            bool compact = scale < Plugin.TeamPanelCompactBelow.Value;

            // The map-based position is recomputed at most every 0.5 s of unscaled time; offsets
            // and scale are applied on every call.
            if (Time.unscaledTime >= nextLayout)
            {
                nextLayout = Time.unscaledTime + 0.5f;
                ComputePanelPosition();
            }
            panelRt.anchoredPosition = panelPos
                + new Vector2(Plugin.TeamPanelOffsetX.Value, Plugin.TeamPanelOffsetY.Value);
            panelRt.localScale = Vector3.one * scale;

            // Kompakt läge hoppar över mätningen helt.
            float nameW = 0f;
            if (!compact)
                for (int i = 0; i < rows; i++)
                {
                    Row r = GetRow(i);
                    string t = Order[i];
                    // The name is reassigned only when it changes, so preferredWidth measures the
                    // current text.
                    if (r.LastName != t) { r.LastName = t; r.Name.text = t; }
                    float pw = r.Name.preferredWidth;
                    if (pw <= 0.5f) pw = EstimateWidth(t, 17);
                    nameW = Mathf.Max(nameW, pw, MinNameWidth);
                }

            // Example: nameW 60 gives badgesX 84 and width max(220, 84 + 142 + 10) = 236; three
            // normal rows give a height of 3 * 50 - 4 = 146.
            float badgesX = 10f + nameW + 14f;
            float width = compact ? CompactWidth : Mathf.Max(220f, badgesX + BadgeBlockWidth + 10f);
            float height = compact ? CompactHeight : RowHeight;
            panelRt.sizeDelta = new Vector2(width, rows * (height + RowGap) - RowGap);

            for (int i = 0; i < rows; i++)
            {
                string name = Order[i];
                Status st = Statuses[name];
                Row r = GetRow(i);
                Show(r.Rt, true);
                r.Rt.anchoredPosition = new Vector2(0f, -(i * (height + RowGap)));
                r.Rt.sizeDelta = new Vector2(width, height);

                // Clamped to 0..1, and 0 when max is near zero. Example: 30 of 120 gives 0.25.
                float frac = st.Max > 0.01f ? Mathf.Clamp01(st.Hp / st.Max) : 0f;
                r.Fill.anchorMax = new Vector2(frac, 1f);
                r.FillImage.color = new Color(0.85f, 0.15f, 0.15f, 1f);
                if (compact)
                    LayoutCompact(r, name, width, height);
                else
                    LayoutNormal(r, st, width, height, nameW, badgesX);

                // Rounded up, so 24.1 shows as 25; the text updates only when either rounded value
                // changes.
                int hpI = Mathf.CeilToInt(st.Hp);
                int maxI = Mathf.CeilToInt(st.Max);
                if (r.LastHp != hpI || r.LastMax != maxI)
                {
                    r.LastHp = hpI;
                    r.LastMax = maxI;
                    r.HpText.text = hpI + "/" + maxI;
                }
            }

            // Pooled rows beyond the current count are hidden, not destroyed.
            for (int i = rows; i < Rows.Count; i++) Show(Rows[i].Rt, false);
        }

        /// <summary>
        /// Shows only the health bar, with a 3 px margin, and tints the background with the synced
        /// player color when one is known.
        /// </summary>
        private static void LayoutCompact(Row row, string name, float w, float h)
        {
            Color c;
            row.Bg.color = ColorSync.TryGetPlayerColor(name, out c)
                ? new Color(c.r, c.g, c.b, 0.9f)
                : new Color(0f, 0f, 0f, 0.45f);

            Show(row.Name.gameObject, false);
            Show(row.Sword, false);
            Show(row.Bang, false);
            Show(row.Moon, false);
            Show(row.Weight, false);
            Show(row.Activity, false);
            Show(row.Dash, false);
            for (int i = 0; i < MaxFoodSlots; i++) Show(row.Bars[i], false);
            Show(row.HpText, false);
            UiUtil.TopLeft(row.BarBg.rectTransform, 3f, 3f, w - 6f, h - 6f);
        }

        /// <summary>
        /// Badges sit at fixed offsets from badgesX, so hidden ones leave gaps instead of shifting
        /// the rest.
        /// </summary>
        private static void LayoutNormal(Row row, Status st, float w, float h, float nameW, float badgesX)
        {
            row.Bg.color = new Color(0f, 0f, 0f, 0.45f);
            Show(row.Name.gameObject, true);
            UiUtil.TopLeft(row.Name.rectTransform, 10f, 2f, nameW + 10f, 24f);

            Show(row.Sword, true);
            UiUtil.TopLeft(row.Sword.rectTransform, badgesX, 4f, BadgeSize, BadgeSize);
            // Flips every 0.5 s of unscaled time; gear state 2 stays red, state 1 alternates
            // between red and white.
            bool blink = (int)(Time.unscaledTime * 2f) % 2 == 0;
            row.Sword.color = st.Gear == 2 ? Red : st.Gear == 1 ? (blink ? Red : White) : White;

            Show(row.Bang, st.Combat);
            UiUtil.TopLeft(row.Bang.rectTransform, badgesX + 22f, 3f, 12f, 20f);

            Show(row.Moon, st.Rested);
            UiUtil.TopLeft(row.Moon.rectTransform, badgesX + 38f, 4f, BadgeSize, BadgeSize);
            row.Moon.color = new Color(0.7f, 0.85f, 1f, 1f);

            // Food bars are 4 px wide and 7 px apart; with none eaten, a horizontal dash takes
            // their place. All of them turn red when FoodOk is false.
            float fx = badgesX + 60f;
            Color dashC = st.FoodOk ? White : Red;
            int eaten = Mathf.Clamp(st.Eaten, 0, MaxFoodSlots);
            for (int i = 0; i < MaxFoodSlots; i++)
            {
                bool on = i < eaten;
                Show(row.Bars[i], on);
                if (on)
                {
                    UiUtil.TopLeft(row.Bars[i].rectTransform, fx + i * 7f, 4f, 4f, BadgeSize);
                    row.Bars[i].color = dashC;
                }
            }
            Show(row.Dash, eaten == 0);
            if (eaten == 0)
            {
                UiUtil.TopLeft(row.Dash.rectTransform, fx, 11f, BadgeSize, 4f);
                row.Dash.color = dashC;
            }

            Show(row.Weight, st.Overload);
            UiUtil.TopLeft(row.Weight.rectTransform, badgesX + 88f, 4f, BadgeSize, BadgeSize);
            row.Weight.color = new Color(1f, 0.65f, 0.2f, 1f);

            Sprite act = ActivityIcon(st.Activity);
            Show(row.Activity, act != null);
            if (act != null)
            {
                // The sprite is reassigned only when the activity changes.
                if (row.Activity.sprite != act) row.Activity.sprite = act;
                UiUtil.TopLeft(row.Activity.rectTransform, badgesX + 112f, 4f, BadgeSize, BadgeSize);
                row.Activity.color = White;
            }

            Show(row.HpText, true);
            // The health bar lies under the name line, with 6 px side margins.
            UiUtil.TopLeft(row.BarBg.rectTransform, 6f, 27f, w - 12f, 16f);
        }

        /// <summary>
        /// Subtracting the screen size turns the map rect's screen-pixel corners into offsets for
        /// the top-right anchor. LeftOfMap puts the panel's right edge 6 px left of the map and its
        /// top level with the map's top; otherwise the right edges align and the panel's top sits 6
        /// px below the map.
        /// </summary>
        private static void ComputePanelPosition()
        {
            Rect map = MapAccess.SmallMapScreenRect();
            if (Plugin.TeamPanelPosition.Value == TeamPanelPlacement.LeftOfMap)
                panelPos = new Vector2(map.xMin - 6f - Screen.width, map.yMax - Screen.height);
            else
                panelPos = new Vector2(map.xMax - Screen.width, map.yMin - 6f - Screen.height);
        }
    }
}
