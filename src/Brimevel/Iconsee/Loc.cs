using System.Collections.Generic;

namespace Brimevel.Iconsee
{
    // one table per language: Russian when chosen or detected, English otherwise
    internal static class Loc
    {
        /// <summary>
        /// Both tables must hold the same keys. A missing key makes T return the key itself.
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
        };

        /// <summary>
        /// English verbs have no gender, so every noun is marked m and all three verb forms are
        /// equal.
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
        };

        /// <summary>
        /// An explicit setting wins. Auto follows the game language, falling back to English if it
        /// is unavailable or throws.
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
            return false;
        }

        public static bool TryGet(string key, out string value)
        {
            return (IsRussian() ? Ru : En).TryGetValue(key, out value);
        }

        /// <summary>
        /// Falls back to the key, so a missing entry shows up visibly instead of as an empty
        /// string.
        /// </summary>
        public static string T(string key)
        {
            string v;
            return TryGet(key, out v) ? v : key;
        }
    }
}
