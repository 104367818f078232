/*
 * Iconsee's entry point: it binds every setting into static config entries that the other modules
 * read directly, hands each networked module's RPC registration to Net, patches game methods with
 * Harmony, then drives all modules from one per-frame loop. Awake sets everything up in a fixed
 * order: logger, then config, then registrations and patches, and finally event hooks, so static
 * state exists before any module reads it. Each LateUpdate runs the module ticks in array order,
 * each inside its own try/catch. Errors are logged only once per module, exception type and
 * message through a shared set, so an error repeated every frame does not flood the log.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Brimevel.Iconsee
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Besides identifying the plugin to BepInEx, this string is also the Harmony instance id
        /// passed in Awake.
        /// </summary>
        public const string PluginGuid = "melrorio.Iconsee.valheim";
        public const string PluginName = "Iconsee";
        public const string PluginVersion = "1.2.0";

        /// <summary>
        /// Assigned first thing in Awake; TryPatch, ReportOnce and the warning after the sign patch
        /// all write through it, so none of them can run before Awake.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// These entries stay null until BindConfig runs and are then read as Plugin.X.Value by
        /// other modules. ColorSync.Tick, for example, reads IconArmorColor every frame, so a tick
        /// that ran before binding would throw.
        /// </summary>
        internal static ConfigEntry<LanguageMode> LanguageSetting;
        internal static ConfigEntry<string> IconArmorColor;
        internal static ConfigEntry<bool> RecolorOwnArrow;
        internal static ConfigEntry<string> TrackedMapColor;
        internal static ConfigEntry<float> Opacity;
        internal static ConfigEntry<float> IconSize;
        internal static ConfigEntry<KeyboardShortcut> ToggleKey;
        internal static ConfigEntry<bool> ShowLabel;
        internal static ConfigEntry<bool> ClampToEdge;
        internal static ConfigEntry<float> HideWithin;
        internal static ConfigEntry<float> HeightOffset;
        internal static ConfigEntry<bool> BehindPlayer;
        internal static ConfigEntry<KeyboardShortcut> PlaceMarkKey;
        internal static ConfigEntry<float> TempMarkSeconds;
        internal static ConfigEntry<string> TempMarkColor;
        internal static ConfigEntry<float> TempMarkOpacity;
        internal static ConfigEntry<float> TempMarkSize;
        internal static ConfigEntry<bool> ShowShipMarkers;
        internal static ConfigEntry<bool> ShowTeammateIcons;
        internal static ConfigEntry<float> TeammateIconOpacity;
        internal static ConfigEntry<float> TeammateIconSize;
        internal static ConfigEntry<int> TeammateIconMax;
        internal static ConfigEntry<float> IconsShowBeyond;
        internal static ConfigEntry<bool> IconsClampToEdge;
        internal static ConfigEntry<bool> ShowTeamPanel;
        internal static ConfigEntry<int> TeamPanelMaxRows;
        internal static ConfigEntry<TeamPanelPlacement> TeamPanelPosition;
        internal static ConfigEntry<float> TeamPanelOffsetX;
        internal static ConfigEntry<float> TeamPanelOffsetY;
        internal static ConfigEntry<float> TeamPanelScale;
        internal static ConfigEntry<float> TeamPanelCompactBelow;
        internal static ConfigEntry<bool> DeathChatMessages;
        internal static ConfigEntry<bool> SignStyle;
        internal static ConfigEntry<bool> SkipIntro;
        internal static ConfigEntry<float> PanelX;
        internal static ConfigEntry<float> PanelY;
        internal static ConfigEntry<bool> DebugLayout;
        internal static ConfigEntry<bool> CombatEnabled;
        internal static ConfigEntry<bool> CombatAltCursor;
        internal static ConfigEntry<string> CombatExtraBosses;
        internal static ConfigEntry<KeyboardShortcut> CombatToggleKey;
        internal static ConfigEntry<KeyCode> CombatGamepadKey;
        internal static ConfigEntry<float> CombatPanelScale;

        // Errors already written to the log (each module/error only once).
        private static readonly HashSet<string> Reported = new HashSet<string>();

        // Per-frame module updates and their names for the log.
        private static readonly Action[] Ticks = new Action[]
        {
            Net.Tick, MapUI.Tick, TrackedPins.Tick, TempMarks.Tick, ColorSync.Tick,
            ShipMarkers.Tick, QuickPin.Tick, HudMarkers.Tick, TeamHud.Tick, SignTweaks.Tick,
            CombatSync.Tick, CombatCursor.Tick, CombatPanel.Tick
        };

        /// <summary>
        /// Parallel to Ticks: the name at index i labels the module at Ticks[i] in ReportOnce.
        /// Adding a module to one array without the other at the same index mislabels errors, or
        /// throws inside the catch block if the names array is shorter.
        /// </summary>
        private static readonly string[] TickNames = new string[]
        {
            "Net", "MapUI", "TrackedPins", "TempMarks", "ColorSync",
            "ShipMarkers", "QuickPin", "HudMarkers", "TeamHud", "SignTweaks",
            "CombatSync", "CombatCursor", "CombatPanel"
        };

        /// <summary>
        /// Called once from Awake, before any registration, patch or tick, so every static entry is
        /// set before the modules dereference it. Ranged entries carry an AcceptableValueRange that
        /// BepInEx keeps the value within.
        /// </summary>
        private void BindConfig()
        {
            LanguageSetting = Config.Bind("General", "Language", LanguageMode.Auto,
                "Interface language: Auto (follow the game), English, Russian.\nЯзык интерфейса: Auto (как в игре), English, Russian.");

            // Read every frame by ColorSync.Tick. A change is detected by comparing the string
            // with the last one seen, then it is parsed with or without a leading '#'. An empty or
            // unparsable value becomes "no color", which restores the default look, and it is
            // broadcast to others as an empty string.
            IconArmorColor = Config.Bind("Player", "IconArmorColor", "",
                "Color of the sword and shield on your player icon (what your teammates see), HEX RRGGBB. Empty = default look. The body of the icon always stays red. Usually set with the palette on the map.\nЦвет меча и щита на вашей иконке игрока (её видят тиммейты), HEX RRGGBB. Пусто = стандартный вид. Тело иконки всегда остаётся красным. Обычно выбирается палитрой на карте.");
            // ColorSync checks this every 4 frames. While a color is set and this is on, the own
            // arrow is recolored. Switching it off after a recolor restores the arrow once and
            // then leaves it alone.
            RecolorOwnArrow = Config.Bind("Player", "RecolorOwnArrow", true,
                "Also paint your own arrow on your map/minimap in the chosen color.\nТакже красить вашу собственную стрелку на карте и мини-карте в выбранный цвет.");

            // Stored as HEX text rather than a Color, the same format ColorSync.TryParseHex
            // accepts.
            TrackedMapColor = Config.Bind("TrackedPins", "MapColor", "FF2A2A",
                "Color of tracked pins on the map and minimap (HEX RRGGBB).\nЦвет маршрутных меток на карте и мини-карте (HEX RRGGBB).");
            Opacity = Config.Bind("TrackedPins", "Opacity", 0.35f, new ConfigDescription(
                "On-screen icon opacity (0 = invisible, 1 = solid).\nПрозрачность иконки на экране (0 — невидима, 1 — непрозрачная).",
                new AcceptableValueRange<float>(0f, 1f)));
            IconSize = Config.Bind("TrackedPins", "Size", 32f, new ConfigDescription(
                "On-screen icon size in pixels.\nРазмер иконки на экране в пикселях.",
                new AcceptableValueRange<float>(8f, 128f)));
            ToggleKey = Config.Bind("TrackedPins", "ToggleKey", new KeyboardShortcut(KeyCode.F7),
                "Key that temporarily hides/shows all tracked on-screen icons.\nКлавиша для временного скрытия/показа всех экранных иконок маршрутных меток.");
            ShowLabel = Config.Bind("TrackedPins", "ShowLabel", true,
                "Show pin name and distance under the icon.\nПоказывать название метки и расстояние под иконкой.");
            ClampToEdge = Config.Bind("TrackedPins", "ClampToScreenEdge", true,
                "If the pin is off-screen, keep the icon at the screen edge pointing to it.\nЕсли метка вне экрана, держать иконку у края экрана в её сторону.");
            HideWithin = Config.Bind("TrackedPins", "HideWithinMeters", 8f, new ConfigDescription(
                "Hide the icon when you are closer than this many meters.\nСкрывать иконку, когда вы ближе указанного числа метров.",
                new AcceptableValueRange<float>(0f, 500f)));
            HeightOffset = Config.Bind("TrackedPins", "HeightOffset", 2f, new ConfigDescription(
                "Height above ground where the icon is anchored (meters).\nВысота над землёй, к которой привязана иконка (метры).",
                new AcceptableValueRange<float>(0f, 50f)));
            BehindPlayer = Config.Bind("TrackedPins", "BehindPlayer", true,
                "Draw on-screen markers behind your character (the character covers them exactly by its silhouette). Turn off if markers near the character disappear.\nРисовать экранные метки позади вашего персонажа (персонаж закрывает их ровно по своему силуэту). Выключите, если метки рядом с персонажем пропадают.");

            PlaceMarkKey = Config.Bind("TempMarker", "PlaceKey", new KeyboardShortcut(KeyCode.F6),
                "Place a temporary blue marker on whatever is under your crosshair (a mob, a player, a ship, the ground). It appears on the map and on the screen for everyone with the mod, follows moving targets, replaces your previous one and disappears by itself.\nПоставить временную синюю метку на то, что в прицеле (моб, игрок, корабль, земля). Она появляется на карте и на экране у всех игроков с модом, следует за движущейся целью, стирает вашу прежнюю метку и сама пропадает.");
            TempMarkSeconds = Config.Bind("TempMarker", "Seconds", 10f, new ConfigDescription(
                "How long the temporary marker lasts (seconds).\nСколько секунд живёт временная метка.",
                new AcceptableValueRange<float>(3f, 300f)));
            TempMarkColor = Config.Bind("TempMarker", "Color", "1E6BFF",
                "Color of temporary markers (HEX RRGGBB).\nЦвет временных меток (HEX RRGGBB).");
            TempMarkOpacity = Config.Bind("TempMarker", "Opacity", 0.95f, new ConfigDescription(
                "Opacity of temporary markers on the screen (0–1).\nНепрозрачность временных меток на экране (0–1).",
                new AcceptableValueRange<float>(0.1f, 1f)));
            TempMarkSize = Config.Bind("TempMarker", "Size", 44f, new ConfigDescription(
                "Size of temporary markers in pixels.\nРазмер временных меток в пикселях.",
                new AcceptableValueRange<float>(12f, 128f)));

            ShowShipMarkers = Config.Bind("Ships", "ShowShipMarkers", true,
                "Show markers of ships on the map and minimap. Toggled by the ship button on the map.\nПоказывать метки кораблей на карте и мини-карте. Переключается кнопкой кораблика на карте.");

            ShowTeammateIcons = Config.Bind("Team", "ShowTeammateIcons", true,
                "Show a semi-transparent player icon on screen for teammates who are so far that the vanilla name plate is gone.\nПоказывать на экране полупрозрачную иконку игрока для тиммейтов, которые так далеко, что ванильная плашка пропала.");
            TeammateIconOpacity = Config.Bind("Team", "TeammateIconOpacity", 0.6f, new ConfigDescription(
                "Opacity of the teammate icons (0–1).\nПрозрачность иконок тиммейтов (0–1).",
                new AcceptableValueRange<float>(0f, 1f)));
            TeammateIconSize = Config.Bind("Team", "TeammateIconSize", 30f, new ConfigDescription(
                "Size of the teammate icons in pixels.\nРазмер иконок тиммейтов в пикселях.",
                new AcceptableValueRange<float>(8f, 128f)));
            // Limited to 1..8. With the default 3, only the three nearest teammates beyond the
            // show distance get icons.
            TeammateIconMax = Config.Bind("Team", "TeammateIconMax", 3, new ConfigDescription(
                "How many teammate icons are shown at once (the nearest ones).\nСколько иконок тиммейтов показывать одновременно (самых ближних).",
                new AcceptableValueRange<int>(1, 8)));
            // The value 0 is a special case meaning automatic, not a distance of zero meters.
            IconsShowBeyond = Config.Bind("Team", "IconsShowBeyond", 0f, new ConfigDescription(
                "Show the icons beyond this distance (m). 0 = automatic: the vanilla name plate range.\nПоказывать иконки дальше этого расстояния (м). 0 = автоматически: дальность ванильной плашки.",
                new AcceptableValueRange<float>(0f, 500f)));
            IconsClampToEdge = Config.Bind("Team", "IconsClampToScreenEdge", true,
                "If a teammate is off-screen, keep the icon at the screen edge pointing to them.\nЕсли тиммейт вне экрана, держать иконку у края экрана в его сторону.");
            ShowTeamPanel = Config.Bind("Team", "ShowTeamPanel", true,
                "Show the teammates panel (name, HP, status badges).\nПоказывать панель тиммейтов (ник, HP, значки состояния).");
            TeamPanelMaxRows = Config.Bind("Team", "TeamPanelMaxRows", 3, new ConfigDescription(
                "How many teammates the panel shows.\nСколько тиммейтов показывает панель.",
                new AcceptableValueRange<int>(1, 8)));
            TeamPanelPosition = Config.Bind("Team", "TeamPanelPosition", TeamPanelPlacement.BelowMap,
                "Where the teammates panel is placed: BelowMap (default) or LeftOfMap.\nГде расположена панель тиммейтов: BelowMap (под картой, по умолчанию) или LeftOfMap (слева от карты).");
            TeamPanelScale = Config.Bind("Team", "TeamPanelScale", 0.75f, new ConfigDescription(
                "Teammates panel size. Below TeamPanelCompactBelow only the HP bar is shown, on a background of the player's map color.\nРазмер панели тиммейтов. Ниже TeamPanelCompactBelow остаётся только полоска HP на фоне цвета игрока с карты.",
                new AcceptableValueRange<float>(0.3f, 3f)));
            // Compared against TeamPanelScale. With the defaults 0.75 and 0.6 the full panel
            // shows, and lowering the scale to 0.5 switches to the HP-bar-only mode.
            TeamPanelCompactBelow = Config.Bind("Team", "TeamPanelCompactBelow", 0.6f, new ConfigDescription(
                "Panel size below which the compact mode (HP bar only) turns on.\nРазмер панели, ниже которого включается компактный режим (только полоска HP).",
                new AcceptableValueRange<float>(0.3f, 3f)));
            TeamPanelOffsetX = Config.Bind("Team", "TeamPanelOffsetX", 0f,
                "Fine-tune: shift the teammates panel horizontally (px, + = right).\nПодстройка: сдвиг панели тиммейтов по горизонтали (px, + = вправо).");
            TeamPanelOffsetY = Config.Bind("Team", "TeamPanelOffsetY", 0f,
                "Fine-tune: shift the teammates panel vertically (px, + = up). Use it if the panel overlaps status effect icons.\nПодстройка: сдвиг панели тиммейтов по вертикали (px, + = вверх). Пригодится, если панель перекрывает значки эффектов.");

            // Checked only on the sending side, in DeathMessages.OnDamage and OnPlayerDeath. A
            // receiver with this off still adds incoming death lines to its chat, because the RPC
            // handler does not read the setting.
            DeathChatMessages = Config.Bind("Extras", "DeathChatMessages", true,
                "Write who or what killed a player to the chat (\"<cause> humiliated <name>\", a falling tree: \"A tree penetrated <name>\").\nПисать в чат, кто или что убило игрока («<причина> унизил <ник>», упавшее дерево: «Дерево проникло в <ник>»).");
            SignStyle = Config.Bind("Extras", "SignStyle", true,
                "Visual color and size presets when you edit a sign (they insert the usual <color>/<size> tags into the sign text).\nВизуальные пресеты цвета и размера при редактировании таблички (вставляют в текст таблички обычные теги <color>/<size>).");
            SkipIntro = Config.Bind("Extras", "SkipIntro", false,
                "EXPERIMENTAL: try to skip the intro video shown before the main menu. Off by default — if the menu gets stuck after enabling it, turn it back off.\nПропуск вступительного ролика перед главным меню. По умолчанию выключено.");

            PanelX = Config.Bind("UI", "PanelOffsetX", 0f,
                "Fine-tune: shift the color/ship panels on the map horizontally (px, + = right).\n" +
                "Подстройка: сдвиг панелей цвета и кораблика на карте по горизонтали (px, + = вправо).");
            PanelY = Config.Bind("UI", "PanelOffsetY", 0f,
                "Fine-tune: shift the color/ship panels on the map vertically (px, + = up).\n" +
                "Подстройка: сдвиг панелей цвета и кораблика на карте по вертикали (px, + = вверх).");
            DebugLayout = Config.Bind("UI", "DebugLayout", false,
                "Write the structure of the vanilla map icon column to the log once (for diagnosing panel placement).\n" +
                "Один раз записать в лог структуру ванильной колонки значков карты (для диагностики положения панелей).");

            CombatEnabled = Config.Bind("Combat", "Enabled", true,
                "Combat analyzer: your DPS, boss fight records shared with everyone with the mod, and the ranking.\nБоевой анализатор: ваш DPS, записи боёв с боссами, общие для всех с модом, и рейтинг.");
            CombatAltCursor = Config.Bind("Combat", "AltCursor", true,
                "Holding Alt frees the mouse cursor, so the analyzer panel can be clicked and scrolled.\nУдержание Alt освобождает курсор мыши, чтобы по панели анализатора можно было щёлкать и прокручивать её.");
            CombatExtraBosses = Config.Bind("Combat", "ExtraBosses", "",
                "Extra boss prefab names whose fights are recorded and ranked, comma-separated.\nДополнительные префабы боссов, бои с которыми записываются и идут в рейтинг, через запятую.");
            CombatToggleKey = Config.Bind("Combat", "ToggleKey", new KeyboardShortcut(KeyCode.F8),
                "Key that opens and closes the combat analyzer panel.\nКлавиша, открывающая и закрывающая панель боевого анализатора.");
            CombatGamepadKey = Config.Bind("Combat", "GamepadKey", KeyCode.None,
                "Gamepad button that opens and closes the panel (None = off).\nКнопка геймпада, открывающая и закрывающая панель (None — выключено).");
            CombatPanelScale = Config.Bind("Combat", "PanelScale", 1f, new ConfigDescription(
                "Combat analyzer panel size.\nРазмер панели боевого анализатора.",
                new AcceptableValueRange<float>(0.5f, 3f)));
        }

        /// <summary>
        /// Order matters here. Log must exist before BindConfig and TryPatch can warn, and config
        /// must be bound before patches or ticks read it. Event hooks come last.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            BindConfig();

            // Each callback takes a ZRoutedRpc and registers that module's RPC handlers.
            // ColorSync's also clears known player colors and delays its first broadcast by 3
            // seconds, and DeathMessages' forgets the last remembered hit.
            Net.Add(ColorSync.Register);
            Net.Add(TempMarks.Register);
            Net.Add(ShipMarkers.Register);
            Net.Add(TeamHud.Register);
            Net.Add(DeathMessages.Register);
            Net.Add(CombatSync.Register);

            // A single Harmony instance applies every patch below as well as the combat patches
            // applied by CombatPatches.Apply.
            Harmony harmony = new Harmony(PluginGuid);
            // The method is looked up with an explicit parameter list so that exactly the PinData
            // overload of RemovePin is patched.
            TryPatch(harmony, typeof(Minimap), "RemovePin", new Type[] { typeof(Minimap.PinData) }, typeof(MinimapPatches), "RemovePinPostfix", false, false);
            // With null argument types the method is found by name alone. This one is patched as a
            // prefix, so it runs before the game's middle-click handling.
            TryPatch(harmony, typeof(Minimap), "OnMapMiddleClick", null, typeof(MinimapPatches), "MiddleClickPrefix", true, false);
            TryPatch(harmony, typeof(Chat), "SendPing", new Type[] { typeof(Vector3) }, typeof(ChatPatches), "SendPingPrefix", true, false);
            // The same DamagePostfix is attached here and to Player below. This one goes through
            // the base Character method, so it covers mobs and players alike.
            TryPatch(harmony, typeof(Character), "ApplyDamage", null, typeof(CharacterPatches), "DamagePostfix", false, false);
            // declaredOnly is true: this patch applies only if Player declares its own
            // ApplyDamage. Otherwise it is skipped without a warning and the Character patch above
            // remains the only hook.
            TryPatch(harmony, typeof(Player), "ApplyDamage", null, typeof(CharacterPatches), "DamagePostfix", false, true);
            TryPatch(harmony, typeof(Player), "OnDeath", null, typeof(PlayerPatches), "DeathPostfix", false, false);
            TryPatch(harmony, typeof(Attack), "DoMeleeAttack", null, typeof(AttackPatches), "MeleePostfix", false, false);
            TryPatch(harmony, typeof(Player), "TryPlacePiece", new Type[] { typeof(Piece) }, typeof(PlayerPatches), "TryPlacePiecePostfix", false, false);
            TryPatch(harmony, typeof(Player), "RemovePiece", null, typeof(PlayerPatches), "RemovePiecePostfix", false, false);
            TryPatch(harmony, typeof(CookingStation), "OnUseItem", new Type[] { typeof(Humanoid), typeof(ItemDrop.ItemData) }, typeof(CookingStationPatches), "UseItemPostfix", false, false);
            TryPatch(harmony, typeof(CookingStation), "OnInteract", new Type[] { typeof(Humanoid) }, typeof(CookingStationPatches), "InteractPostfix", false, false);
            TryPatch(harmony, typeof(CookingStation), "OnAddFoodSwitch", new Type[] { typeof(Switch), typeof(Humanoid), typeof(ItemDrop.ItemData) }, typeof(CookingStationPatches), "AddFoodPostfix", false, false);
            TryPatch(harmony, typeof(TextInput), "RequestText", null, typeof(TextInputPatches), "SignRequestPostfix", false, false);
            // The sign patch is still attached on the line above. The warning only records that
            // the TextInput.m_panel field was not found, naming it after the localized prefix.
            if (!SignTweaks.Available)
                Log.LogWarning(Loc.T("log.fieldMissing") + "TextInput.m_panel");
            TryPatch(harmony, typeof(FejdStartup), "Start", null, typeof(FejdStartupPatches), "IntroSkipPrefix", true, false);
            SkipIntro = Config.Bind("Extras", "SkipIntro", false, "Пропускать вступительный ролик при запуске игры.");
            TryPatch(harmony, typeof(FejdStartup), "SetupGui", null, typeof(FejdStartupPatches), "IntroButtonPostfix", false, false);
            CombatPatches.Apply(harmony);

            MapAccess.CheckFields();
            // ColorSync.Tick also notices a changed string by itself. This handler additionally
            // zeroes nextBroadcast, so the next tick with a local player present sends the new
            // color at once instead of waiting up to 10 seconds.
            IconArmorColor.SettingChanged += (s, e) => ColorSync.OnOwnColorChanged();
            // Called by Unity once per frame just before rendering. It sits outside the LateUpdate
            // try/catch, so exceptions here do not go through ReportOnce.
            Application.onBeforeRender += CombatCursor.OnBeforeRender;
        }

        // Patch one method; a missing method or a failed patch only writes a warning.
        // declaredOnly: patch only a method declared in the type itself, silently skipped if there is none.
        private static void TryPatch(Harmony harmony, Type type, string method, Type[] args, Type patchClass, string patchName, bool prefix, bool declaredOnly)
        {
            // Used only in log messages. For example, patching Minimap's RemovePin yields
            // "Minimap.RemovePin".
            string target = type.Name + "." + method;
            try
            {
                // DeclaredMethod ignores inherited methods and Method also searches base types.
                // Passing null args matches by name only.
                MethodInfo original = declaredOnly
                    ? AccessTools.DeclaredMethod(type, method, args, null)
                    : AccessTools.Method(type, method, args, null);
                // A missing method is normal for declaredOnly targets such as Player.ApplyDamage,
                // so only non-declaredOnly lookups warn.
                if (original == null)
                {
                    if (!declaredOnly)
                        Log.LogWarning(Loc.T("log.patchMissing") + target);
                    return;
                }
                // The patch method is resolved by name on patchClass. A misspelled patchName
                // surfaces as an exception and lands in the catch below.
                HarmonyMethod patch = new HarmonyMethod(patchClass, patchName, null);
                // The prefix flag places the patch in Harmony's prefix slot; otherwise it goes in
                // the postfix slot. Only one of the two is ever set.
                if (prefix)
                    harmony.Patch(original, patch, null, null, null);
                else
                    harmony.Patch(original, null, patch, null, null);
            }
            catch (Exception e)
            {
                // Only the message is logged, not the stack trace. Awake then goes on to the next
                // patch, so one failed hook leaves the others working.
                Log.LogWarning(Loc.T("log.patchFailed") + target + " — " + e.Message);
            }
        }

        /// <summary>
        /// Unity calls LateUpdate after all Update calls of the frame, so every module ticks once
        /// per frame in Ticks order, with Net first and CombatPanel last.
        /// </summary>
        private void LateUpdate()
        {
            for (int i = 0; i < Ticks.Length; i++)
            {
                try
                {
                    // Each module is isolated by its own try/catch. If MapUI throws, ColorSync and
                    // the rest still run that frame, and MapUI is tried again on the next frame.
                    Ticks[i]();
                }
                catch (Exception e)
                {
                    ReportOnce(TickNames[i], e);
                }
            }
        }

        internal static void ReportOnce(string module, Exception ex)
        {
            // HashSet.Add returns false for a key already present, so only the first occurrence is
            // logged. The key joins module, exception type name and message. A
            // NullReferenceException thrown by MapUI every frame is logged once, while a different
            // message from the same module is logged again.
            if (Reported.Add(module + ex.GetType().Name + ex.Message))
                Log.LogError(Loc.T("log.error") + module + "\n" + (ex == null ? null : ex.ToString()));
        }
    }
}
