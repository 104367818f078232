/*
 * Shares each player's condition with the other peers and shows the received conditions as a team
 * panel and as distance markers. Tick runs every frame: it broadcasts the local player's health,
 * eitr, stamina, combat, gear, rested, food, encumbrance and activity as one semicolon-separated
 * string over a routed RPC, drops entries not refreshed for twelve seconds, and lays out pooled UI
 * rows. RpcStatus parses incoming strings into Statuses, keyed by sender id, and the panel reads
 * only that table. Collect runs separately for each HUD context and adds markers for the nearest
 * teammates beyond plate range, using map pins and live player objects. Register must run before
 * messages can arrive.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Brimevel.Iconsee
{
    /// <summary>
    /// Every piece of state is a static field shared by Tick, Collect and the RPC handler, so there
    /// is exactly one status table and one panel per process.
    /// </summary>
    internal static class TeamHud
    {
        /// <summary>
        /// Sender and receiver must use the same name; a peer registered under any other name never
        /// receives these payloads.
        /// </summary>
        private const string RpcName = "Icons_Status3";
        /// <summary>
        /// Written as field 0 of every payload. Receivers drop lower versions, so a version-2 peer
        /// is ignored, while version 3 or higher is parsed with the same field layout.
        /// </summary>
        private const int ProtocolVersion = 3;
        /// <summary>
        /// Minimum number of fields accepted: fields 0 through 9 carry the version, health, max
        /// health, combat, gear, rested, eaten, food flag, overload and activity.
        /// </summary>
        private const int PayloadFields = 10;
        /// <summary>
        /// With at least this many fields, fields 10 to 13 carry eitr, max eitr, stamina and max
        /// stamina. Shorter payloads leave all four at zero, which hides the stat bars.
        /// </summary>
        private const int ExtendedFields = 14;
        /// <summary>
        /// Heartbeat period in seconds. An activity change can trigger an earlier send, limited
        /// only by MinSendGap.
        /// </summary>
        private const float SendInterval = 1.5f;
        /// <summary>
        /// A hit within this many seconds makes outgoing payloads report the local player as in
        /// combat.
        /// </summary>
        private const float CombatSeconds = 8f;
        /// <summary>
        /// An entry with no new message for longer than this is pruned, which is about eight
        /// heartbeat intervals at 1.5 s each.
        /// </summary>
        private const float StaleSeconds = 12f;
        /// <summary>
        /// Caps the reported eaten count and sizes the food bar array. The food sprite tables hold
        /// MaxFoodSlots + 1 entries, one for each count from 0 to 3.
        /// </summary>
        private const int MaxFoodSlots = 3;
        /// <summary>
        /// Positions and the far list are rebuilt at most this often, in unscaled seconds, instead
        /// of on every Collect call.
        /// </summary>
        private const float PositionsInterval = 0.15f;
        /// <summary>
        /// The sorted row order is rebuilt at most this often; PruneStale forces an earlier rebuild
        /// by zeroing nextOrderRebuild.
        /// </summary>
        private const float OrderRebuildInterval = 0.1f;

        /// <summary>
        /// Reflection handle to a non-public distance field on EnemyHud. VanillaPlateRange checks
        /// it for null before reading it.
        /// </summary>
        private static readonly FieldInfo FMaxShow =
            AccessTools.Field(typeof(EnemyHud), "m_maxShowDistance");

        /// <summary>
        /// Last message received from one remote player, stored by value in Statuses. Stamp is the
        /// local Time.time at receipt, and PruneStale compares against it.
        /// </summary>
        private struct Status
        {
            public string Name;
            public float Hp, Max;
            public float Eitr, EitrMax;
            public float Stam, StamMax;
            public bool Combat;
            /// <summary>
            /// 0 means all tracked gear is fine, 1 means some item is below 10% durability, and 2
            /// means some item is broken; see GearState.
            /// </summary>
            public int Gear;
            public bool Rested;
            /// <summary>
            /// Eaten count as received. LayoutNormal clamps it to 0..MaxFoodSlots before using it
            /// as an index into the sprite tables.
            /// </summary>
            public int Eaten;
            /// <summary>
            /// Food warning flag as computed by the sender's FoodInfo; false turns the food badge
            /// red.
            /// </summary>
            public bool FoodOk;
            public bool Overload;
            /// <summary>
            /// Activity code compared against the TeamActivity constants in ActivityIcon; any
            /// unmatched code shows no icon.
            /// </summary>
            public int Activity;
            public float Stamp;
        }

        /// <summary>
        /// Default row background, also used in compact mode when no synced player colour exists
        /// for the name.
        /// </summary>
        private static readonly Color RowBgColor = new Color(0f, 0f, 0f, 0.6f);
        private static readonly Color Red = new Color(1f, 0.2f, 0.2f, 1f);
        private static readonly Color StaminaColor = new Color(1f, 0.84f, 0.3f, 1f);
        private static readonly Color EitrColor = new Color(0.62f, 0.45f, 1f, 1f);
        private static readonly Color White = new Color(1f, 1f, 1f, 0.95f);

        /// <summary>
        /// Keyed by the sender's peer id, so two players with the same name get separate rows and
        /// each new message from a peer overwrites its entry.
        /// </summary>
        private static readonly Dictionary<long, Status> Statuses = new Dictionary<long, Status>();
        /// <summary>
        /// Keyed by player name, because map pins and live players are matched only by name. A live
        /// player's position overwrites the pin position under the same name, since it is written
        /// second.
        /// </summary>
        private static readonly Dictionary<string, Vector3> Positions = new Dictionary<string, Vector3>();
        /// <summary>
        /// Pin icon per player name, used by IconFor before falling back to a drawn person sprite.
        /// </summary>
        private static readonly Dictionary<string, Sprite> PinSprites = new Dictionary<string, Sprite>();
        /// <summary>
        /// Distance and name pairs for teammates beyond plate range, sorted nearest first. The list
        /// is kept between rebuilds, so frames without a rebuild still draw the previous markers.
        /// </summary>
        private static readonly List<KeyValuePair<float, string>> Far = new List<KeyValuePair<float, string>>();
        /// <summary>
        /// Sender ids in display order. Between rebuilds it can hold ids that were already pruned,
        /// so UpdatePanel looks up each id in Statuses before using it.
        /// </summary>
        private static readonly List<long> Order = new List<long>();
        /// <summary>
        /// Scratch list, needed because Statuses cannot have entries removed while it is being
        /// enumerated.
        /// </summary>
        private static readonly List<long> Stale = new List<long>();

        /// <summary>
        /// Pooled widgets for one panel row, plus cached values that avoid rewriting text every
        /// frame. Rows are created on demand and only hidden afterwards, never destroyed.
        /// </summary>
        private sealed class Row
        {
            public RectTransform Rt;
            public Image Bg;
            public NameLabel Name;
            public Image Sword;
            /// <summary>
            /// SwordBroken is null when no custom sprite exists; ApplySword then tints SwordBase
            /// red instead.
            /// </summary>
            public Sprite SwordBase, SwordBroken;
            public Image Bang;
            /// <summary>
            /// True when a custom combat sprite was loaded. Custom sprites are drawn untinted and
            /// drawn fallbacks are tinted; the Moon and Weight flags work the same way.
            /// </summary>
            public bool BangCustom;
            public Image Moon;
            public bool MoonCustom;
            public bool WeightCustom;
            public Image Dash;
            /// <summary>
            /// One thin bar per food slot; the length matches MaxFoodSlots.
            /// </summary>
            public Image[] Bars = new Image[3];
            public Image Weight;
            public Image Activity;
            public Image BarBg;
            public RectTransform Fill;
            public Image FillImage;
            public Text HpText;
            public Image FoodImg;
            public Image EitrBg;
            public RectTransform EitrFill;
            public Image StamBg;
            public RectTransform StamFill;
            /// <summary>
            /// Displayed eitr and stamina fractions in 0..1, eased toward the received values every
            /// frame.
            /// </summary>
            public float EitrShown, StamShown;
            /// <summary>
            /// Start at -1 so the first update always writes the HP text.
            /// </summary>
            public int LastHp = -1, LastMax = -1;
            /// <summary>
            /// Name last written during normal-mode measurement; UpdatePanel skips the text
            /// assignment when it matches.
            /// </summary>
            public string LastName;
            /// <summary>
            /// Records which font style the name label currently has, so a mode switch restyles the
            /// label once instead of every frame.
            /// </summary>
            public bool CompactApplied;
            /// <summary>
            /// Name and rounded width that the current truncation was computed for; null forces the
            /// truncation to be computed again.
            /// </summary>
            public string CompactKey;
        }

        /// <summary>
        /// Created lazily by EnsureCanvas and marked to survive scene loads, so it is built at most
        /// once per process.
        /// </summary>
        private static GameObject canvasGo;
        private static RectTransform canvasRoot, panelRt;
        private static readonly List<Row> Rows = new List<Row>();
        /// <summary>
        /// Panel offset from the canvas's top-right corner, recomputed every half second from the
        /// minimap rect; config offsets are added on top.
        /// </summary>
        private static Vector2 panelPos;
        /// <summary>
        /// Starts at -100 so that at startup Time.time - lastAttacked exceeds CombatSeconds and the
        /// player reads as out of combat.
        /// </summary>
        private static float lastAttacked = -100f;
        internal static float LastAttacked => lastAttacked;
        private static float nextLayout;
        private static float nextSend;
        /// <summary>
        /// Detects the change from having a local player to having none, so TeamActivity.Reset runs
        /// once per loss and not on every frame.
        /// </summary>
        private static bool hadPlayer;
        /// <summary>
        /// Earliest time an activity-triggered send may happen, which keeps rapid activity changes
        /// from flooding the RPC.
        /// </summary>
        private static float nextSendMin;
        /// <summary>
        /// Activity value in the last payload; a change from it triggers an early send.
        /// </summary>
        private static int lastSentActivity;
        private static float nextPositionsRebuild;
        private static Sprite[] foodSprites;
        private static Sprite[] foodNoFoodSprites;
        /// <summary>
        /// foodLoaded makes LoadFoodSprites run once; foodAny records whether any food sprite
        /// exists at all.
        /// </summary>
        private static bool foodLoaded;
        private static bool foodAny;
        private static float nextOrderRebuild;
        /// <summary>
        /// Layout sizes in panel units, before localScale is applied. A normal row puts the name at
        /// y 2, badges at y 4, the HP bar at y 27 with height 16, and the stat bars at y 44 with
        /// height 4, so the content ends at 48 within 52.
        /// </summary>
        private const float RowHeight = 52f;
        private const float StatBarHeight = 4f;
        private const float StatBarGap = 4f;
        private const float RowGap = 4f;
        /// <summary>
        /// Compact rows are a fixed 130 by 20 HP strip; the name is drawn outside the panel to the
        /// left.
        /// </summary>
        private const float CompactWidth = 130f;
        private const float CompactHeight = 20f;
        private const int NameFontSize = 17;
        private const int CompactNameFontSize = 19;
        private const float CompactNameGap = 4f;
        private const float CompactNameMinWidth = 12f;
        private const float BadgeSize = 18f;
        /// <summary>
        /// Badge x offsets from badgesX. The activity badge ends at 134 + 18 = 152, inside the
        /// 158-unit badge block.
        /// </summary>
        private const float SwordX = 0f;
        private const float CombatX = 26f;
        private const float MoonX = 52f;
        private const float FoodX = 78f;
        private const float WeightX = 108f;
        private const float ActivityX = 134f;
        private const float BadgeBlockWidth = 158f;
        private const float MinNameWidth = 40f;
        /// <summary>
        /// Minimum gap in seconds between activity-triggered sends.
        /// </summary>
        private const float MinSendGap = 0.3f;

        /// <summary>
        /// Clears statuses from any previous session and delays the first heartbeat by two seconds.
        /// The handler receives the sender id plus the name and payload strings.
        /// </summary>
        internal static void Register(ZRoutedRpc rpc)
        {
            Statuses.Clear();
            nextSend = Time.time + 2f;
            rpc.Register<string, string>(RpcName, RpcStatus);
        }

        /// <summary>
        /// Uses the invariant culture, so "12.5" parses the same on machines whose locale uses a
        /// decimal comma. On failure v is set to 0.
        /// </summary>
        private static bool TryF(string s, out float v)
        {
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        /// <summary>
        /// Example: "3;45.0;100.0;1;0;1;2;1;0;0;20.0;40.0;50.0;100.0" yields 45/100 health, in
        /// combat, gear 0, rested, two foods eaten, food OK, not overloaded, activity 0, eitr 20/40
        /// and stamina 50/100.
        /// </summary>
        private static void RpcStatus(long sender, string playerName, string payload)
        {
            // Rejects empty names, names longer than 64 characters and empty payloads before any
            // splitting happens.
            if (string.IsNullOrEmpty(playerName) || playerName.Length > 64 || string.IsNullOrEmpty(payload))
                return;
            // Ignores this peer's own uid, so the local player never gets a row even if its
            // broadcast is delivered back to it.
            if (sender == ZNet.GetUID())
                return;

            string[] f = payload.Split(';');
            int version;
            // The version must parse as an integer and be at least ProtocolVersion; any extra
            // trailing fields are ignored.
            if (f.Length < PayloadFields ||
                !int.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out version) ||
                version < ProtocolVersion)
                return;

            // Health, max health, gear and eaten are required; if any of them fails to parse, the
            // whole message is dropped.
            float hp, max, gear, eaten;
            if (!TryF(f[1], out hp) || !TryF(f[2], out max) ||
                !TryF(f[4], out gear) || !TryF(f[6], out eaten))
                return;

            // Activity is optional; an unparsable value falls back to 0.
            float activity;
            if (!TryF(f[9], out activity))
                activity = 0f;

            // Extended stats are best-effort. A failed parse leaves that value at 0, and a zero
            // max hides the matching bar.
            float eitr = 0f, eitrMax = 0f, stam = 0f, stamMax = 0f;
            if (f.Length >= ExtendedFields)
            {
                TryF(f[10], out eitr);
                TryF(f[11], out eitrMax);
                TryF(f[12], out stam);
                TryF(f[13], out stamMax);
            }

            // Field 4 carries the gear state and field 6 the eaten count, in the order SendStatus
            // writes them. A non-numeric value in either drops the whole message.
            Statuses[sender] = new Status
            {
                Name = playerName,
                Hp = hp,
                Max = max,
                Combat = f[3] == "1",
                Gear = (int)gear,
                Rested = f[5] == "1",
                Eaten = (int)eaten,
                FoodOk = f[7] == "1",
                Overload = f[8] == "1",
                Activity = (int)activity,
                Eitr = eitr,
                EitrMax = eitrMax,
                Stam = stam,
                StamMax = stamMax,
                Stamp = Time.time
            };
        }

        /// <summary>
        /// Formats with one decimal in the invariant culture, for example 12.34f becomes "12.3", so
        /// receivers can parse it with TryF.
        /// </summary>
        private static string F(float v)
        {
            return v.ToString("0.0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Flags are sent as "1" and "0", and RpcStatus reads only "1" as true.
        /// </summary>
        private static string B(bool v)
        {
            return v ? "1" : "0";
        }

        /// <summary>
        /// Builds the 14 fields in the exact order RpcStatus reads them and sends them to every
        /// peer through target 0. It does nothing while the routed RPC instance is missing.
        /// </summary>
        private static void SendStatus(Player player, int activity)
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null)
                return;

            int eaten;
            bool foodOk;
            FoodInfo(player, out eaten, out foodOk);

            string payload = ProtocolVersion.ToString() + ";" +
                             player.GetHealth().ToString("0.0", CultureInfo.InvariantCulture) + ";" +
                             player.GetMaxHealth().ToString("0.0", CultureInfo.InvariantCulture) + ";" +
                             B(Time.time - lastAttacked < CombatSeconds) + ";" +
                             GearState(player) + ";" +
                             B(IsRested(player)) + ";" +
                             eaten + ";" +
                             B(foodOk) + ";" +
                             B(player.IsEncumbered()) + ";" +
                             activity + ";" +
                             F(player.GetEitr()) + ";" +
                             F(player.GetMaxEitr()) + ";" +
                             F(player.GetStamina()) + ";" +
                             F(player.GetMaxStamina());
            // The player name travels as a separate RPC argument, so names containing ';' cannot
            // shift the payload fields.
            rpc.InvokeRoutedRPC(0, RpcName, player.GetPlayerName(), payload);
        }

        /// <summary>
        /// Records the time of the last real hit on the local player. Hits on other characters,
        /// hits with zero total damage and hits with no attacker do not count as combat.
        /// </summary>
        internal static void OnDamage(Character target, HitData hit)
        {
            if (target == null || hit == null || target != Player.m_localPlayer)
                return;
            if (hit.GetTotalDamage() <= 0f)
                return;
            if (hit.GetAttacker() == null)
                return;
            lastAttacked = Time.time;
        }

        /// <summary>
        /// Checks only items that use durability and are either in the first inventory row (y = 0)
        /// or equipped. It returns 2 at the first broken item; otherwise it returns 1 if any item
        /// is under 10%, for example 15 of 200 durability (7.5%).
        /// </summary>
        private static int GearState(Player player)
        {
            Inventory inv = player.GetInventory();
            if (inv == null)
                return 0;
            int state = 0;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (item == null || item.m_shared == null || !item.m_shared.m_useDurability)
                    continue;
                if (item.m_gridPos.y != 0 && !item.m_equipped)
                    continue;
                if (item.m_durability <= 0.001f)
                    return 2;
                float max = item.GetMaxDurability();
                if (max > 0f && item.m_durability / max < 0.1f)
                    state = 1;
            }
            return state;
        }

        /// <summary>
        /// Matches any active status effect whose object name contains "Rested", ignoring case.
        /// </summary>
        private static bool IsRested(Player player)
        {
            SEMan sem = player.GetSEMan();
            if (sem == null)
                return false;
            foreach (StatusEffect effect in sem.GetStatusEffects())
            {
                if (effect != null && effect.name.IndexOf("Rested", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Prefers a custom sprite from IconSet and otherwise fits a drawn fallback. Codes with no
        /// case return null, which hides the activity badge.
        /// </summary>
        private static Sprite ActivityIcon(int activity)
        {
            switch (activity)
            {
                case TeamActivity.Afk: return IconSet.Get("afk") ?? IconSet.Fit(IconDraw.Zzz());
                case TeamActivity.Cooking: return IconSet.Get("cooking") ?? IconSet.Fit(IconDraw.ChefHat());
                case TeamActivity.Building: return IconSet.Get("building") ?? IconSet.Fit(IconDraw.Hammer());
                case TeamActivity.Mining: return IconSet.Get("mining") ?? IconSet.Fit(IconDraw.Pickaxe());
                case TeamActivity.Fishing: return IconSet.Get("fishing") ?? IconSet.Fit(IconDraw.Fish());
                case TeamActivity.Chopping: return IconSet.Get("chopping") ?? IconSet.Fit(IconDraw.AxeIcon());
                default: return null;
            }
        }

        /// <summary>
        /// Eaten is capped at three. With all slots full, food is OK if any filling food is in the
        /// inventory. Otherwise it is OK only if the inventory holds a filling food whose shared
        /// name is not already eaten. Example: A and B eaten with only A carried gives false, while
        /// carrying C gives true.
        /// </summary>
        private static void FoodInfo(Player player, out int eaten, out bool foodOk)
        {
            List<Player.Food> foods = player.GetFoods();
            eaten = foods != null ? Mathf.Min(foods.Count, MaxFoodSlots) : 0;

            // Shared item names serve as food identity when comparing eaten foods with carried
            // ones.
            HashSet<string> eatenNames = new HashSet<string>();
            if (foods != null)
            {
                foreach (Player.Food food in foods)
                {
                    if (food != null && food.m_item != null && food.m_item.m_shared != null)
                        eatenNames.Add(food.m_item.m_shared.m_name);
                }
            }

            bool inv = false, unpicked = false;
            Inventory foodInv = player.GetInventory();
            if (foodInv != null)
            {
                foreach (ItemDrop.ItemData item in foodInv.GetAllItems())
                {
                    if (item == null || item.m_shared == null)
                        continue;
                    if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable)
                        continue;
                    // An item counts as filling if it restores any health, stamina or eitr.
                    bool fill = item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f;
                    if (!fill)
                        continue;
                    inv = true;
                    if (!eatenNames.Contains(item.m_shared.m_name))
                        unpicked = true;
                }
            }

            foodOk = eaten >= MaxFoodSlots ? inv : unpicked;
        }

        /// <summary>
        /// Per-frame driver. It sends first, then prunes, then draws. Without a local player it
        /// hides the panel and resets activity tracking once.
        /// </summary>
        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                if (hadPlayer)
                    TeamActivity.Reset();
                hadPlayer = false;
                HideAll();
                return;
            }

            hadPlayer = true;

            int activity = TeamActivity.Current(player);
            // Sends on the 1.5 s heartbeat, or earlier when the activity changes, but no sooner
            // than 0.3 s after the previous send. Example: a change 0.1 s after a send waits
            // another 0.2 s.
            if (Time.time >= nextSend || (activity != lastSentActivity && Time.time >= nextSendMin))
            {
                nextSend = Time.time + SendInterval;
                nextSendMin = Time.time + MinSendGap;
                lastSentActivity = activity;
                SendStatus(player, activity);
            }

            // Pruning runs even when the panel is hidden, so old entries do not reappear later.
            PruneStale();
            // Without a HUD context the panel is hidden, and the canvas is not created yet.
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

        /// <summary>
        /// Collects expired ids first and removes them afterwards. Any removal zeroes
        /// nextOrderRebuild, so the next panel update re-sorts without the pruned ids.
        /// </summary>
        private static void PruneStale()
        {
            Stale.Clear();
            foreach (KeyValuePair<long, Status> kvp in Statuses)
            {
                if (Time.time - kvp.Value.Stamp > StaleSeconds)
                    Stale.Add(kvp.Key);
            }
            for (int i = 0; i < Stale.Count; i++)
                Statuses.Remove(Stale[i]);
            if (Stale.Count > 0)
                nextOrderRebuild = 0f;
        }

        /// <summary>
        /// Does nothing after the first call. It uses a screen-space overlay at sorting order -10
        /// with constant pixel size, so panel units equal pixels before localScale. The panel's
        /// anchor and pivot are at the top right, so anchoredPosition is an offset from that
        /// corner. The panel starts inactive.
        /// </summary>
        private static void EnsureCanvas()
        {
            if (canvasGo != null)
                return;
            canvasGo = new GameObject("Icons_TeamHUD");
            Object.DontDestroyOnLoad(canvasGo);
            Canvas canvas = canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = -10;
            CanvasScaler scaler = canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
            scaler.scaleFactor = 1f;
            canvasRoot = (RectTransform)canvasGo.transform;

            GameObject panelGo = new GameObject("TeamPanel", typeof(RectTransform));
            panelGo.transform.SetParent(canvasRoot, false);
            panelRt = (RectTransform)panelGo.transform;
            panelRt.anchorMin = new Vector2(1f, 1f);
            panelRt.anchorMax = new Vector2(1f, 1f);
            panelRt.pivot = new Vector2(1f, 1f);
            panelGo.SetActive(false);
        }

        /// <summary>
        /// The panel is the only visual this class owns outside HudMarkers, so hiding everything
        /// means hiding the panel.
        /// </summary>
        private static void HideAll()
        {
            HidePanel();
        }

        /// <summary>
        /// A positive IconsShowBeyond setting wins. Otherwise it reads EnemyHud's distance through
        /// reflection, and if that is unavailable it returns 30.
        /// </summary>
        private static float VanillaPlateRange()
        {
            float own = Plugin.IconsShowBeyond.Value;
            if (own > 0f)
                return own;
            EnemyHud hud = EnemyHud.instance;
            if (hud != null && FMaxShow != null)
            {
                object v = FMaxShow.GetValue(hud);
                if (v is float)
                    return (float)v;
            }
            return 30f;
        }

        /// <summary>
        /// Adds map pins of player type first, so teammates known only from the map still get a
        /// position. Live players seen in the world then overwrite those positions by name. The
        /// local player is skipped by name, and live players also by reference.
        /// </summary>
        private static void BuildPositions(Player me)
        {
            Positions.Clear();
            PinSprites.Clear();
            string myName = me.GetPlayerName();

            List<Minimap.PinData> pins = MapAccess.Pins();
            if (pins != null)
            {
                for (int i = 0; i < pins.Count; i++)
                {
                    Minimap.PinData pin = pins[i];
                    if (pin == null || pin.m_type != Minimap.PinType.Player)
                        continue;
                    if (string.IsNullOrEmpty(pin.m_name) || pin.m_name == myName)
                        continue;
                    Positions[pin.m_name] = pin.m_pos;
                    if (pin.m_icon != null)
                        PinSprites[pin.m_name] = pin.m_icon;
                }
            }

            List<Player> players = Player.GetAllPlayers();
            if (players != null)
            {
                for (int i = 0; i < players.Count; i++)
                {
                    Player other = players[i];
                    if (other == null || other == me)
                        continue;
                    string name = other.GetPlayerName();
                    if (string.IsNullOrEmpty(name) || name == myName)
                        continue;
                    Positions[name] = other.transform.position;
                }
            }
        }

        /// <summary>
        /// Uses the teammate's map pin sprite or a drawn person sprite, recoloured with the synced
        /// player colour when one exists. If the recolour returns null, the untinted sprite is
        /// used.
        /// </summary>
        private static Sprite IconFor(string name)
        {
            Sprite icon;
            if (!PinSprites.TryGetValue(name, out icon))
                icon = IconDraw.Person();

            Color c;
            if (ColorSync.TryGetPlayerColor(name, out c))
            {
                Sprite tinted = SpriteRecolor.Armor(icon, c);
                if (tinted != null)
                    return tinted;
            }
            return icon;
        }

        /// <summary>
        /// Adds a marker for each of the nearest teammates beyond plate range. Rebuilds are timed
        /// with unscaled time, so they do not depend on the game's time scale.
        /// </summary>
        internal static void Collect(HudContext c)
        {
            if (!Plugin.ShowTeammateIcons.Value)
                return;

            if (Time.unscaledTime >= nextPositionsRebuild)
            {
                nextPositionsRebuild = Time.unscaledTime + PositionsInterval;
                BuildPositions(c.Player);

                float range = VanillaPlateRange();
                Far.Clear();
                foreach (KeyValuePair<string, Vector3> kvp in Positions)
                {
                    float distance = Vector3.Distance(c.PlayerPos, kvp.Value);
                    if (distance > range)
                        Far.Add(new KeyValuePair<float, string>(distance, kvp.Key));
                }
                // Sorting nearest first means the count limit below keeps the closest far
                // teammates.
                if (Far.Count > 1)
                {
                    Far.Sort(delegate (KeyValuePair<float, string> a, KeyValuePair<float, string> b)
                    { return a.Key.CompareTo(b.Key); });
                }
            }

            if (Far.Count == 0)
                return;

            // Config values are clamped: 1 to 8 markers, a size of at least 8 and opacity in 0..1.
            // Example: a max of 3 with five far teammates shows the three nearest.
            int count = Mathf.Clamp(Plugin.TeammateIconMax.Value, 1, 8);
            float size = Mathf.Max(8f, Plugin.TeammateIconSize.Value);
            Color color = new Color(1f, 1f, 1f, Mathf.Clamp01(Plugin.TeammateIconOpacity.Value));
            bool clamp = Plugin.IconsClampToEdge.Value;

            for (int i = 0; i < Far.Count && i < count; i++)
            {
                string name = Far[i].Value;
                // Every name in Far is also in Positions, because both are rebuilt together. The
                // marker is raised 2.3 units above the stored position.
                Vector3 worldPos = Positions[name] + Vector3.up * 2.3f;
                string text = UiUtil.FormatDistance(Far[i].Key);
                HudMarkers.Add(c, IconFor(name), color, size, worldPos, text, clamp);
            }
        }

        /// <summary>
        /// Grows the pool until the index exists, so row i keeps its widgets across frames.
        /// </summary>
        private static Row GetRow(int index)
        {
            while (Rows.Count <= index)
                Rows.Add(CreateRow());
            return Rows[index];
        }

        private static Image Icon(Transform parent, string name, Sprite sprite)
        {
            Image img = UiUtil.MakeImage(parent, name, White);
            img.sprite = sprite;
            img.preserveAspect = true;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>
        /// Builds every widget for one row under panelRt, so EnsureCanvas must already have run.
        /// Children added later draw on top, which is why HpText comes after Fill and shows over
        /// the health fill.
        /// </summary>
        private static Row CreateRow()
        {
            Row row = new Row();
            row.Bg = UiUtil.MakeImage(panelRt, "Row", RowBgColor);
            row.Bg.raycastTarget = false;
            row.Rt = row.Bg.rectTransform;
            row.Rt.anchorMin = new Vector2(0f, 1f);
            row.Rt.anchorMax = new Vector2(0f, 1f);
            row.Rt.pivot = new Vector2(0f, 1f);

            row.Name = new NameLabel(row.Rt, "Name", NameFontSize, TextAnchor.MiddleLeft, UiUtil.ValheimYellow);

            Sprite swordSprite = IconSet.Get("sword");
            row.SwordBase = swordSprite ?? IconSet.Fit(IconDraw.Sword());
            row.SwordBroken = IconSet.Get("sword_broken");
            row.Sword = Icon(row.Rt, "Sword", row.SwordBase);

            Sprite moonSprite = IconSet.Get("rested");
            row.MoonCustom = moonSprite != null;
            row.Moon = Icon(row.Rt, "Rested", moonSprite ?? IconSet.Fit(IconDraw.Moon()));
            Sprite weightSprite = IconSet.Get("overload");
            row.WeightCustom = weightSprite != null;
            row.Weight = Icon(row.Rt, "Overload", weightSprite ?? IconSet.Fit(IconDraw.Weight()));
            row.Activity = Icon(row.Rt, "Activity", IconDraw.Zzz());

            Sprite bangSprite = IconSet.Get("combat");
            row.BangCustom = bangSprite != null;
            row.Bang = Icon(row.Rt, "Combat", bangSprite ?? IconSet.Fit(IconDraw.Bang()));

            for (int i = 0; i < MaxFoodSlots; i++)
            {
                row.Bars[i] = UiUtil.MakeImage(row.Rt, "Food" + i, White);
                row.Bars[i].raycastTarget = false;
            }

            row.Dash = UiUtil.MakeImage(row.Rt, "FoodNone", White);
            row.Dash.raycastTarget = false;

            // Sprites load before the FoodImg decision. Because loading happens once, every row
            // agrees on whether it has a food icon.
            LoadFoodSprites();
            if (foodAny)
                row.FoodImg = Icon(row.Rt, "FoodIcon", null);

            row.BarBg = UiUtil.MakeImage(row.Rt, "BarBg", new Color(0f, 0f, 0f, 0.6f));
            row.BarBg.raycastTarget = false;

            row.EitrBg = UiUtil.MakeImage(row.Rt, "EitrBg", new Color(0f, 0f, 0f, 0.6f));
            row.EitrBg.raycastTarget = false;
            row.EitrFill = MakeStatFill(row.EitrBg, "EitrFill", EitrColor);

            row.StamBg = UiUtil.MakeImage(row.Rt, "StamBg", new Color(0f, 0f, 0f, 0.6f));
            row.StamBg.raycastTarget = false;
            row.StamFill = MakeStatFill(row.StamBg, "StamFill", StaminaColor);

            row.FillImage = UiUtil.MakeImage(row.BarBg.transform, "Fill", new Color(0.3f, 0.85f, 0.3f, 1f));
            row.FillImage.raycastTarget = false;
            row.Fill = row.FillImage.rectTransform;
            row.Fill.anchorMin = new Vector2(0f, 0f);
            row.Fill.anchorMax = new Vector2(1f, 1f);
            row.Fill.offsetMin = new Vector2(1f, 1f);
            row.Fill.offsetMax = new Vector2(-1f, -1f);

            row.HpText = UiUtil.MakeText(row.BarBg.transform, "Hp", "", 12, TextAnchor.MiddleCenter, UiUtil.ValheimYellow);
            UiUtil.Stretch(row.HpText.rectTransform, 0f);
            UiUtil.AddOutline(row.HpText);
            return row;
        }

        /// <summary>
        /// Stretches the fill inside its background with a one-unit inset. UpdatePanel later sets
        /// its width by moving anchorMax.x.
        /// </summary>
        private static RectTransform MakeStatFill(Image bg, string name, Color color)
        {
            Image img = UiUtil.MakeImage(bg.transform, name, color);
            img.raycastTarget = false;
            RectTransform r = img.rectTransform;
            r.anchorMin = new Vector2(0f, 0f);
            r.anchorMax = new Vector2(1f, 1f);
            r.offsetMin = new Vector2(1f, 1f);
            r.offsetMax = new Vector2(-1f, -1f);
            return r;
        }
        /// <summary>
        /// Index i is the eaten count from 0 to 3; each count can have a normal sprite and a
        /// "_nofood" sprite.
        /// </summary>
        private static void LoadFoodSprites()
        {
            if (foodLoaded)
                return;
            foodLoaded = true;
            foodSprites = new Sprite[MaxFoodSlots + 1];
            foodNoFoodSprites = new Sprite[MaxFoodSlots + 1];
            for (int i = 0; i <= MaxFoodSlots; i++)
            {
                foodSprites[i] = IconSet.Get("food_" + i);
                foodNoFoodSprites[i] = IconSet.Get("food_" + i + "_nofood");
                if (foodSprites[i] != null || foodNoFoodSprites[i] != null)
                    foodAny = true;
            }
        }

        /// <summary>
        /// Does nothing before EnsureCanvas has created the panel, and deactivates it only when it
        /// is active.
        /// </summary>
        private static void HidePanel()
        {
            if (panelRt != null && panelRt.gameObject.activeSelf)
                panelRt.gameObject.SetActive(false);
        }

        /// <summary>
        /// Ignores null, because FoodImg exists only when food sprites were found. It toggles only
        /// on an actual change.
        /// </summary>
        private static void Show(Component c, bool on)
        {
            if (c == null)
                return;
            if (c.gameObject.activeSelf != on)
                c.gameObject.SetActive(on);
        }

        private static void Show(GameObject go, bool on)
        {
            if (go.activeSelf != on)
                go.SetActive(on);
        }

        /// <summary>
        /// Rough width used when layout reports none. Example: "Ragnar" at size 17 gives 6 × 17 ×
        /// 0.56 = 57.12.
        /// </summary>
        private static float EstimateWidth(string s, int fontSize)
        {
            return s.Length * fontSize * 0.56f;
        }

        /// <summary>
        /// Sorts by name, ignoring case, and breaks ties by sender id so same-named players keep a
        /// fixed order. Ids missing from Statuses sort as empty names, which puts them first.
        /// </summary>
        private static int CompareByName(long a, long b)
        {
            Status sa;
            string na = Statuses.TryGetValue(a, out sa) ? sa.Name : "";
            Status sb;
            string nb = Statuses.TryGetValue(b, out sb) ? sb.Name : "";
            int cmp = string.Compare(na, nb, System.StringComparison.OrdinalIgnoreCase);
            return cmp == 0 ? a.CompareTo(b) : cmp;
        }

        /// <summary>
        /// Rebuilds the order when due, sizes the panel from the widest name, fills each row, then
        /// hides any pooled rows beyond the shown count.
        /// </summary>
        private static void UpdatePanel(Player player)
        {
            if (Time.unscaledTime >= nextOrderRebuild)
            {
                nextOrderRebuild = Time.unscaledTime + OrderRebuildInterval;
                Order.Clear();
                foreach (KeyValuePair<long, Status> kvp in Statuses)
                    Order.Add(kvp.Key);
                Order.Sort(CompareByName);
            }

            // Never more rows than statuses, and never more than the configured limit clamped to
            // 1..8.
            int shown = Mathf.Min(Order.Count, Mathf.Clamp(Plugin.TeamPanelMaxRows.Value, 1, 8));
            if (shown == 0)
            {
                HidePanel();
                return;
            }
            if (!panelRt.gameObject.activeSelf)
                panelRt.gameObject.SetActive(true);

            float scale = Mathf.Clamp(Plugin.TeamPanelScale.Value, 0.3f, 3f);
            // Compact mode is chosen when the clamped scale falls below the configured threshold.
            bool compact = scale < Plugin.TeamPanelCompactBelow.Value;

            // Reads the minimap rect only twice a second, but applies the config offsets and scale
            // every frame.
            if (Time.unscaledTime >= nextLayout)
            {
                nextLayout = Time.unscaledTime + 0.5f;
                ComputePanelPosition();
            }
            panelRt.anchoredPosition = panelPos + new Vector2(Plugin.TeamPanelOffsetX.Value, Plugin.TeamPanelOffsetY.Value);
            panelRt.localScale = Vector3.one * scale;

            float maxName = 0f;
            if (!compact)
            {
                // Normal mode only. Names are written here so preferredWidth reflects the current
                // text before the widest one is chosen.
                for (int i = 0; i < shown; i++)
                {
                    Row nr = GetRow(i);
                    Status stFit;
                    string nameFit = Statuses.TryGetValue(Order[i], out stFit) ? stFit.Name : "";
                    
                    if (nr.LastName != nameFit) 
                    {
                        nr.LastName = nameFit;
                        nr.Name.text = nameFit;
                    }
                    float w = nr.Name.preferredWidth;
                    // preferredWidth can be 0 before layout has run, so the estimate stands in for
                    // it; every name counts as at least MinNameWidth.
                    if (w <= 0.5f)
                        w = EstimateWidth(nameFit, NameFontSize);
                    maxName = Mathf.Max(maxName, w, MinNameWidth);
                }
            }
            // Example: a widest name of 57.12 gives badgesX 81.12 and width max(220, 81.12 + 158 +
            // 10) = 249.12.
            float badgesX = 10f + maxName + 14f;
            float width = compact ? CompactWidth : Mathf.Max(220f, badgesX + BadgeBlockWidth + 10f);
            float rowHeight = compact ? CompactHeight : RowHeight;
            // Three normal rows give a height of 3 × 56 - 4 = 164, with no gap after the last row.
            panelRt.sizeDelta = new Vector2(width, shown * (rowHeight + RowGap) - RowGap);

            for (int i = 0; i < shown; i++)
            {
                Status st;
                if (!Statuses.TryGetValue(Order[i], out st))
                    continue;
                string name = st.Name;
                Row row = GetRow(i);
                Show(row.Rt, true);
                row.Rt.anchoredPosition = new Vector2(0f, -(i * (rowHeight + RowGap)));
                row.Rt.sizeDelta = new Vector2(width, rowHeight);

                // A max health at or below 0.01 shows an empty bar instead of dividing by it.
                float frac = st.Max > 0.01f ? Mathf.Clamp01(st.Hp / st.Max) : 0f;
                row.Fill.anchorMax = new Vector2(frac, 1f);
                row.FillImage.color = new Color(0.85f, 0.15f, 0.15f, 1f);

                float targetE = st.EitrMax > 0.5f ? Mathf.Clamp01(st.Eitr / st.EitrMax) : 0f;
                float targetS = st.StamMax > 0.5f ? Mathf.Clamp01(st.Stam / st.StamMax) : 0f;
                // Frame-rate independent easing. At 60 fps, 1 - e^(-12 × 0.0167) ≈ 0.18, so about
                // 18% of the remaining gap closes each frame, at the same per-second rate for any
                // frame rate.
                float smoothing = 1f - Mathf.Exp(-12f * Time.unscaledDeltaTime);
                row.EitrShown = Mathf.Lerp(row.EitrShown, targetE, smoothing);
                row.StamShown = Mathf.Lerp(row.StamShown, targetS, smoothing);
                row.EitrFill.anchorMax = new Vector2(row.EitrShown, 1f);
                row.StamFill.anchorMax = new Vector2(row.StamShown, 1f);

                if (compact)
                    LayoutCompact(row, name, width, rowHeight);
                else
                    LayoutNormal(row, st, width, rowHeight, maxName, badgesX);

                // Rounds up, so 44.2 health reads as 45. The text is rebuilt only when either
                // number changes.
                int curHp = Mathf.CeilToInt(st.Hp);
                int curMax = Mathf.CeilToInt(st.Max);
                if (row.LastHp != curHp || row.LastMax != curMax) 
                {
                    row.LastHp = curHp;
                    row.LastMax = curMax;
                    row.HpText.text = curHp + "/" + curMax;
                }
            }
            // Pooled rows past the shown count stay alive but are hidden.
            for (int i = shown; i < Rows.Count; i++)
                Show(Rows[i].Rt, false);
        }

        /// <summary>
        /// Tints the row with the player's synced colour at alpha 0.9, hides every badge, text and
        /// stat bar, and stretches the HP bar across the row with a 3-unit inset.
        /// </summary>
        private static void LayoutCompact(Row row, string name, float w, float h)
        {
            Color tint;
            row.Bg.color = ColorSync.TryGetPlayerColor(name, out tint)
                ? new Color(tint.r, tint.g, tint.b, 0.9f)
                : RowBgColor;

            Show(row.Sword, false);
            Show(row.Bang, false);
            Show(row.Moon, false);
            Show(row.Weight, false);
            Show(row.Activity, false);
            Show(row.Dash, false);
            for (int i = 0; i < MaxFoodSlots; i++)
                Show(row.Bars[i], false);
            Show(row.HpText, false);
            Show(row.EitrBg, false);
            Show(row.StamBg, false);
            Show(row.FoodImg, false);

            UiUtil.TopLeft(row.BarBg.rectTransform, 3f, 3f, w - 6f, h - 6f);
            LayoutCompactName(row, name, w, h);
        }

        /// <summary>
        /// Draws the name outside the panel, to the left. The available width runs from the
        /// screen's left edge, or from the minimap's left edge when the bar lies right of it, to
        /// the bar. Screen pixels are converted back to panel units with the bar's on-screen scale.
        /// Example: a 124-unit bar shown 62 px wide gives scale 0.5; with the bar at x 400 and the
        /// map at x 300, the width is 100 / 0.5 - 4 = 196.
        /// </summary>
        private static void LayoutCompactName(Row row, string name, float w, float h)
        {
            Rect panel = MapAccess.SmallMapScreenRect();
            Rect bar = UiUtil.ScreenRect(row.BarBg.rectTransform);
            float scale = bar.width / Mathf.Max(1f, w - 6f);
            float maxWidth = 0f;
            if (scale > 0.001f)
            {
                float panelLeft = panel.width > 1f && bar.xMin > panel.xMin ? panel.xMin : 0f;
                maxWidth = (bar.xMin - panelLeft) / scale - CompactNameGap;
            }

            // If less than the minimum width is available, the name is hidden instead of being
            // squeezed.
            if (maxWidth < CompactNameMinWidth)
            {
                Show(row.Name.gameObject, false);
                return;
            }
            Show(row.Name.gameObject, true);

            if (!row.CompactApplied)
            {
                row.Name.SetStyle(CompactNameFontSize, TextAnchor.MiddleRight);
                row.CompactApplied = true;
                row.CompactKey = null;
            }
            // Rounding the width keeps sub-unit changes from re-running truncation.
            string key = name + "|" + Mathf.RoundToInt(maxWidth);
            if (row.CompactKey != key)
            {
                row.CompactKey = key;
                string shown = name;
                row.Name.text = shown;
                // Drops one character at a time until the text fits; it can end up empty.
                while (shown.Length > 0 && row.Name.preferredWidth > maxWidth)
                {
                    shown = shown.Substring(0, shown.Length - 1);
                    row.Name.text = shown;
                }
            }
            // A negative x places the right-aligned label just left of the row's own rect.
            UiUtil.TopLeft(row.Name.rectTransform, -1f - maxWidth, 0f, maxWidth, h);
        }

        /// <summary>
        /// Coming back from compact mode, restores the normal style and the full name, and resyncs
        /// LastName. Compact truncation changed the text without updating LastName, so the
        /// measurement loop could otherwise keep the shortened text.
        /// </summary>
        private static void LayoutNormal(Row row, Status st, float w, float h, float nameW, float badgesX)
        {
            row.Bg.color = RowBgColor;
            if (row.CompactApplied)
            {
                row.Name.SetStyle(NameFontSize, TextAnchor.MiddleLeft);
                row.CompactApplied = false;
                row.CompactKey = null;
                row.Name.text = st.Name;
                row.LastName = st.Name;
            }
            Show(row.Name.gameObject, true);
            UiUtil.TopLeft(row.Name.rectTransform, 10f, 2f, nameW + 10f, 24f);

            Show(row.Sword, true);
            UiUtil.TopLeft(row.Sword.rectTransform, badgesX + SwordX, 4f, BadgeSize, BadgeSize);
            // The blink phase flips every half second of unscaled time.
            bool blink = (int)(Time.unscaledTime * 2f) % 2 == 0;
            ApplySword(row, st.Gear, blink);
            Show(row.Bang, st.Combat);
            UiUtil.TopLeft(row.Bang.rectTransform, badgesX + CombatX, 4f, BadgeSize, BadgeSize);
            // Custom sprites keep their own colours; drawn fallbacks get a fixed tint.
            row.Bang.color = row.BangCustom ? Color.white : Red;

            Show(row.Moon, st.Rested);
            UiUtil.TopLeft(row.Moon.rectTransform, badgesX + MoonX, 4f, BadgeSize, BadgeSize);
            row.Moon.color = row.MoonCustom ? Color.white : new Color(0.7f, 0.85f, 1f, 1f);

            // Food shows as one of three forms: a per-count sprite, up to three thin bars, or a
            // dash when nothing is eaten. When food is not OK, the "_nofood" sprite is preferred;
            // without one, the normal sprite is tinted red.
            float foodX = badgesX + FoodX;
            Color foodColor = st.FoodOk ? White : Red;
            int eatenCount = Mathf.Clamp(st.Eaten, 0, MaxFoodSlots);
            Sprite foodSprite = null;
            Color foodTint = Color.white;
            if (foodAny)
            {
                if (!st.FoodOk)
                    foodSprite = foodNoFoodSprites[eatenCount];
                if (foodSprite == null)
                {
                    foodSprite = foodSprites[eatenCount];
                    if (foodSprite != null && !st.FoodOk)
                        foodTint = Red;
                }
            }
            // The icon also needs FoodImg, which exists only if food sprites were found when the
            // row was created.
            bool useIcon = foodSprite != null && row.FoodImg != null;
            Show(row.FoodImg, useIcon);
            if (useIcon)
            {
                if (row.FoodImg.sprite != foodSprite)
                    row.FoodImg.sprite = foodSprite;
                UiUtil.TopLeft(row.FoodImg.rectTransform, foodX, 4f, BadgeSize, BadgeSize);
                row.FoodImg.color = foodTint;
            }
            for (int i = 0; i < MaxFoodSlots; i++)
            {
                bool on = !useIcon && i < eatenCount;
                Show(row.Bars[i], on);
                if (on)
                {
                    // Bars are 4 units wide and spaced 7 apart, at foodX, foodX + 7 and foodX +
                    // 14.
                    UiUtil.TopLeft(row.Bars[i].rectTransform, foodX + i * 7f, 4f, 4f, BadgeSize);
                    row.Bars[i].color = foodColor;
                }
            }
            Show(row.Dash, !useIcon && eatenCount == 0);
            if (!useIcon && eatenCount == 0)
            {
                // The dash is vertically centred in the badge band: 4 + (18 - 4) / 2 = 11.
                UiUtil.TopLeft(row.Dash.rectTransform, foodX, 11f, BadgeSize, 4f);
                row.Dash.color = foodColor;
            }

            Show(row.Weight, st.Overload);
            UiUtil.TopLeft(row.Weight.rectTransform, badgesX + WeightX, 4f, BadgeSize, BadgeSize);
            row.Weight.color = row.WeightCustom ? Color.white : new Color(1f, 0.65f, 0.2f, 1f);

            // The sprite is assigned only on change; a null sprite hides the badge.
            Sprite actSprite = ActivityIcon(st.Activity);
            Show(row.Activity, actSprite != null);
            if (actSprite != null)
            {
                if (row.Activity.sprite != actSprite)
                    row.Activity.sprite = actSprite;
                UiUtil.TopLeft(row.Activity.rectTransform, badgesX + ActivityX, 4f, BadgeSize, BadgeSize);
                row.Activity.color = White;
            }

            Show(row.HpText, true);
            // Example: with w 249.12, statW = (249.12 - 12 - 4) × 0.5 = 116.56, so eitr starts at
            // x 6 and stamina at 126.56.
            UiUtil.TopLeft(row.BarBg.rectTransform, 6f, 27f, w - 12f, 16f);
            float statW = (w - 12f - StatBarGap) * 0.5f;
            float statY = 44f;
            // A stat bar appears only when the peer sent a max above 0.5, which requires the
            // extended fields.
            Show(row.EitrBg, st.EitrMax > 0.5f);
            UiUtil.TopLeft(row.EitrBg.rectTransform, 6f, statY, statW, StatBarHeight);
            Show(row.StamBg, st.StamMax > 0.5f);
            UiUtil.TopLeft(row.StamBg.rectTransform, 6f + statW + StatBarGap, statY, statW, StatBarHeight);
        }

        /// <summary>
        /// Gear 2 always looks broken, and gear 1 alternates with the blink phase. The broken look
        /// uses the custom broken sprite if there is one, and a red tint otherwise.
        /// </summary>
        private static void ApplySword(Row row, int gear, bool blinkRed)
        {
            Sprite sprite = row.SwordBase;
            Color color = Color.white;
            if (gear == 2 || (gear == 1 && blinkRed))
            {
                if (row.SwordBroken != null)
                    sprite = row.SwordBroken;
                else
                    color = Red;
            }
            if (row.Sword.sprite != sprite)
                row.Sword.sprite = sprite;
            row.Sword.color = color;
        }

        /// <summary>
        /// Converts the minimap rect from screen pixels into an offset from the canvas's top-right
        /// corner by subtracting the screen size; yMax is treated as the map's top edge. Left of
        /// map: the panel's right edge sits 6 px left of the map and its top is level with the map
        /// top. Otherwise the panel sits 6 px below the map, right-aligned with it. Example: a 1920
        /// × 1080 screen with map xMin 1700 and yMax 1060 gives (-226, -20).
        /// </summary>
        private static void ComputePanelPosition()
        {
            Rect map = MapAccess.SmallMapScreenRect();
            if (Plugin.TeamPanelPosition.Value == TeamPanelPlacement.LeftOfMap)
            {
                panelPos = new Vector2(map.xMin - 6f - Screen.width, map.yMax - Screen.height);
                return;
            }
            panelPos = new Vector2(map.xMax - Screen.width, map.yMin - 6f - Screen.height);
        }
    }
}
