/*
 * Maps text keys to display strings for the mod. Current turns the language setting and, in Auto
 * mode, the game's selected language into a table code. TryGet looks the key up in the Russian or
 * English table, or in the LocMore and LocCombat tables for that code, and T falls back to the key
 * itself. The language is worked out again on every lookup, so a change of setting or game
 * language takes effect on the next call without any reload.
 */
using System.Collections.Generic;

namespace Brimevel.Iconsee
{
    // one table per language: Russian when chosen or detected, another game language from the
    // LocMore and LocCombat tables, English otherwise
    internal static class Loc
    {
        /// <summary>
        /// Keys are shared with En, and values holding {0} are format strings that take one
        /// argument. A key missing from the active table comes back from T as the key text, not as
        /// the English string.
        /// </summary>
        private static readonly Dictionary<string, string> Ru = new Dictionary<string, string>
        {
            ["msg.shown"] = "Маршрутные метки: показаны",
            ["msg.hidden"] = "Маршрутные метки: скрыты",
            ["msg.pinTracked"] = "Метка стала маршрутной",
            ["msg.pinUntracked"] = "Метка стала обычной",
            ["msg.markPlaced"] = "Временная метка поставлена",
            ["msg.noAim"] = "Не удалось определить точку прицеливания",

            ["ship.default"] = "Корабль",
            ["bed.default"] = "Кровать",
            ["unit.m"] = "м",
            ["unit.km"] = "км",

            ["death.tree"] = "Дерево проникло в {0}",
            // the |m/|f/|n suffix of a hit's noun picks the matching verb form
            ["death.verb.m"] = "унизил",
            ["death.verb.f"] = "унизила",
            ["death.verb.n"] = "унизило",
            ["death.hit.Fall"] = "Гравитация|f",
            ["death.hit.Drowning"] = "Вода|f",
            ["death.hit.Water"] = "Вода|f",
            ["death.hit.Burning"] = "Огонь|m",
            ["death.hit.Freezing"] = "Мороз|m",
            ["death.hit.Poisoned"] = "Яд|m",
            ["death.hit.Smoke"] = "Дым|m",
            ["death.hit.EdgeOfWorld"] = "Край мира|m",
            ["death.hit.Impact"] = "Удар|m",
            ["death.hit.Cart"] = "Телега|f",
            ["death.hit.Boat"] = "Лодка|f",
            ["death.hit.Structural"] = "Обрушение|n",
            ["death.hit.Stalagtite"] = "Сталактит|m",
            ["death.hit.Turret"] = "Турель|f",
            ["death.hit.Catapult"] = "Катапульта|f",
            ["death.hit.Self"] = "Самоубийство|n",
            ["death.hit.Undefined"] = "Неведомая сила|f",

            ["log.patchMissing"] = "Не найден метод для патча: ",
            ["log.patchFailed"] = "Не удалось применить патч: ",
            ["log.fieldMissing"] = "Не найдено поле игры (изменился API?): ",
            ["log.error"] = "Ошибка в модуле: ",
            ["log.saveFailed"] = "Не удалось сохранить маршрутные метки: ",
            ["log.loadFailed"] = "Не удалось прочитать маршрутные метки: ",
            ["log.shipsSaveFailed"] = "Не удалось сохранить метки кораблей: ",
            ["log.shipsLoadFailed"] = "Не удалось прочитать метки кораблей: ",
            ["log.combatSaveFailed"] = "Не удалось сохранить историю боёв: ",
            ["log.combatLoadFailed"] = "Не удалось прочитать историю боёв (записи пропущены или ошибка): ",
            ["log.panelFallback"] = "Колонка значков карты не найдена, панели размещены у правого края.",

            ["combat.type.0"] = "Общий",
            ["combat.type.1"] = "Дробящий",
            ["combat.type.2"] = "Режущий",
            ["combat.type.3"] = "Колющий",
            ["combat.type.4"] = "Рубка",
            ["combat.type.5"] = "Добыча",
            ["combat.type.6"] = "Огонь",
            ["combat.type.7"] = "Мороз",
            ["combat.type.8"] = "Молния",
            ["combat.type.9"] = "Яд",
            ["combat.type.10"] = "Дух",
            ["combat.type.11"] = "Прочее (без типа)",
            ["combat.note"] = "Урон показан с учётом сопротивлений и брони цели",
            ["combat.unknown"] = "Неизвестный источник",
            ["combat.title"] = "Боевой анализатор",
            ["combat.tab.dps"] = "Счётчик DPS",
            ["combat.tab.boss"] = "Урон по боссам",
            ["combat.tab.rank"] = "Рейтинги",
            ["combat.sub.players"] = "Урон игроков",
            ["combat.sub.types"] = "Типы урона",
            ["combat.sub.leader"] = "Рейтинг",
            ["combat.sub.fast"] = "Быстрейшее убийство",
            ["combat.dps.current"] = "Текущий DPS",
            ["combat.dps.max"] = "Макс. DPS",
            ["combat.dps.total"] = "Всего урона",
            ["combat.tip.current"] = "Текущий DPS: урон за последние 5 секунд.",
            ["combat.tip.max"] = "Наибольший DPS за последние 30 секунд.",
            ["combat.tip.total"] = "Всего урона: весь урон текущего боя.\nСбрасывается через 20 секунд после конца боя.",
            ["combat.reset"] = "Сброс",
            ["combat.col.player"] = "Игрок",
            ["combat.col.damage"] = "Урон",
            ["combat.col.type"] = "Тип",
            ["combat.col.place"] = "#",
            ["combat.col.points"] = "Очки",
            ["combat.col.fights"] = "Бои",
            ["combat.col.boss"] = "Босс",
            ["combat.col.time"] = "Время",
            ["combat.col.date"] = "Дата",
            ["combat.col.group"] = "Группа",
            ["combat.none"] = "Пока нет данных",
            ["combat.live"] = "ИДЁТ",
            ["combat.allBosses"] = "Все боссы",
            ["combat.players"] = "{0} игр.",
            ["combat.hint.alt"] = "Удерживайте Alt для курсора",
        };

        /// <summary>
        /// All three death.verb entries read the same here. Every death.hit noun still carries a
        /// gender suffix, so these values keep the same noun|suffix shape as the Russian table.
        /// </summary>
        private static readonly Dictionary<string, string> En = new Dictionary<string, string>
        {
            ["msg.shown"] = "Tracked pins: shown",
            ["msg.hidden"] = "Tracked pins: hidden",
            ["msg.pinTracked"] = "Pin is now tracked",
            ["msg.pinUntracked"] = "Pin is now a normal pin",
            ["msg.markPlaced"] = "Temporary marker placed",
            ["msg.noAim"] = "Could not find an aim point",

            ["ship.default"] = "Ship",
            ["bed.default"] = "Bed",
            ["unit.m"] = "m",
            ["unit.km"] = "km",

            ["death.tree"] = "A tree penetrated {0}",
            ["death.verb.m"] = "humiliated",
            ["death.verb.f"] = "humiliated",
            ["death.verb.n"] = "humiliated",
            ["death.hit.Fall"] = "Gravity|m",
            ["death.hit.Drowning"] = "Water|m",
            ["death.hit.Water"] = "Water|m",
            ["death.hit.Burning"] = "Fire|m",
            ["death.hit.Freezing"] = "Frost|m",
            ["death.hit.Poisoned"] = "Poison|m",
            ["death.hit.Smoke"] = "Smoke|m",
            ["death.hit.EdgeOfWorld"] = "The edge of the world|m",
            ["death.hit.Impact"] = "An impact|m",
            ["death.hit.Cart"] = "A cart|m",
            ["death.hit.Boat"] = "A boat|m",
            ["death.hit.Structural"] = "A collapse|m",
            ["death.hit.Stalagtite"] = "A stalactite|m",
            ["death.hit.Turret"] = "A turret|m",
            ["death.hit.Catapult"] = "A catapult|m",
            ["death.hit.Self"] = "Their own hand|m",
            ["death.hit.Undefined"] = "An unknown force|m",

            ["log.patchMissing"] = "Patch target method not found: ",
            ["log.patchFailed"] = "Failed to apply patch: ",
            ["log.fieldMissing"] = "Game field not found (API changed?): ",
            ["log.error"] = "Error in module: ",
            ["log.saveFailed"] = "Failed to save tracked pins: ",
            ["log.loadFailed"] = "Failed to read tracked pins: ",
            ["log.shipsSaveFailed"] = "Failed to save ship markers: ",
            ["log.shipsLoadFailed"] = "Failed to read ship markers: ",
            ["log.combatSaveFailed"] = "Failed to save the combat history: ",
            ["log.combatLoadFailed"] = "Failed to read the combat history (records skipped or error): ",
            ["log.panelFallback"] = "Map icon column not found, the panels are placed at the right edge.",

            ["combat.type.0"] = "General",
            ["combat.type.1"] = "Blunt",
            ["combat.type.2"] = "Slash",
            ["combat.type.3"] = "Pierce",
            ["combat.type.4"] = "Chop",
            ["combat.type.5"] = "Pickaxe",
            ["combat.type.6"] = "Fire",
            ["combat.type.7"] = "Frost",
            ["combat.type.8"] = "Lightning",
            ["combat.type.9"] = "Poison",
            ["combat.type.10"] = "Spirit",
            ["combat.type.11"] = "Other (untyped)",
            ["combat.note"] = "Damage shown is after the target's resistances and armor",
            ["combat.unknown"] = "Unknown source",
            ["combat.title"] = "Combat analyzer",
            ["combat.tab.dps"] = "DPS meter",
            ["combat.tab.boss"] = "Boss damage",
            ["combat.tab.rank"] = "Rankings",
            ["combat.sub.players"] = "Player damage",
            ["combat.sub.types"] = "Damage types",
            ["combat.sub.leader"] = "Leaderboard",
            ["combat.sub.fast"] = "Fastest kill",
            ["combat.dps.current"] = "Current DPS",
            ["combat.dps.max"] = "Max DPS",
            ["combat.dps.total"] = "Total damage",
            ["combat.tip.current"] = "Current DPS: damage over the last 5 seconds.",
            ["combat.tip.max"] = "Highest DPS over the last 30 seconds.",
            ["combat.tip.total"] = "Total damage: all damage of the current fight.\nReset 20 seconds after the fight ends.",
            ["combat.reset"] = "Reset",
            ["combat.col.player"] = "Player",
            ["combat.col.damage"] = "Damage",
            ["combat.col.type"] = "Type",
            ["combat.col.place"] = "#",
            ["combat.col.points"] = "Points",
            ["combat.col.fights"] = "Fights",
            ["combat.col.boss"] = "Boss",
            ["combat.col.time"] = "Time",
            ["combat.col.date"] = "Date",
            ["combat.col.group"] = "Group",
            ["combat.none"] = "No data yet",
            ["combat.live"] = "LIVE",
            ["combat.allBosses"] = "All bosses",
            ["combat.players"] = "{0} pl.",
            ["combat.hint.alt"] = "Hold Alt for the cursor",
        };

        /// <summary>
        /// An explicit English or Russian setting decides on its own. Any other mode asks the game,
        /// and only a selected language exactly equal to "Russian" counts. A missing Localization
        /// instance, or an exception from it, yields false, so this method does not throw.
        /// </summary>
        public static bool IsRussian()
        {
            switch (Plugin.LanguageSetting.Value)
            {
                case LanguageMode.English: return false;
                case LanguageMode.Russian: return true;
            }
            try
            {
                var loc = Localization.instance;
                if (loc != null) return loc.GetSelectedLanguage() == "Russian";
            }
            catch { }
            // Reached in Auto mode when the game language is not Russian or cannot be read.
            return false;
        }

        /// <summary>
        /// Game language names (by prefix) and the two-letter codes of the LocMore and LocCombat
        /// tables.
        /// </summary>
        private static readonly string[][] GameLanguages =
        {
            new[] { "French", "fr" }, new[] { "German", "de" }, new[] { "Spanish", "es" },
            new[] { "Chinese", "zh" }, new[] { "Turkish", "tr" }, new[] { "Japanese", "ja" },
            new[] { "Portuguese", "pt" }, new[] { "Ukrainian", "uk" }, new[] { "Italian", "it" },
            new[] { "Korean", "ko" }, new[] { "Polish", "pl" },
        };

        /// <summary>
        /// The language in use as a table code: "ru", a code of LocMore/LocCombat when Auto follows
        /// a game language they hold, otherwise "en".
        /// </summary>
        public static string Current
        {
            // Russian is checked first, so it never goes through LocMore or LocCombat. An English
            // setting, or any mode other than Auto, stops at "en" before the game language is
            // read.
            get
            {
                if (IsRussian()) return "ru";
                if (Plugin.LanguageSetting.Value != LanguageMode.Auto) return "en";
                try
                {
                    var loc = Localization.instance;
                    string lang = loc != null ? loc.GetSelectedLanguage() : null;
                    // The first GameLanguages entry whose name begins the game language (ignoring
                    // case) wins, but only if LocMore or LocCombat has a table for its code. For
                    // example, "German" with a "de" table gives "de"; if neither table holds "de",
                    // the loop finds nothing and "en" is returned.
                    if (lang != null)
                        foreach (var pair in GameLanguages)
                            if (lang.StartsWith(pair[0], System.StringComparison.OrdinalIgnoreCase)
                                && (LocMore.ByLang.ContainsKey(pair[1]) || LocCombat.ByLang.ContainsKey(pair[1])))
                                return pair[1];
                }
                catch { }
                // Also covers a null Localization instance or an exception while reading it.
                return "en";
            }
        }

        /// <summary>
        /// Reads Current once per call. "ru" and "en" each use a single table, with no fallback
        /// between them. Any other code tries LocMore first and LocCombat second, so LocMore wins
        /// when both define a key. A key found in neither leaves value null and returns false
        /// rather than falling back to English.
        /// </summary>
        public static bool TryGet(string key, out string value)
        {
            string lang = Current;
            if (lang == "ru") return Ru.TryGetValue(key, out value);
            if (lang == "en") return En.TryGetValue(key, out value);
            Dictionary<string, string> table;
            // A code present only in LocCombat fails the outer lookup here and goes straight to
            // the next line.
            if (LocMore.ByLang.TryGetValue(lang, out table) && table.TryGetValue(key, out value)) return true;
            if (LocCombat.ByLang.TryGetValue(lang, out table) && table.TryGetValue(key, out value)) return true;
            value = null;
            return false;
        }

        /// <summary>
        /// Returns the key text unchanged when no table has it. For example, T("msg.noAim") under a
        /// code whose LocMore and LocCombat tables both lack that key yields "msg.noAim", so a
        /// missing entry shows as its key instead of failing.
        /// </summary>
        public static string T(string key)
        {
            string v;
            return TryGet(key, out v) ? v : key;
        }
    }
}
