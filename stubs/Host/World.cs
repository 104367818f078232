// The game's side of the host: the HUD, map and windows, the world with its player, creatures,
// pieces and ships, the per-frame update, and the records and calls exchanged with a joined host.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Host
{
    /// <summary>
    /// Stands in for the game's world on a host that is joined to one peer over JSON messages.
    /// Enter must run first: it creates the network, record, scene, RPC, terrain and zone
    /// singletons, the HUD, map and camera, and the locally owned player. Each frame, Update drains
    /// the peer's inbox and then keeps a local object for every peer-owned record that is alive and
    /// within LoadRadius of the player, spawning, moving or destroying it as needed. It then ticks
    /// the characters, camera, map and controller. AfterFrame sends each owned record whose
    /// revision differs from the last one sent; a hello from the peer clears sentRevision so that
    /// every owned record is sent again. Leave stores the map pins marked for saving under world
    /// and player name, then clears every singleton so that Enter can run again.
    /// </summary>
    internal sealed class World
    {
        // Creatures the host can spawn: localization token, health, boss.
        private static readonly Dictionary<string, (string token, float health, bool boss)> Creatures = new Dictionary<string, (string, float, bool)>(StringComparer.OrdinalIgnoreCase)
        {
            ["Greyling"] = ("$enemy_greyling", 40f, false),
            ["Boar"] = ("$enemy_boar", 10f, false),
            ["Wolf"] = ("$enemy_wolf", 80f, false),
            ["Troll"] = ("$enemy_troll", 600f, false),
            ["Eikthyr"] = ("$enemy_eikthyr", 500f, true),
            ["gd_king"] = ("$enemy_gdking", 2500f, true),
        };

        public const float LoadRadius = 128f;
        public Player Local;
        public Peer Peer;
        public readonly Dictionary<string, GameObject> Named = new Dictionary<string, GameObject>();
        private readonly Dictionary<ZDOID, int> sentRevision = new Dictionary<ZDOID, int>();
        private GameObject hud;
        private PlayerController controller;
        private Vector3 lookDir = new Vector3(0f, -0.2f, 1f);
        private int nextName = 1;

        public void Enter(string worldName, long worldUid, string playerName, Peer peer)
        {
            Peer = peer;
            var znet = new GameObject("_NetworkManager").AddComponent<ZNet>();
            ZNet.instance = znet;
            znet.m_world = new global::World { m_name = worldName, m_uid = worldUid };
            ZDOMan.instance = new ZDOMan();
            ZDOMan.instance.Destroyed += OnZdoDestroyed;
            ZNetScene.instance = new ZNetScene();
            ZRoutedRpc.instance = new ZRoutedRpc();
            ZRoutedRpc.SendToPeer = SendRpc;
            WorldGenerator.instance = new WorldGenerator();
            ZoneSystem.instance = new ZoneSystem();

            hud = new GameObject("Hud", typeof(RectTransform));
            hud.AddComponent<Canvas>();
            Hud.instance = hud.AddComponent<Hud>();
            MessageHud.instance = hud.AddComponent<MessageHud>();
            EnemyHud.instance = hud.AddComponent<EnemyHud>();
            Chat.instance = hud.AddComponent<Chat>();
            var sfx = new GameObject("sfx_gui_click");
            sfx.AddComponent<ZSFX>();
            sfx.SetActive(false);
            hud.AddComponent<ButtonSfx>().m_sfxPrefab = sfx;
            Minimap.instance = hud.AddComponent<Minimap>();
            Minimap.instance.Build((RectTransform)hud.transform);
            TextInput.instance = hud.AddComponent<TextInput>();
            TextInput.instance.Build(hud.transform);

            var cam = new GameObject("Main Camera").AddComponent<Camera>();
            Camera.main = cam;
            GameCamera.instance = cam.gameObject.AddComponent<GameCamera>();

            Local = (Player)Spawn("Player", new Vector3(0f, Ground(0f, 0f), 0f), null);
            ZDO z = Local.GetComponent<ZNetView>().GetZDO();
            z.Set("playerName", playerName);
            z.Set("playerID", StableId(playerName));
            Player.m_localPlayer = Local;
            if (SavedPins.TryGetValue(worldName + "/" + playerName, out var pins))
                foreach (var (pos, type, name) in pins) Minimap.instance.AddPin(pos, type, name, true, false);
            controller = Local.gameObject.AddComponent<PlayerController>();
            UpdateCamera();
        }

        public static long StableId(string s)
        {
            ulong h = 14695981039346656037UL;
            foreach (char c in s) { h ^= c; h *= 1099511628211UL; }
            return (long)(h & 0x7FFFFFFFFFFFFFFFUL);
        }

        public static float Ground(float x, float z) => WorldGenerator.instance.GetHeight(x, z);

        // The game keeps the saved pins of each world in the player's profile.
        private static readonly Dictionary<string, List<(Vector3, Minimap.PinType, string)>> SavedPins = new Dictionary<string, List<(Vector3, Minimap.PinType, string)>>();

        public void Leave()
        {
            if (Minimap.instance != null && Local != null)
                SavedPins[ZNet.instance.GetWorldName() + "/" + Local.GetPlayerName()] = Minimap.instance.Pins.Where(p => p.m_save).Select(p => (p.m_pos, p.m_type, p.m_name)).ToList();
            Peer?.Close();
            Peer = null;
            GameObject.UnloadScene();
            Named.Clear();
            sentRevision.Clear();
            Player.m_localPlayer = null;
            ZNet.instance = null;
            ZDOMan.instance = null;
            ZNetScene.instance = null;
            ZRoutedRpc.instance = null;
            Minimap.instance = null;
            Hud.instance = null;
            Chat.instance = null;
            MessageHud.instance = null;
            TextInput.instance = null;
            EnemyHud.instance = null;
            Camera.main = null;
            Local = null;
        }

        // Makes the object for a prefab, with a new record when zdo is null (owned here).
        public Component Spawn(string prefab, Vector3 pos, ZDO zdo)
        {
            bool owned = zdo == null;
            if (owned) zdo = ZDOMan.instance.CreateNewZDO(pos, prefab);
            var go = new GameObject(prefab);
            go.transform.position = zdo.GetPosition();
            Component main;
            if (prefab == "Player")
            {
                go.layer = LayerMask.NameToLayer("character");
                main = go.AddComponent<Player>();
                go.AddComponent<SphereCollider>().center = Vector3.up;
            }
            else if (Creatures.TryGetValue(prefab, out var info))
            {
                go.layer = LayerMask.NameToLayer("character");
                var c = (Character)go.AddComponent(info.boss ? typeof(Character) : typeof(Humanoid));
                c.m_name = info.token;
                c.m_health = info.health;
                c.m_boss = info.boss || zdo.GetBool("host.boss");
                go.AddComponent<MonsterAI>();
                var col = go.AddComponent<SphereCollider>();
                col.center = Vector3.up;
                col.radius = info.boss ? 1.5f : 0.6f;
                main = c;
            }
            else if (prefab == "Karve")
            {
                go.layer = LayerMask.NameToLayer("vehicle");
                main = go.AddComponent<Ship>();
                go.AddComponent<Piece>().m_name = "$ship_karve";
                go.AddComponent<SphereCollider>().radius = 3f;
            }
            else if (prefab == "sign" || prefab == "portal")
            {
                go.layer = LayerMask.NameToLayer("piece");
                main = prefab == "sign" ? (Component)go.AddComponent<Sign>() : go.AddComponent<TeleportWorld>();
                go.AddComponent<Piece>().m_name = "$piece_" + prefab;
                go.AddComponent<SphereCollider>().radius = 0.5f;
            }
            else if (prefab == "piece_cookingstation")
            {
                go.layer = LayerMask.NameToLayer("piece");
                main = go.AddComponent<CookingStation>();
                go.AddComponent<Piece>().m_name = "$piece_cookingstation";
                go.AddComponent<SphereCollider>().radius = 0.8f;
            }
            else
            {
                go.layer = LayerMask.NameToLayer("static_solid");
                main = go.AddComponent<SphereCollider>();
            }
            go.AddComponent<ZNetView>().SetZDO(zdo);
            return main;
        }

        public string Name(GameObject go)
        {
            string n = "c" + nextName++;
            Named[n] = go;
            return n;
        }

        // A target by short name, "me", ZDO id or prefab name (the nearest one).
        public GameObject Find(string target)
        {
            if (target == "me") return Local != null ? Local.gameObject : null;
            if (Named.TryGetValue(target, out GameObject g) && g != null) return g;
            if (target.Contains(':') && ZNetScene.instance != null)
            {
                try { return ZNetScene.instance.FindInstance(ZDOID.Parse(target)); } catch (FormatException) { }
            }
            GameObject best = null;
            foreach (ZNetView v in ZNetScene.instance.Views)
            {
                if (v == null) continue;
                Player p = v.GetComponent<Player>();
                bool match = v.GetZDO().m_prefab.Equals(target, StringComparison.OrdinalIgnoreCase) || (p != null && p.GetPlayerName() == target);
                if (match && (best == null || Distance(v.gameObject) < Distance(best))) best = v.gameObject;
            }
            return best;
        }

        private float Distance(GameObject go) => Local != null ? Vector3.Distance(go.transform.position, Local.transform.position) : 0f;

        public void Look(Vector3 target)
        {
            if (Local == null) return;
            lookDir = (target - (Local.transform.position + Vector3.up * 1.5f)).normalized;
            UpdateCamera();
        }

        // Third person: two metres up and four behind the player, looking along lookDir.
        private void UpdateCamera()
        {
            if (Local == null || Camera.main == null) return;
            Vector3 flat = new Vector3(lookDir.x, 0f, lookDir.z).normalized;
            Local.transform.localRotation = Quaternion.LookRotation(flat.sqrMagnitude > 0f ? flat : Vector3.forward);
            Camera.main.transform.position = Local.transform.position + Vector3.up * 2f - lookDir * 4f;
            Camera.main.transform.localRotation = Quaternion.LookRotation(lookDir);
        }

        // The game's part of one frame, before the plugin's LateUpdate.
        public void Update()
        {
            Receive();
            SyncInstances();
            foreach (Character c in Character.GetAllCharacters().ToArray()) if (c != null) c.CustomUpdate(Time.deltaTime);
            UpdateCamera();
            Minimap.instance?.UpdateMap();
            GameCamera.instance?.Tick();
            if (Local != null && controller != null) controller.Tick(Local);
        }

        public void AfterFrame()
        {
            SendRecords();
            foreach (ZSFX s in UnityEngine.Object.FindObjectsOfType<ZSFX>()) UnityEngine.Object.Destroy(s.gameObject);
        }

        // Instances of records owned by the peer exist while they are near the local player.
        private void SyncInstances()
        {
            if (ZDOMan.instance == null || Local == null) return;
            foreach (ZDO z in ZDOMan.instance.All.ToList())
            {
                if (z.IsOwner()) continue;
                GameObject go = ZNetScene.instance.FindInstance(z.m_uid);
                bool near = Vector3.Distance(z.GetPosition(), Local.transform.position) <= LoadRadius && !z.GetBool("dead");
                if (go == null && near) Spawn(z.m_prefab, z.GetPosition(), z);
                else if (go != null && !near) UnityEngine.Object.Destroy(go);
                else if (go != null) go.transform.position = z.GetPosition();
            }
        }

        private void OnZdoDestroyed(ZDOID id)
        {
            GameObject go = ZNetScene.instance?.FindInstance(id);
            if (go != null) UnityEngine.Object.Destroy(go);
            if (id.UserID == ZNet.GetUID()) Peer?.Send(new JObject { ["t"] = "del", ["id"] = id.ToString() });
        }

        private void SendRecords()
        {
            if (Peer == null || !Peer.Connected || ZDOMan.instance == null) return;
            foreach (ZDO z in ZDOMan.instance.All)
            {
                if (!z.IsOwner()) continue;
                if (sentRevision.TryGetValue(z.m_uid, out int rev) && rev == z.m_dataRevision) continue;
                sentRevision[z.m_uid] = z.m_dataRevision;
                Peer.Send(new JObject { ["t"] = "zdo", ["zdo"] = z.ToJson() });
            }
        }

        public static JObject Hello(string world, long worldUid)
            => new JObject { ["t"] = "hello", ["uid"] = ZNet.GetUID(), ["world"] = world, ["worldUid"] = worldUid };

        private void SendRpc(long target, ZDOID zdo, string method, object[] args)
        {
            if (Peer == null || !Peer.Connected || (target != 0L && target != Peer.Uid)) return;
            var a = new JArray();
            foreach (object o in args) a.Add(o == null ? JValue.CreateNull() : JToken.FromObject(o));
            Peer.Send(new JObject { ["t"] = "rpc", ["sender"] = ZNet.GetUID(), ["target"] = target, ["zdo"] = zdo.ToString(), ["m"] = method, ["a"] = a });
        }

        private void Receive()
        {
            if (Peer == null) return;
            while (Peer.Inbox.TryDequeue(out JObject msg))
            {
                switch ((string)msg["t"])
                {
                    case "hello":
                        Peer.Uid = (long)msg["uid"];
                        sentRevision.Clear();
                        break;
                    case "zdo":
                        if (ZDOMan.instance != null) ZDOMan.instance.ApplyRemote((JObject)msg["zdo"]);
                        break;
                    case "del":
                        ZDOMan.instance?.RemoveRemote(ZDOID.Parse((string)msg["id"]));
                        break;
                    case "rpc":
                        if (ZRoutedRpc.instance == null) break;
                        ZDOID target = ZDOID.Parse((string)msg["zdo"]);
                        string method = (string)msg["m"];
                        Type[] types = ZRoutedRpc.instance.TypesOf(target, method);
                        var a = (JArray)msg["a"];
                        if (types == null || types.Length != a.Count) break;
                        var args = new object[a.Count];
                        for (int i = 0; i < a.Count; i++) args[i] = a[i].ToObject(types[i]);
                        ZRoutedRpc.instance.Deliver((long)msg["sender"], target, method, args);
                        break;
                    case "bye":
                        Program.Print("[net] peer left");
                        ZDOMan.instance?.RemovePeer(Peer.Uid);
                        Peer = null;
                        return;
                }
            }
        }
    }
}
