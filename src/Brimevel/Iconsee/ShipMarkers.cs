/*
 * Keeps a per-world record of ships, fed each tick from the Ship objects in the scene and from
 * peers' broadcasts, and shows each one as a map pin. Tick drives everything. EnsureLoaded swaps
 * in the world's JSON file whenever MapAccess.SaveKey changes. See records the loaded ships, Share
 * broadcasts them every ShareInterval seconds, Save writes the file no more often than every
 * SaveDelay seconds while changes are pending, and UpdatePins and UpdateButton refresh the map.
 * Register must run for each new routed RPC object: it writes out and clears the previous state so
 * the next Tick reads the file again. A user's pin removal moves a ship into Forgotten, which
 * every intake path then skips.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Brimevel.Iconsee
{
    /// <summary>
    /// One ship as stored in the JSON file; JsonUtility writes these public fields, so the ship's
    /// height is not kept.
    /// </summary>
    [Serializable]
    public class ShipEntry
    {
        public string id;
        public float x;
        public float z;
        public string name;
    }

    /// <summary>
    /// Root object of the _ships.json file; both lists start empty so Save can add to them, and
    /// EnsureLoaded still checks each one for null after a read.
    /// </summary>
    [Serializable]
    public class ShipFile
    {
        public List<ShipEntry> ships = new List<ShipEntry>();
        public List<string> forgotten = new List<string>();
    }

    // Markers of the ships this player and peers with the mod have seen, on the map and minimap:
    // at a ship's position while it is loaded here, at its last known one otherwise. Saved per
    // world and player; the ship button on the big map turns them off and on.
    internal static class ShipMarkers
    {
        private const string RpcName = "Icons_Ships";
        private const float ShareInterval = 2f;
        /// <summary>
        /// Shortest gap in seconds between two timed writes; a change made just after a write waits
        /// up to this long.
        /// </summary>
        private const float SaveDelay = 5f;

        /// <summary>
        /// Reflection handle for the minimap's private m_largeShipMarker field, used by ShipSprite
        /// to borrow the game's ship icon; when the field is not found it is null and a drawn
        /// circle is used instead.
        /// </summary>
        private static readonly FieldInfo FShipMarker = AccessTools.Field(typeof(Minimap), "m_largeShipMarker");

        /// <summary>
        /// In-memory record of one ship: its last position (height 0 for entries from the file or
        /// from peers), its display name and the pin now shown for it, if any.
        /// </summary>
        private sealed class Known
        {
            public string Id;
            public Vector3 Pos;
            public string Name;
            public Minimap.PinData Pin;
        }

        // Keyed by the ship's ZDO id.
        private static readonly Dictionary<string, Known> Ships = new Dictionary<string, Known>();
        // Ships whose pin the user removed on the map; they are not marked again.
        private static readonly HashSet<string> Forgotten = new HashSet<string>();
        /// <summary>
        /// Ships found in the scene by the latest See, rebuilt every tick; Share sends only these,
        /// and RpcShips checks them through IsLoaded.
        /// </summary>
        private static readonly List<Ship> Loaded = new List<Ship>();
        /// <summary>
        /// Save key of the world whose data is loaded, or null when there is none; RpcShips and
        /// most of Tick do nothing while it is null.
        /// </summary>
        private static string loadedKey;
        /// <summary>
        /// Set whenever Ships changes in a way worth writing; Tick then saves on the next due time,
        /// and leaving a world saves at once.
        /// </summary>
        private static bool dirty;
        // Set when the world's file could not be read; Save then leaves it as it is.
        private static bool readFailed;
        /// <summary>
        /// True while RemovePins runs, so that OnPinRemoved can tell the mod's own removals from
        /// the user's.
        /// </summary>
        private static bool removing;
        /// <summary>
        /// Time.time values at which the next broadcast and the next timed save fall due.
        /// </summary>
        private static float nextShare;
        private static float nextSave;
        /// <summary>
        /// The ship button's background panel and its image, built once on the big map and reused
        /// afterwards.
        /// </summary>
        private static GameObject panel;
        private static Image button;

        /// <summary>
        /// Prepares for a new routed RPC object. Pending changes are written, pins removed and all
        /// ship data dropped, and loadedKey is reset so that the next Tick reads the world file
        /// again even when the save key is unchanged. The first broadcast waits ShareInterval
        /// seconds.
        /// </summary>
        internal static void Register(ZRoutedRpc rpc)
        {
            if (dirty) Save();
            RemovePins();
            Ships.Clear();
            Forgotten.Clear();
            loadedKey = null;
            nextShare = Time.time + ShareInterval;
            rpc.Register<string>(RpcName, RpcShips);
        }

        // "id;x;z;name" lines from a peer: the ships it sees.
        private static void RpcShips(long sender, string payload)
        {
            // Own broadcasts, and any that arrive before world data is loaded, are ignored.
            if (sender == ZNet.GetUID() || string.IsNullOrEmpty(payload) || loadedKey == null) return;
            foreach (string line in payload.Split('\n'))
            {
                // At most four fields, so a name that contains ';' stays whole:
                // "a;10.5;-3;My;Boat" gives id "a", x 10.5, z -3 and name "My;Boat".
                string[] f = line.Split(new[] { ';' }, 4);
                float x, z;
                // Ids are limited to 40 characters, and a forgotten ship is never added back from
                // a peer.
                if (f.Length != 4 || f[0].Length == 0 || f[0].Length > 40 || Forgotten.Contains(f[0])) continue;
                // Parsed with the invariant culture to match Share, which writes a dot as the
                // decimal sign whatever the local culture.
                if (!float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out x) ||
                    !float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z)) continue;
                // A ship loaded here keeps the position seen here.
                Known k = Get(f[0]);
                if (!IsLoaded(f[0])) k.Pos = new Vector3(x, k.Pos.y, z);
                // Names are cut to 64 characters; every accepted line sets dirty, even when
                // nothing changed.
                k.Name = f[3].Length > 64 ? f[3].Substring(0, 64) : f[3];
                dirty = true;
            }
        }

        /// <summary>
        /// Returns the record for id. A new id gets a record with the default name and a zero
        /// position, and marks the data dirty.
        /// </summary>
        private static Known Get(string id)
        {
            Known k;
            if (!Ships.TryGetValue(id, out k))
            {
                k = new Known { Id = id, Name = Loc.T("ship.default") };
                Ships[id] = k;
                dirty = true;
            }
            return k;
        }

        /// <summary>
        /// True when a ship with this id was among those found by the last See; ids are compared by
        /// the string form of the ZDO id.
        /// </summary>
        private static bool IsLoaded(string id)
        {
            for (int i = 0; i < Loaded.Count; i++)
                if (Loaded[i] != null && Loaded[i].GetComponent<ZNetView>().GetZDO().m_uid.ToString() == id) return true;
            return false;
        }

        // Called after Minimap.RemovePin: a ship pin removed by the user on the open map forgets
        // that ship.
        internal static void OnPinRemoved(Minimap.PinData pin)
        {
            if (removing || pin == null) return;
            foreach (Known k in Ships.Values)
            {
                if (k.Pin != pin) continue;
                k.Pin = null;
                // When the map is closed, the record only loses its pin and UpdatePins adds a new
                // one on the next tick. On the open map the ship is dropped, forgotten and saved
                // at once.
                if (!MapAccess.IsMapOpen()) return;
                Ships.Remove(k.Id);
                Forgotten.Add(k.Id);
                Save();
                // Leaving the loop right away matters, because going on after Ships.Remove would
                // make the enumerator throw.
                return;
            }
        }

        /// <summary>
        /// The order matters: EnsureLoaded must settle the world before See records ships, and See
        /// must refill Loaded before Share sends it.
        /// </summary>
        internal static void Tick()
        {
            EnsureLoaded();
            if (loadedKey == null) return;
            See();
            if (Time.time >= nextShare)
            {
                nextShare = Time.time + ShareInterval;
                Share();
            }
            // nextSave starts at 0, so the first pending change is written at once; later ones
            // wait until SaveDelay seconds after the previous timed save.
            if (dirty && Time.time >= nextSave)
            {
                nextSave = Time.time + SaveDelay;
                Save();
            }
            UpdateButton();
            UpdatePins();
        }

        /// <summary>
        /// Rebuilds Loaded from every Ship in the scene that has a ZDO and is not forgotten, and
        /// copies each ship's current position and name into its record.
        /// </summary>
        private static void See()
        {
            Loaded.Clear();
            foreach (Ship ship in UnityEngine.Object.FindObjectsOfType<Ship>())
            {
                ZNetView nview = ship.GetComponent<ZNetView>();
                ZDO zdo = nview != null ? nview.GetZDO() : null;
                if (zdo == null) continue;
                string id = zdo.m_uid.ToString();
                if (Forgotten.Contains(id)) continue;
                Loaded.Add(ship);
                Known k = Get(id);
                Vector3 pos = ship.transform.position;
                // Moves under a metre are not worth a save.
                if ((k.Pos - pos).sqrMagnitude > 1f) dirty = true;
                k.Pos = pos;
                // A change of name alone does not set dirty.
                k.Name = ShipName(ship);
            }
        }

        /// <summary>
        /// The piece's localized name, or the default text when there is no Piece or it has no
        /// name; without a Localization instance the raw name is kept.
        /// </summary>
        private static string ShipName(Ship ship)
        {
            Piece piece = ship.GetComponent<Piece>();
            if (piece == null || string.IsNullOrEmpty(piece.m_name)) return Loc.T("ship.default");
            return Localization.instance != null ? Localization.instance.Localize(piece.m_name) : piece.m_name;
        }

        /// <summary>
        /// Sends one "id;x;z;name" line per loaded ship, routed with target 0L. Coordinates are
        /// written with at most one decimal, so 12.34 becomes "12.3" and 5.0 becomes "5". Nothing
        /// is sent while no ship is loaded.
        /// </summary>
        private static void Share()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || Loaded.Count == 0) return;
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < Loaded.Count; i++)
            {
                Ship ship = Loaded[i];
                Vector3 p = ship.transform.position;
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(ship.GetComponent<ZNetView>().GetZDO().m_uid.ToString()).Append(';')
                  .Append(p.x.ToString("0.#", CultureInfo.InvariantCulture)).Append(';')
                  .Append(p.z.ToString("0.#", CultureInfo.InvariantCulture)).Append(';')
                  .Append(ShipName(ship).Replace('\n', ' '));
            }
            rpc.InvokeRoutedRPC(0L, RpcName, sb.ToString());
        }

        /// <summary>
        /// Borrows the sprite of the game's large-map ship marker, and falls back to
        /// IconDraw.Circle when the minimap, the field, the image or the sprite is missing.
        /// </summary>
        private static Sprite ShipSprite()
        {
            Minimap m = Minimap.instance;
            RectTransform rt = m != null && FShipMarker != null ? FShipMarker.GetValue(m) as RectTransform : null;
            Image img = rt != null ? rt.GetComponentInChildren<Image>(true) : null;
            return img != null && img.sprite != null ? img.sprite : IconDraw.Circle();
        }

        /// <summary>
        /// While ShowShipMarkers is on, gives every known ship a pin and keeps its position and
        /// name current. When it is off, all the mod's pins are removed.
        /// </summary>
        private static void UpdatePins()
        {
            Minimap map = Minimap.instance;
            List<Minimap.PinData> pins = MapAccess.Pins();
            if (map == null || pins == null) return;
            if (!Plugin.ShowShipMarkers.Value)
            {
                RemovePins();
                return;
            }
            foreach (Known k in Ships.Values)
            {
                // A pin that is no longer in the minimap's list counts as gone, so a new one is
                // made below.
                if (k.Pin != null && !pins.Contains(k.Pin)) k.Pin = null;
                if (k.Pin == null)
                {
                    k.Pin = map.AddPin(k.Pos, Minimap.PinType.Icon4, k.Name, false, false, 0L);
                    // The pin shows the borrowed ship sprite in place of the Icon4 picture.
                    if (k.Pin != null) k.Pin.m_icon = ShipSprite();
                    continue;
                }
                k.Pin.m_pos = k.Pos;
                k.Pin.m_name = k.Name;
            }
        }

        // Removals made here are not the user's, so OnPinRemoved ignores them.
        private static void RemovePins()
        {
            Minimap map = Minimap.instance;
            removing = true;
            // The finally clears the flag even if RemovePin throws, so later removals by the user
            // are still noticed.
            try
            {
                foreach (Known k in Ships.Values)
                {
                    if (k.Pin != null && map != null) map.RemovePin(k.Pin);
                    k.Pin = null;
                }
            }
            finally { removing = false; }
        }

        // The ship button: a small panel of the clear button's look, held beside it as its child
        // so that it moves with MapUI's panels.
        private static void UpdateButton()
        {
            GameObject large = MapAccess.LargeRoot();
            // Nothing is built until the big map is shown and its "Icons_ClearPanel" child exists.
            if (large == null || !large.activeInHierarchy) return;
            Transform clear = large.transform.Find("Icons_ClearPanel");
            if (clear == null) return;
            // Built once; later calls only restyle and reposition it.
            if (panel == null)
            {
                Image bg = UiUtil.MakeImage(clear, "Icons_ShipPanel", new Color(0f, 0f, 0f, 0.6f));
                panel = bg.gameObject;
                button = UiUtil.MakeImage(panel.transform, "ShipButton", Color.white);
                button.preserveAspect = true;
                Button b = button.gameObject.AddComponent<Button>();
                b.targetGraphic = button;
                b.onClick.AddListener(OnToggle);
            }
            // The panel copies the clear panel's sprite, type and colour on every tick, so it
            // follows any change to that look.
            Image clearImage = clear.GetComponent<Image>();
            Image panelImage = panel.GetComponent<Image>();
            panelImage.sprite = clearImage.sprite;
            panelImage.type = clearImage.type;
            panelImage.color = clearImage.color;
            Vector2 size = ((RectTransform)clear).sizeDelta;
            RectTransform p = (RectTransform)panel.transform;
            p.anchorMin = new Vector2(0.5f, 0.5f);
            p.anchorMax = new Vector2(0.5f, 0.5f);
            p.pivot = new Vector2(0.5f, 0.5f);
            p.sizeDelta = size;
            // Left of the clear panel, with a tenth of its width between them.
            p.anchoredPosition = new Vector2(-size.x * 1.1f, 0f);
            UiUtil.Stretch(button.rectTransform, size.x * 0.15f);
            if (button.sprite == null) button.sprite = ShipSprite();
            // Grey shows that markers are turned off.
            button.color = Plugin.ShowShipMarkers.Value ? Color.white : new Color(0.45f, 0.45f, 0.45f, 1f);
        }

        /// <summary>
        /// Flipping the setting is enough: on the next Tick, UpdatePins removes or restores the
        /// pins and UpdateButton recolours the button.
        /// </summary>
        private static void OnToggle()
        {
            UiSound.PlayClick();
            Plugin.ShowShipMarkers.Value = !Plugin.ShowShipMarkers.Value;
        }

        /// <summary>
        /// Loads the ship data whenever MapAccess.SaveKey changes. The previous world's pending
        /// changes are written and its data dropped, then the new world's _ships.json is read. A
        /// missing or empty file starts the world with no ships.
        /// </summary>
        private static void EnsureLoaded()
        {
            string key = MapAccess.SaveKey();
            if (key == loadedKey) return;
            if (loadedKey != null)
            {
                // Leaving the world: what changed is written before it is dropped.
                if (dirty) Save();
                RemovePins();
                Ships.Clear();
                Forgotten.Clear();
            }
            loadedKey = key;
            // Freshly loaded data has nothing to write, and a failed earlier read no longer
            // applies to this world.
            dirty = false;
            readFailed = false;
            if (key == null) return;
            try
            {
                string path = MapAccess.DataPath(key, "_ships.json");
                if (!File.Exists(path)) return;
                ShipFile f = JsonUtility.FromJson<ShipFile>(File.ReadAllText(path));
                if (f == null) return;
                // Forgotten is filled first, so that a ship listed in both lists is not loaded.
                if (f.forgotten != null) foreach (string id in f.forgotten) Forgotten.Add(id);
                if (f.ships != null)
                    foreach (ShipEntry e in f.ships)
                        if (e != null && !string.IsNullOrEmpty(e.id) && !Forgotten.Contains(e.id))
                            Ships[e.id] = new Known { Id = e.id, Pos = new Vector3(e.x, 0f, e.z), Name = string.IsNullOrEmpty(e.name) ? Loc.T("ship.default") : e.name };
            }
            catch (Exception e)
            {
                readFailed = true;
                Plugin.Log.LogWarning(Loc.T("log.shipsLoadFailed") + e.Message);
            }
        }

        /// <summary>
        /// Writes the whole Ships and Forgotten state as JSON, creating the folder when needed.
        /// dirty is cleared even when nothing is written or the write fails, so the write is only
        /// tried again after the next change.
        /// </summary>
        private static void Save()
        {
            dirty = false;
            if (loadedKey == null || readFailed) return;
            try
            {
                string path = MapAccess.DataPath(loadedKey, "_ships.json");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                ShipFile f = new ShipFile();
                foreach (Known k in Ships.Values) f.ships.Add(new ShipEntry { id = k.Id, x = k.Pos.x, z = k.Pos.z, name = k.Name });
                f.forgotten.AddRange(Forgotten);
                File.WriteAllText(path, JsonUtility.ToJson(f));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(Loc.T("log.shipsSaveFailed") + e.Message);
            }
        }
    }
}
