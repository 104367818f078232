/*
 * Hooks the mod into the game. Awake reads the settings into static ConfigEntry fields that other
 * modules read, and hands each network module's Register method to Net. It then applies Harmony
 * patches one by one through TryPatch, which records each result in PatchReport for a single
 * summary log line. The patch methods are thin forwarders that pass the hooked game call's
 * arguments on to TrackedPins, TeamHud, DeathMessages, NewRecipes and other modules, each inside
 * its own try/catch. LateUpdate drives the modules every frame through the Ticks array, and all
 * failures go through ReportOnce so a repeating error is logged only once.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Icons
{
    /// <summary>
    /// PluginGuid is also used as the Harmony instance id in Awake, so every patch applied here is
    /// grouped under it.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "melrorio.Iconsee.valheim";
        public const string PluginName = "Iconsee";
        public const string PluginVersion = "1.0.2";

        /// <summary>
        /// Set first thing in Awake. TryPatch and ReportOnce write through it, so nothing may log
        /// before Awake runs.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;

        /// <summary>
        /// Bound in BindConfig and read directly by the modules as shared static state, so each
        /// entry is null until Awake has called BindConfig.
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
        internal static ConfigEntry<bool> LearnFromContainers;
        internal static ConfigEntry<bool> RepairAllOnClick;
        internal static ConfigEntry<bool> SignStyle;
        internal static ConfigEntry<bool> NewBadges;
        internal static ConfigEntry<bool> SkipIntro;
        internal static ConfigEntry<float> PanelX;
        internal static ConfigEntry<float> PanelY;
        internal static ConfigEntry<bool> DebugLayout;

        void Awake()
        {
            // Must come before BindConfig and the patches, since TryPatch logs through Log when a
            // method is missing or fails.
            Log = Logger;
            // Binding here, before the rest of Awake, matters because the SettingChanged
            // subscription below dereferences IconArmorColor, which stays null until this call.
            BindConfig();

            // Each module's Register method goes to Net during Awake; Net.Tick itself only runs
            // later, from LateUpdate.
            Net.Add(ColorSync.Register);
            Net.Add(TempMarks.Register);
            Net.Add(ShipMarkers.Register);
            Net.Add(TeamHud.Register);
            Net.Add(DeathMessages.Register);

            // A single Harmony instance serves all patches; TryPatch receives it as a parameter
            // instead of creating its own.
            var harmony = new Harmony(PluginGuid);
            // The argument list picks the RemovePin overload that takes a PinData, which is why
            // RemovePinPostfix can read that pin as __0.
            TryPatch(harmony, typeof(Minimap), "RemovePin", new[] { typeof(Minimap.PinData) },
                     nameof(RemovePinPostfix));
            // These are prefixes, not postfixes: MiddleClickPrefix returns false to stop the
            // vanilla map middle click or chat ping whenever a tracked pin under the cursor was
            // toggled instead. A null argument list leaves the overload unspecified.
            TryPatch(harmony, typeof(Minimap), "OnMapMiddleClick", null, nameof(MiddleClickPrefix), postfix: false);
            TryPatch(harmony, typeof(Chat), "SendPing", new[] { typeof(Vector3) }, nameof(MiddleClickPrefix), postfix: false);
            // Character.ApplyDamage is patched for all characters. The Player line uses
            // declaredOnly, so it patches only an ApplyDamage that Player itself declares; when
            // there is none it is skipped with no warning and no report entry.
            TryPatch(harmony, typeof(Character), "ApplyDamage", null, nameof(DamagePostfix));
            TryPatch(harmony, typeof(Player), "ApplyDamage", null, nameof(DamagePostfix), declaredOnly: true);
            TryPatch(harmony, typeof(Player), "OnDeath", null, nameof(DeathPostfix));
            // Tree and both rock types only feed TeamHud, tagged "tree" or "rock"; MineRock and
            // MineRock5 share one postfix.
            TryPatch(harmony, typeof(TreeBase), "Damage", null, nameof(TreeDamagePostfix));
            TryPatch(harmony, typeof(MineRock), "Damage", null, nameof(RockDamagePostfix));
            TryPatch(harmony, typeof(MineRock5), "Damage", null, nameof(RockDamagePostfix));
            TryPatch(harmony, typeof(InventoryGui), "OnRepairPressed", null, nameof(RepairPostfix));
            TryPatch(harmony, typeof(BuildUiPieceButton), "Setup", null, nameof(BuildButtonSetupPostfix));
            // BuildUi is resolved by name at runtime. When it is absent, the hover hook is not
            // installed and the warning below is logged instead of a report entry.
            var buildUi = AccessTools.TypeByName("BuildUi");
            if (buildUi != null)
            {
                TryPatch(harmony, buildUi, "OnHoverPiece", new[] { typeof(BuildUiPieceButton) }, nameof(BuildHoverPostfix));
            }
            else
            {
                // Loc.T supplies the localized prefix; the rest of the message is fixed text
                // naming the missing hook.
                Log.LogWarning(Loc.T("log.patchMissing") + "BuildUi.OnHoverPiece — «new» у построек не будет сниматься наведением.");
            }
            TryPatch(harmony, typeof(InventoryGui), "AddRecipeToList", null, nameof(RecipeRowPostfix));
            // The repair patch above is applied either way. This check only decides whether to
            // warn, and AfterRepairPressed itself returns early when the reflected methods are
            // missing.
            if (!RepairAll.Available)
            {
                Log.LogWarning(Loc.T("log.fieldMissing") + "InventoryGui.RepairOneItem/HaveRepairableItems");
            }
            // As with repair, SignTweaks.Available only controls the warning; RequestText is
            // patched regardless.
            TryPatch(harmony, typeof(TextInput), "RequestText", null, nameof(SignRequestPostfix));
            if (!SignTweaks.Available)
            {
                Log.LogWarning(Loc.T("log.fieldMissing") + "TextInput.m_panel");
            }
            // IntroSkipPrefix returns void, so FejdStartup.Start still runs after it.
            // IntroButtonPostfix runs once SetupGui has returned.
            TryPatch(harmony, typeof(FejdStartup), "Start", null, nameof(IntroSkipPrefix), postfix: false);
            SkipIntro = Config.Bind("Extras", "SkipIntro", false,
                "Пропускать вступительный ролик при запуске игры.");
            TryPatch(harmony, typeof(FejdStartup), "SetupGui", null, nameof(IntroButtonPostfix));
            MapAccess.CheckFields();

            // Any change to the armor color value after startup is passed on to
            // ColorSync.OnOwnColorChanged.
            IconArmorColor.SettingChanged += delegate { ColorSync.OnOwnColorChanged(); };

            Log.LogInfo(Loc.T("log.loaded") + " v" + PluginVersion);
            // Summary of every TryPatch call, for example "MineRock5.Damage=OK;
            // TextInput.RequestText=OK"; a declaredOnly method that is not found adds no entry.
            Log.LogInfo("Icons: patches — " + string.Join("; ", PatchReport.ToArray()));
        }

        /// <summary>
        /// Holds the keys ReportOnce builds from module, exception type and message. It is never
        /// cleared, so each distinct error text is logged once for the life of the process.
        /// </summary>
        static readonly HashSet<string> Reported = new HashSet<string>();
        /// <summary>
        /// Filled by TryPatch in call order and printed once at the end of Awake.
        /// </summary>
        static readonly List<string> PatchReport = new List<string>();

        /// <summary>
        /// LateUpdate calls these in this order every frame. Entry i must stay aligned with
        /// TickNames[i], which names the module when that tick throws.
        /// </summary>
        static readonly Action[] Ticks =
        {
            Net.Tick,
            MapUI.Tick,
            TrackedPins.Tick,
            TempMarks.Tick,
            ColorSync.Tick,
            ShipMarkers.Tick,
            QuickPin.Tick,
            HudMarkers.Tick,
            TeamHud.Tick,
            ContainerRecipes.Tick,
            SignTweaks.Tick,
            NewRecipes.Tick,
        };

        /// <summary>
        /// Must have the same length and order as Ticks (twelve entries each). A tick without a
        /// matching name here would make the catch block in LateUpdate itself throw an
        /// index-out-of-range error.
        /// </summary>
        static readonly string[] TickNames =
        {
            "Net", "MapUI", "TrackedPins", "TempMarks", "ColorSync", "ShipMarkers", "QuickPin", "HudMarkers",
            "TeamHud", "ContainerRecipes", "SignTweaks", "NewRecipes",
        };

        /// <summary>
        /// Each Bind takes section, key, default and description. Entries with an
        /// AcceptableValueRange are clamped by BepInEx to that range, for example Opacity stays
        /// within 0–1, while plain string, bool and offset entries are unconstrained.
        /// </summary>
        void BindConfig()
        {
            LanguageSetting = Config.Bind("General", "Language", LanguageMode.Auto,
                "Interface language: Auto (follow the game), English, Russian.\n" +
                "Язык интерфейса: Auto (как в игре), English, Russian.");

            // The empty default means no custom color; the handler set up in Awake reacts to later
            // changes of this value.
            IconArmorColor = Config.Bind("Player", "IconArmorColor", "",
                "Color of the sword and shield on your player icon (what your teammates see), HEX RRGGBB. " +
                "Empty = default look. The body of the icon always stays red. Usually set with the palette on the map.\n" +
                "Цвет меча и щита на вашей иконке игрока (её видят тиммейты), HEX RRGGBB. " +
                "Пусто = стандартный вид. Тело иконки всегда остаётся красным. Обычно выбирается палитрой на карте.");
            RecolorOwnArrow = Config.Bind("Player", "RecolorOwnArrow", true,
                "Also paint your own arrow on your map/minimap in the chosen color.\n" +
                "Также красить вашу собственную стрелку на карте и мини-карте в выбранный цвет.");

            TrackedMapColor = Config.Bind("TrackedPins", "MapColor", "FF2A2A",
                "Color of tracked pins on the map and minimap (HEX RRGGBB).\n" +
                "Цвет маршрутных меток на карте и мини-карте (HEX RRGGBB).");
            Opacity = Config.Bind("TrackedPins", "Opacity", 0.35f,
                new ConfigDescription("On-screen icon opacity (0 = invisible, 1 = solid).\n" +
                    "Прозрачность иконки на экране (0 — невидима, 1 — непрозрачная).",
                    new AcceptableValueRange<float>(0f, 1f)));
            IconSize = Config.Bind("TrackedPins", "Size", 32f,
                new ConfigDescription("On-screen icon size in pixels.\nРазмер иконки на экране в пикселях.",
                    new AcceptableValueRange<float>(8f, 128f)));
            ToggleKey = Config.Bind("TrackedPins", "ToggleKey", new KeyboardShortcut(KeyCode.F7),
                "Key that temporarily hides/shows all tracked on-screen icons.\n" +
                "Клавиша для временного скрытия/показа всех экранных иконок маршрутных меток.");
            ShowLabel = Config.Bind("TrackedPins", "ShowLabel", true,
                "Show pin name and distance under the icon.\nПоказывать название метки и расстояние под иконкой.");
            ClampToEdge = Config.Bind("TrackedPins", "ClampToScreenEdge", true,
                "If the pin is off-screen, keep the icon at the screen edge pointing to it.\n" +
                "Если метка вне экрана, держать иконку у края экрана в её сторону.");
            HideWithin = Config.Bind("TrackedPins", "HideWithinMeters", 8f,
                new ConfigDescription("Hide the icon when you are closer than this many meters.\n" +
                    "Скрывать иконку, когда вы ближе указанного числа метров.",
                    new AcceptableValueRange<float>(0f, 500f)));
            HeightOffset = Config.Bind("TrackedPins", "HeightOffset", 2f,
                new ConfigDescription("Height above ground where the icon is anchored (meters).\n" +
                    "Высота над землёй, к которой привязана иконка (метры).",
                    new AcceptableValueRange<float>(0f, 50f)));
            BehindPlayer = Config.Bind("TrackedPins", "BehindPlayer", true,
                "Draw on-screen markers behind your character (the character covers them exactly by its silhouette). " +
                "Turn off if markers near the character disappear.\n" +
                "Рисовать экранные метки позади вашего персонажа (персонаж закрывает их ровно по своему силуэту). " +
                "Выключите, если метки рядом с персонажем пропадают.");

            PlaceMarkKey = Config.Bind("TempMarker", "PlaceKey", new KeyboardShortcut(KeyCode.F6),
                "Place a temporary blue marker on whatever is under your crosshair (a mob, a player, a ship, the ground). " +
                "It appears on the map and on the screen for everyone with the mod, follows moving targets, replaces " +
                "your previous one and disappears by itself.\n" +
                "Поставить временную синюю метку на то, что в прицеле (моб, игрок, корабль, земля). " +
                "Она появляется на карте и на экране у всех игроков с модом, следует за движущейся целью, стирает вашу " +
                "прежнюю метку и сама пропадает.");
            TempMarkSeconds = Config.Bind("TempMarker", "Seconds", 10f,
                new ConfigDescription("How long the temporary marker lasts (seconds).\nСколько секунд живёт временная метка.",
                    new AcceptableValueRange<float>(3f, 300f)));
            TempMarkColor = Config.Bind("TempMarker", "Color", "1E6BFF",
                "Color of temporary markers (HEX RRGGBB).\nЦвет временных меток (HEX RRGGBB).");
            TempMarkOpacity = Config.Bind("TempMarker", "Opacity", 0.95f,
                new ConfigDescription("Opacity of temporary markers on the screen (0–1).\nНепрозрачность временных меток на экране (0–1).",
                    new AcceptableValueRange<float>(0.1f, 1f)));
            TempMarkSize = Config.Bind("TempMarker", "Size", 44f,
                new ConfigDescription("Size of temporary markers in pixels.\nРазмер временных меток в пикселях.",
                    new AcceptableValueRange<float>(12f, 128f)));

            ShowShipMarkers = Config.Bind("Ships", "ShowShipMarkers", true,
                "Show markers of ships on the map and minimap. Toggled by the ship button on the map.\n" +
                "Показывать метки кораблей на карте и мини-карте. Переключается кнопкой кораблика на карте.");

            ShowTeammateIcons = Config.Bind("Team", "ShowTeammateIcons", true,
                "Show a semi-transparent player icon on screen for teammates who are so far that the vanilla name plate is gone.\n" +
                "Показывать на экране полупрозрачную иконку игрока для тиммейтов, которые так далеко, что ванильная плашка пропала.");
            TeammateIconOpacity = Config.Bind("Team", "TeammateIconOpacity", 0.6f,
                new ConfigDescription("Opacity of the teammate icons (0–1).\nПрозрачность иконок тиммейтов (0–1).",
                    new AcceptableValueRange<float>(0f, 1f)));
            TeammateIconSize = Config.Bind("Team", "TeammateIconSize", 30f,
                new ConfigDescription("Size of the teammate icons in pixels.\nРазмер иконок тиммейтов в пикселях.",
                    new AcceptableValueRange<float>(8f, 128f)));
            TeammateIconMax = Config.Bind("Team", "TeammateIconMax", 3,
                new ConfigDescription("How many teammate icons are shown at once (the nearest ones).\n" +
                    "Сколько иконок тиммейтов показывать одновременно (самых ближних).",
                    new AcceptableValueRange<int>(1, 8)));
            IconsShowBeyond = Config.Bind("Team", "IconsShowBeyond", 0f,
                new ConfigDescription("Show the icons beyond this distance (m). 0 = automatic: the vanilla name plate range.\n" +
                    "Показывать иконки дальше этого расстояния (м). 0 = автоматически: дальность ванильной плашки.",
                    new AcceptableValueRange<float>(0f, 500f)));
            IconsClampToEdge = Config.Bind("Team", "IconsClampToScreenEdge", true,
                "If a teammate is off-screen, keep the icon at the screen edge pointing to them.\n" +
                "Если тиммейт вне экрана, держать иконку у края экрана в его сторону.");
            ShowTeamPanel = Config.Bind("Team", "ShowTeamPanel", true,
                "Show the teammates panel (name, HP, status badges).\nПоказывать панель тиммейтов (ник, HP, значки состояния).");
            TeamPanelMaxRows = Config.Bind("Team", "TeamPanelMaxRows", 3,
                new ConfigDescription("How many teammates the panel shows.\nСколько тиммейтов показывает панель.",
                    new AcceptableValueRange<int>(1, 8)));
            TeamPanelPosition = Config.Bind("Team", "TeamPanelPosition", TeamPanelPlacement.BelowMap,
                "Where the teammates panel is placed: BelowMap (default) or LeftOfMap.\n" +
                "Где расположена панель тиммейтов: BelowMap (под картой, по умолчанию) или LeftOfMap (слева от карты).");
            TeamPanelScale = Config.Bind("Team", "TeamPanelScale", 0.9f,
                new ConfigDescription(
                    "Teammates panel size. Below TeamPanelCompactBelow only the HP bar is shown, on a background of the player's map color.\n" +
                    "Размер панели тиммейтов. Ниже TeamPanelCompactBelow остаётся только полоска HP на фоне цвета игрока с карты.",
                    new AcceptableValueRange<float>(0.3f, 3f)));
            TeamPanelCompactBelow = Config.Bind("Team", "TeamPanelCompactBelow", 0.6f,
                new ConfigDescription(
                    "Panel size below which the compact mode (HP bar only) turns on.\n" +
                    "Размер панели, ниже которого включается компактный режим (только полоска HP).",
                    new AcceptableValueRange<float>(0.3f, 3f)));
            // The panel offsets have no range, so any pixel shift is accepted.
            TeamPanelOffsetX = Config.Bind("Team", "TeamPanelOffsetX", 0f,
                "Fine-tune: shift the teammates panel horizontally (px, + = right).\n" +
                "Подстройка: сдвиг панели тиммейтов по горизонтали (px, + = вправо).");
            TeamPanelOffsetY = Config.Bind("Team", "TeamPanelOffsetY", 0f,
                "Fine-tune: shift the teammates panel vertically (px, + = up). Use it if the panel overlaps status effect icons.\n" +
                "Подстройка: сдвиг панели тиммейтов по вертикали (px, + = вверх). Пригодится, если панель перекрывает значки эффектов.");

            DeathChatMessages = Config.Bind("Extras", "DeathChatMessages", true,
                "Write who or what killed a player to the chat (\"<cause> humiliated <name>\", a falling tree: \"A tree penetrated <name>\").\n" +
                "Писать в чат, кто или что убило игрока («<причина> унизил <ник>», упавшее дерево: «Дерево проникло в <ник>»).");
            LearnFromContainers = Config.Bind("Extras", "LearnFromContainers", true,
                "Learn recipes from items lying in an opened chest, not only from your inventory.\n" +
                "Изучать рецепты по предметам в открытом сундуке, а не только в инвентаре.");
            RepairAllOnClick = Config.Bind("Extras", "RepairAllOnClick", true,
                "The repair (hammer) button repairs all repairable items at once.\n" +
                "Кнопка починки (молоточек) чинит сразу все предметы, которые можно починить.");
            NewBadges = Config.Bind("Extras", "NewBadges", true,
                "Mark recipes and buildings learned during play with a small \"new\" badge until you click them (crafting) " +
                "or hover them (building).\n" +
                "Помечать значком \"new\" рецепты и постройки, узнанные в ходе игры, пока их не нажмёшь (крафт) или не наведёшь мышь (постройки).");
            SignStyle = Config.Bind("Extras", "SignStyle", true,
                "Visual color and size presets when you edit a sign (they insert the usual <color>/<size> tags into the sign text).\n" +
                "Визуальные пресеты цвета и размера при редактировании таблички (вставляют в текст таблички обычные теги <color>/<size>).");
            SkipIntro = Config.Bind("Extras", "SkipIntro", false,
                "EXPERIMENTAL: try to skip the intro video shown before the main menu. Off by default — if the menu gets " +
                "stuck after enabling it, turn it back off.\n" +
                "Пропуск вступительного ролика перед главным меню. По умолчанию выключено.");

            PanelX = Config.Bind("UI", "PanelOffsetX", 0f,
                "Fine-tune: shift the color/ship panels on the map horizontally (px, + = right).\n" +
                "Подстройка: сдвиг панелей цвета и кораблика на карте по горизонтали (px, + = вправо).");
            PanelY = Config.Bind("UI", "PanelOffsetY", 0f,
                "Fine-tune: shift the color/ship panels on the map vertically (px, + = up).\n" +
                "Подстройка: сдвиг панелей цвета и кораблика на карте по вертикали (px, + = вверх).");
            DebugLayout = Config.Bind("UI", "DebugLayout", false,
                "Write the structure of the vanilla map icon column to the log once (for diagnosing panel placement).\n" +
                "Один раз записать в лог структуру ванильной колонки значков карты (для диагностики положения панелей).");
        }

        /// <summary>
        /// Resolves type.method, wraps the Plugin static method named patchName, and applies it as
        /// a postfix or, with postfix false, as a prefix, so patchName must name a static method of
        /// Plugin whose parameters Harmony can inject. Each call adds exactly one PatchReport
        /// entry, except when a declaredOnly method is not found, which adds none. For example,
        /// type MineRock5 with method "Damage" gives the name "MineRock5.Damage" and, once patched,
        /// the entry "MineRock5.Damage=OK".
        /// </summary>
        static void TryPatch(Harmony harmony, Type type, string method, Type[] args, string patchName,
                             bool postfix = true, bool declaredOnly = false)
        {
            var name = type.Name + "." + method;
            try
            {
                // DeclaredMethod ignores inherited members, while Method also searches base types;
                // a null args matches by name alone.
                var original = declaredOnly
                    ? AccessTools.DeclaredMethod(type, method, args)
                    : AccessTools.Method(type, method, args);
                if (original == null)
                {
                    // A method missing under declaredOnly returns silently: no warning and no
                    // report entry.
                    if (!declaredOnly)
                    {
                        Log.LogWarning(Loc.T("log.patchMissing") + name);
                        PatchReport.Add(name + "=нет/missing");
                    }
                    return;
                }
                var m = new HarmonyMethod(typeof(Plugin), patchName);
                if (postfix)
                {
                    harmony.Patch(original, postfix: m);
                }
                else
                {
                    harmony.Patch(original, prefix: m);
                }
                PatchReport.Add(name + "=OK");
            }
            catch (Exception ex)
            {
                // Errors from both lookup and patching land here. The entry reads
                // "=ошибка/failed", and Awake goes on to the next TryPatch call.
                Log.LogWarning(Loc.T("log.patchFailed") + name + " — " + ex.Message);
                PatchReport.Add(name + "=ошибка/failed");
            }
        }

        /// <summary>
        /// In a Harmony prefix, returning false skips the patched method. When
        /// TrackedPins.TryToggleUnderCursor reports that it handled the click, the vanilla middle
        /// click or ping is suppressed. On an exception the prefix returns true, so vanilla
        /// behaviour is kept.
        /// </summary>
        public static bool MiddleClickPrefix()
        {
            try
            {
                return !TrackedPins.TryToggleUnderCursor();
            }
            catch (Exception ex)
            {
                ReportOnce("MiddleClick", ex);
                return true;
            }
        }

        /// <summary>
        /// Harmony injects the patched object as __instance and the first argument, the HitData, as
        /// __0. Both handlers share one try block, so if DeathMessages throws, TeamHud misses that
        /// hit.
        /// </summary>
        public static void DamagePostfix(Character __instance, HitData __0)
        {
            try
            {
                DeathMessages.OnDamage(__instance, __0);
                TeamHud.OnDamage(__instance, __0);
            }
            catch (Exception ex)
            {
                ReportOnce("Damage", ex);
            }
        }

        public static void TreeDamagePostfix(HitData __0)
        {
            try
            {
                TeamHud.OnResourceHit("tree", __0);
            }
            catch (Exception ex)
            {
                ReportOnce("TreeDamage", ex);
            }
        }

        /// <summary>
        /// Registered for both MineRock.Damage and MineRock5.Damage, so TeamHud receives the same
        /// "rock" tag from either.
        /// </summary>
        public static void RockDamagePostfix(HitData __0)
        {
            try
            {
                TeamHud.OnResourceHit("rock", __0);
            }
            catch (Exception ex)
            {
                ReportOnce("RockDamage", ex);
            }
        }

        /// <summary>
        /// Passes the dying Player to DeathMessages after the game's own OnDeath has run.
        /// </summary>
        public static void DeathPostfix(Player __instance)
        {
            try
            {
                DeathMessages.OnPlayerDeath(__instance);
            }
            catch (Exception ex)
            {
                ReportOnce("Death", ex);
            }
        }

        /// <summary>
        /// Every removed pin goes to TrackedPins first and then ShipMarkers; an exception in the
        /// first call skips the second.
        /// </summary>
        public static void RemovePinPostfix(Minimap.PinData __0)
        {
            try
            {
                TrackedPins.OnPinRemoved(__0);
                ShipMarkers.OnPinRemoved(__0);
            }
            catch (Exception ex)
            {
                ReportOnce("RemovePin", ex);
            }
        }

        /// <summary>
        /// __0 is the Piece passed to Setup, paired with the button being set up.
        /// </summary>
        public static void BuildButtonSetupPostfix(BuildUiPieceButton __instance, Piece __0)
        {
            try
            {
                NewRecipes.OnPieceButtonSetup(__instance, __0);
            }
            catch (Exception ex)
            {
                ReportOnce("BuildButtonSetup", ex);
            }
        }

        /// <summary>
        /// Installed only when BuildUi was found by name in Awake; __0 is the hovered button.
        /// </summary>
        public static void BuildHoverPostfix(BuildUiPieceButton __0)
        {
            try
            {
                NewRecipes.OnPieceHover(__0);
            }
            catch (Exception ex)
            {
                ReportOnce("BuildHover", ex);
            }
        }

        /// <summary>
        /// __1 and __2 are the second and third arguments of AddRecipeToList, the Recipe and its
        /// item data; the first argument is not used.
        /// </summary>
        public static void RecipeRowPostfix(InventoryGui __instance, Recipe __1, ItemDrop.ItemData __2)
        {
            try
            {
                NewRecipes.OnRecipeRowAdded(__instance, __1, __2);
            }
            catch (Exception ex)
            {
                ReportOnce("RecipeRow", ex);
            }
        }

        /// <summary>
        /// Runs after the vanilla repair handler; RepairAll then keeps repairing while repairable
        /// items remain, if enabled.
        /// </summary>
        public static void RepairPostfix(InventoryGui __instance)
        {
            try
            {
                RepairAll.AfterRepairPressed(__instance);
            }
            catch (Exception ex)
            {
                ReportOnce("Repair", ex);
            }
        }

        /// <summary>
        /// The first argument of RequestText is taken as a plain object and handed unchanged to
        /// SignTweaks.
        /// </summary>
        public static void SignRequestPostfix(object __0)
        {
            try
            {
                SignTweaks.OnRequestText(__0);
            }
            catch (Exception ex)
            {
                ReportOnce("SignRequest", ex);
            }
        }

        /// <summary>
        /// Because this prefix returns void, Start always runs afterwards; any change to the intro
        /// comes from IntroSkip.Apply.
        /// </summary>
        public static void IntroSkipPrefix(FejdStartup __instance)
        {
            try
            {
                IntroSkip.Apply(__instance);
            }
            catch (Exception ex)
            {
                ReportOnce("IntroSkip", ex);
            }
        }

        public static void IntroButtonPostfix(FejdStartup __instance)
        {
            try
            {
                IntroButton.Create(__instance);
            }
            catch (Exception ex)
            {
                ReportOnce("IntroButton", ex);
            }
        }

        void LateUpdate()
        {
            // Каждый тик — отдельная защита: исключение в одном модуле не должно гасить остальные.
            for (var i = 0; i < Ticks.Length; i++)
            {
                try
                {
                    // LateUpdate runs after every Update of the frame, so each module sees the
                    // state that the game's Update calls left behind.
                    Ticks[i]();
                }
                catch (Exception ex)
                {
                    ReportOnce(TickNames[i], ex);
                }
            }
        }

        /// <summary>
        /// HashSet.Add returns false for a key that is already present, so only the first
        /// occurrence is logged, together with the full exception text. For example, module
        /// "TempMarks" with a NullReferenceException keys on "TempMarksNullReferenceException" plus
        /// the message: the same error next frame stays silent, while a different message logs
        /// again.
        /// </summary>
        internal static void ReportOnce(string module, Exception ex)
        {
            if (Reported.Add(module + ex.GetType().Name + ex.Message))
            {
                Log.LogError(Loc.T("log.error") + module + "\n" + ex);
            }
        }
    }
}
