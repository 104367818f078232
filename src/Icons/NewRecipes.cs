/*
 * Keeps, for each character, a set of known recipe names and a set of fresh ones, and stores both
 * as JSON under the BepInEx config folder, keyed by player ID. Tick loads that state when the
 * local player changes. It then polls the player's m_knownRecipes through reflection and marks
 * every name seen for the first time as fresh. The crafting-row and build-button hooks read the
 * fresh set to show "new" badges. Clicking a row or hovering a piece dismisses the name, which
 * rewrites the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Icons
{
    /// <summary>
    /// JsonUtility needs Serializable and public fields. The name field is written on save for
    /// reference, but Load never reads it.
    /// </summary>
    [Serializable]
    public class NewRecipesFile
    {
        public string name;
        public List<string> known = new List<string>();
        public List<string> fresh = new List<string>();
    }

    // Метки «new» в панелях крафта и строительства. Новым считается рецепт,
    // появившийся в m_knownRecipes после того, как состояние игрока уже
    // было сохранено; состояние хранится отдельно для каждого персонажа.
    internal static class NewRecipes
    {
        /// <summary>
        /// These fields are resolved once. If FKnown is null, marking stops after one warning. If
        /// FAvailable is null, crafting rows get no badge. If FPieceIcon is null, piece badges go
        /// on the button itself.
        /// </summary>
        private static readonly FieldInfo FKnown =
            AccessTools.Field(typeof(Player), "m_knownRecipes");
        private static readonly FieldInfo FAvailable =
            AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
        private static readonly FieldInfo FPieceIcon =
            AccessTools.Field(typeof(BuildUiPieceButton), "m_icon");
        /// <summary>
        /// Cached from the runtime type of the first m_availableRecipes entry that is inspected,
        /// because that element type is reached only through reflection.
        /// </summary>
        private static PropertyInfo pairElement;
        private const string BadgeName = "Icons_NewBadge";

        // known — всё, что когда-либо было в m_knownRecipes, fresh — рецепты
        // с меткой «new», которая ещё не снята.
        private static readonly HashSet<string> Known = new HashSet<string>();
        private static readonly HashSet<string> Fresh = new HashSet<string>();
        /// <summary>
        /// A value of 0 means no player state is loaded; Save does nothing while it is 0.
        /// </summary>
        private static long loadedId;
        /// <summary>
        /// False means this character has no stored state yet, so the next poll records all current
        /// recipes as known without marking any of them.
        /// </summary>
        private static bool hasFile;
        private static float appearedAt;
        private static float nextPoll;
        private static bool warnedNoField;

        internal static bool IsNew(string name)
        {
            // Names are matched exactly: the item's shared m_name for crafting rows, Piece.m_name
            // for build pieces.
            return !string.IsNullOrEmpty(name) && Fresh.Contains(name);
        }

        internal static void Dismiss(string name)
        {
            if (string.IsNullOrEmpty(name)) return;
            // The file is saved only when the name really was fresh, so repeated dismissals write
            // nothing.
            if (Fresh.Remove(name)) Save();
        }

        // При смене локального игрока грузит его состояние; первые 3 секунды
        // после появления ничего не делает, затем раз в секунду сверяет
        // m_knownRecipes со списком known и помечает новые рецепты.
        internal static void Tick()
        {
            if (!Plugin.NewBadges.Value) return;
            var local = Player.m_localPlayer;
            // Clearing loadedId forces a reload the next time any player appears, even the same
            // one.
            if (local == null) { loadedId = 0; return; }
            var id = local.GetPlayerID();
            if (id != loadedId)
            {
                loadedId = id;
                appearedAt = Time.time;
                Load(id);
            }
            // For example, a player appearing at Time.time 10 is not polled until 13, and after
            // that at most once per second.
            if (Time.time - appearedAt < 3f || Time.time < nextPoll) return;
            nextPoll = Time.time + 1f;
            if (FKnown == null)
            {
                if (!warnedNoField)
                {
                    warnedNoField = true;
                    Plugin.Log.LogWarning(Loc.T("log.fieldMissing") + "Player.m_knownRecipes — пометки «new» работать не будут.");
                }
                return;
            }
            // If the field holds some other type, the cast gives null and this poll is skipped.
            var live = FKnown.GetValue(local) as IEnumerable<string>;
            if (live == null) return;
            var changed = false;
            if (!hasFile)
            {
                // Первый поход в этот профиль: существующие рецепты не «новые».
                foreach (var n in live) Known.Add(n);
                hasFile = true;
                changed = true;
            }
            else foreach (var n in live)
            {
                // HashSet.Add returns false for names already known, so only first sightings
                // become fresh.
                if (Known.Add(n)) { Fresh.Add(n); changed = true; }
            }
            // The first pass also saves. This creates the file, so recipes learned later count as
            // new.
            if (changed) Save();
        }

        private static string FilePath(long id)
        {
            // Player ID 42 gives Icons/newrecipes_42.json inside the config folder.
            return Path.Combine(Paths.ConfigPath, "Icons",
                "newrecipes_" + id + ".json");
        }

        private static void Load(long id)
        {
            Known.Clear();
            Fresh.Clear();
            // hasFile stays false if the file is missing, parses to null or throws. The next poll
            // then sets a fresh baseline instead of marking everything new.
            hasFile = false;
            try
            {
                var path = FilePath(id);
                if (!File.Exists(path)) return;
                var f = JsonUtility.FromJson<NewRecipesFile>(File.ReadAllText(path));
                if (f == null) return;
                if (f.known != null) foreach (var n in f.known) Known.Add(n);
                if (f.fresh != null) foreach (var n in f.fresh) Fresh.Add(n);
                hasFile = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Icons: не удалось прочитать пометки «new»: " + e.Message);
            }
        }

        private static void Save()
        {
            if (loadedId == 0) return;
            try
            {
                var path = FilePath(loadedId);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var f = new NewRecipesFile();
                var p = Player.m_localPlayer;
                f.name = p != null ? p.GetPlayerName() : "";
                foreach (var n in Known) f.known.Add(n);
                foreach (var n in Fresh) f.fresh.Add(n);
                File.WriteAllText(path, JsonUtility.ToJson(f));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Icons: не удалось сохранить пометки «new»: " + e.Message);
            }
        }

        internal static void OnRecipeRowAdded(InventoryGui gui, Recipe recipe, ItemDrop.ItemData upgradeItem)
        {
            // Upgrade rows, where upgradeItem is non-null, never get a badge.
            if (!Plugin.NewBadges.Value || gui == null || recipe == null || upgradeItem != null) return;
            var name = recipe.m_item != null ? recipe.m_item.m_itemData.m_shared.m_name : null;
            if (!IsNew(name)) return;
            // This relies on the row just added being the last entry in m_availableRecipes.
            var row = LastRowElement(gui);
            if (row == null) return;
            // Значок над иконкой, а если её нет — на самой строке.
            var icon = row.transform.Find("icon");
            var badge = MakeBadge(icon != null ? icon : row.transform);
            // Клик по строке снимает метку.
            var btn = row.GetComponent<Button>();
            if (btn != null)
            {
                var badgeGo = badge.gameObject;
                // The listener captures the name and the badge object. After the badge is gone,
                // further clicks find nothing fresh, so nothing is saved.
                btn.onClick.AddListener(delegate
                {
                    Dismiss(name);
                    if (badgeGo != null) UnityEngine.Object.Destroy(badgeGo);
                });
            }
        }

        // «new» в правом верхнем углу, 10 пт белым с чёрной обводкой.
        private static Text MakeBadge(Transform parent)
        {
            var badge = UiUtil.MakeText(parent, BadgeName, "new", 10,
                TextAnchor.MiddleCenter, Color.white);
            // An Outline already on the text object is reused instead of being added a second
            // time.
            var outline = badge.gameObject.GetComponent<Outline>();
            if (outline == null) outline = badge.gameObject.AddComponent<Outline>();
            outline.effectColor = Color.black;
            outline.effectDistance = new Vector2(1f, -1f);
            outline.useGraphicAlpha = true;
            var r = badge.rectTransform;
            // The badge is pinned to the parent's top-right corner in a 28×12 box, and the (2, 2)
            // offset nudges it 2 units past that corner.
            r.anchorMin = new Vector2(1f, 1f);
            r.anchorMax = new Vector2(1f, 1f);
            r.pivot = new Vector2(1f, 1f);
            r.sizeDelta = new Vector2(28f, 12f);
            r.anchoredPosition = new Vector2(2f, 2f);
            return badge;
        }

        private static Transform PieceBadgeParent(BuildUiPieceButton button)
        {
            // Метку ставим на иконку кнопки, без неё — на саму кнопку.
            var icon = FPieceIcon != null ? FPieceIcon.GetValue(button) as Image : null;
            return icon != null ? icon.transform : button.transform;
        }

        internal static void OnPieceButtonSetup(BuildUiPieceButton button, Piece piece)
        {
            if (button == null) return;
            var parent = PieceBadgeParent(button);
            // Buttons can be set up again. The badge is found by name and toggled instead of
            // recreated, so each parent holds at most one.
            var badge = parent.Find(BadgeName);
            if (Plugin.NewBadges.Value && piece != null && IsNew(piece.m_name))
            {
                if (badge == null) badge = MakeBadge(parent).transform;
                badge.gameObject.SetActive(true);
            }
            else if (badge != null) badge.gameObject.SetActive(false);
        }

        // Наведение на кнопку постройки снимает метку.
        internal static void OnPieceHover(BuildUiPieceButton button)
        {
            if (button == null || button.Piece == null) return;
            var name = button.Piece.m_name;
            if (!IsNew(name)) return;
            Dismiss(name);
            // The badge is hidden rather than destroyed, so OnPieceButtonSetup can reuse it later.
            var badge = PieceBadgeParent(button).Find(BadgeName);
            if (badge != null) badge.gameObject.SetActive(false);
        }

        private static GameObject LastRowElement(InventoryGui gui)
        {
            if (FAvailable == null) return null;
            var list = FAvailable.GetValue(gui) as System.Collections.IList;
            if (list == null || list.Count == 0) return null;
            var entry = list[list.Count - 1];
            if (pairElement == null)
                pairElement = entry.GetType().GetProperty("InterfaceElement");
            return pairElement != null ? pairElement.GetValue(entry, null) as GameObject : null;
        }
    }
}
