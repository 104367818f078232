// The host start: a console program that does BepInEx's and the game's part for the plugin and no
// more. It loads the plugin DLL from <data>/plugins, creates its [BepInPlugin] class on a
// GameObject (Awake), shows the main menu (FejdStartup Start, SetupGui), enters a world with a
// local player, runs frames (LateUpdate each frame) and takes typed commands on stdin, one a line
// ("help" lists them). Each command prints "#ok <command>" when done.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Host
{
    internal static class Program
    {
        private const float Fps = 60f;
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static readonly World Game = new World();
        private static readonly Dictionary<string, string> Options = new Dictionary<string, string>();
        private static MonoBehaviour plugin;
        private static MethodInfo lateUpdate;
        private static ConfigFile config;
        private static FejdStartup menu;
        private static string worldName;
        private static long worldUid;
        private static Peer peer;

        public static void Print(string line)
        {
            System.Console.Out.WriteLine(line);
            System.Console.Out.Flush();
        }

        private static string Opt(string name, string def) => Options.TryGetValue(name, out string v) ? v : def;

        public static int Main(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
                if (args[i].StartsWith("--")) Options[args[i].Substring(2)] = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "true";

            Paths.BepInExRootPath = Path.GetFullPath(Opt("data", "host-data"));
            ManualLogSource.Written += (level, source, data) => Print("[log " + level + "] " + data);
            GameLog.Line += (kind, text) => Print("[" + kind + "] " + text);
            ZRoutedRpc.Traced += (dir, other, method) => { if (Opt("quiet-rpc", "false") != "true") Print("[rpc " + dir + "] " + method + " " + other); };
            Localization.instance = new Localization { m_language = Opt("lang", "English") };
            ZNet.SetUID(World.StableId(Opt("name", "Viking") + "@" + Environment.ProcessId + "@" + DateTime.UtcNow.Ticks));
            Keep(new GameObject("CinematicsManager").AddComponent<CinematicsManager>());
            CinematicsManager.s_instance = UnityEngine.Object.FindObjectsOfType<CinematicsManager>()[0];
            EventSystem.current = Keep(new GameObject("EventSystem").AddComponent<EventSystem>());

            LoadPlugin();
            ShowMenu();
            if (Opt("menu", "false") != "true") EnterWorld();

            string line;
            while ((line = System.Console.In.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line == "quit") break;
                try { Command(line); }
                catch (Exception e) { Print("[error] " + e.Message); }
                Print("#ok " + line);
            }
            Game.Peer?.Close();
            return 0;
        }

        private static T Keep<T>(T c) where T : Component
        {
            UnityEngine.Object.DontDestroyOnLoad(c.gameObject);
            return c;
        }

        // BepInEx's part: the plugin from <data>/plugins (installed there from beside the host).
        private static void LoadPlugin()
        {
            string dir = Paths.PluginPath;
            Directory.CreateDirectory(dir);
            string own = Path.Combine(AppContext.BaseDirectory, "plugins", "Brimevel.Iconsee.dll");
            string dll = Path.Combine(dir, "Brimevel.Iconsee.dll");
            if (File.Exists(own)) File.Copy(own, dll, true);
            // Only this one DLL is loaded and only its first [BepInPlugin] type is created,
            // whereas BepInEx's chainloader loads every plugin assembly in the plugins folder.
            Assembly asm = Assembly.LoadFrom(dll);
            Type type = asm.GetTypes().First(t => t.GetCustomAttributes(typeof(BepInPlugin), false).Length > 0);
            var go = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(go);
            plugin = (MonoBehaviour)go.AddComponent(type);
            config = ((BaseUnityPlugin)plugin).Config;
            lateUpdate = type.GetMethod("LateUpdate", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            // Awake is invoked by hand through reflection; in Unity, AddComponent itself runs it.
            type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(plugin, null);
            Print("[host] loaded " + type.FullName + " from " + dll);
        }

        private static void ShowMenu()
        {
            menu = new GameObject("FejdStartup").AddComponent<FejdStartup>();
            FejdStartup.instance = menu;
            menu.Boot();
            Print("[host] main menu");
        }

        private static void EnterWorld()
        {
            if (menu != null) { UnityEngine.Object.Destroy(menu.m_mainMenu); UnityEngine.Object.Destroy(menu.gameObject); menu = null; }
            worldName = Opt("world", "Meadows");
            peer = null;
            worldUid = World.StableId("world:" + worldName);
            if (Options.ContainsKey("listen")) peer = Peer.Listen(Opt("listen", ""), World.Hello(worldName, worldUid));
            else if (Options.ContainsKey("connect"))
            {
                peer = Peer.Connect(Opt("connect", ""));
                // The joining host plays in the listening host's world.
                var until = DateTime.UtcNow.AddSeconds(10);
                while (DateTime.UtcNow < until)
                {
                    if (peer.Inbox.TryPeek(out var m) && (string)m["t"] == "hello") { worldName = (string)m["world"]; break; }
                    System.Threading.Thread.Sleep(10);
                }
            }
            worldUid = World.StableId("world:" + worldName);
            Game.Enter(worldName, worldUid, Opt("name", "Viking"), peer);
            if (Options.ContainsKey("connect")) Game.Peer?.Send(World.Hello(worldName, worldUid));
            Print("[host] entered world " + worldName + " as " + Opt("name", "Viking") + " uid " + ZNet.GetUID());
            Frames(1);
        }

        private static void Frame()
        {
            // Each frame moves the clock exactly 1/60 s, whatever real time passed, and scaled and
            // unscaled time move alike, unlike Unity, where Time.time follows the real clock;
            // "wait 0.5" therefore runs 30 frames.
            Time.frameCount++;
            Time.time += 1f / Fps;
            Time.unscaledTime += 1f / Fps;
            Time.deltaTime = Time.unscaledDeltaTime = 1f / Fps;
            if (ZNet.instance != null) Game.Update();
            lateUpdate.Invoke(plugin, null);
            Application.InvokeOnBeforeRender();
            if (ZNet.instance != null) Game.AfterFrame();
            UnityEngine.Object.DestroyPending();
            Input.EndFrame();
        }

        private static void Frames(int n)
        {
            for (int i = 0; i < n; i++)
            {
                Frame();
                // A joined host gets a moment to answer.
                if (Game.Peer != null && i % 6 == 5) System.Threading.Thread.Sleep(1);
            }
        }

        private static float F(string s) => float.Parse(s, Inv);
        private static KeyCode Key(string s) => (KeyCode)Enum.Parse(typeof(KeyCode), s, true);
        private static GameObject Target(string s) => Game.Find(s) ?? throw new ArgumentException("no target " + s);

        private static readonly string[] Help =
        {
            "frames N | wait SECONDS | key K | hold K | release K | mouse X Y | click | middle | scroll D",
            "map open|close | pin X Z TYPE [NAME] | unpin N | pins | move X Y Z | walk TARGET X Z | look X Y Z",
            "spawn PREFAB X Z [boss|tamed|falling] | chars | hit TARGET AMOUNT [TYPE] [from ATTACKER|none] | kill TARGET",
            "equip axe|pickaxe|sword|rod | attack | place | remove | station X Z | cook | fish | unfish",
            "set health|eitr|stamina|rested|foods|durability|weight VALUE | die | respawn",
            "sign X Z | portal X Z | edit TARGET | type TEXT | confirm",
            "ship spawn X Z | ship board TARGET | ship leave | ship move TARGET X Z | recv METHOD [\"ARG\",...]",
            "menu | world | lang NAME | config SECTION KEY VALUE | configfile | ui | players | quit",
        };

        private static void Command(string line)
        {
            string[] a = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string rest = a.Length > 1 ? line.Substring(line.IndexOf(' ') + 1) : "";
            Player me = Game.Local;
            switch (a[0])
            {
                case "help": foreach (string h in Help) Print(h); break;
                case "frames": Frames(int.Parse(a[1], Inv)); break;
                case "wait": Frames((int)Math.Round(F(a[1]) * Fps)); break;
                case "key": Input.Press(Key(a[1])); Frame(); Input.Release(Key(a[1])); Frame(); break;
                case "hold": Input.Press(Key(a[1])); Frame(); break;
                case "release": Input.Release(Key(a[1])); Frame(); break;
                case "mouse": Input.mousePosition = new Vector3(F(a[1]), F(a[2]), 0f); Frame(); break;
                case "click":
                    // The EventSystem clicks a Button first, then the frame sees the button down.
                    EventSystem.Click(Input.mousePosition);
                    Input.Press(KeyCode.Mouse0); Frame(); Input.Release(KeyCode.Mouse0); Frame();
                    break;
                case "middle": Minimap.instance.MiddleClick(); Frame(); break;
                case "scroll": Input.mouseScrollDelta = new Vector2(0f, F(a[1])); Frame(); break;
                case "map": Minimap.instance.SetMapMode(a[1] == "open" ? Minimap.MapMode.Large : Minimap.MapMode.Small); Frames(2); break;
                case "pin":
                    Minimap.instance.AddPin(new Vector3(F(a[1]), World.Ground(F(a[1]), F(a[2])), F(a[2])), (Minimap.PinType)Enum.Parse(typeof(Minimap.PinType), a[3], true), a.Length > 4 ? string.Join(" ", a.Skip(4)) : "", true, false);
                    Frame();
                    break;
                case "unpin": Minimap.instance.RemovePin(Minimap.instance.Pins[int.Parse(a[1], Inv)]); Frame(); break;
                case "pins": PrintPins(); break;
                case "move": me.transform.position = new Vector3(F(a[1]), F(a[2]), F(a[3])); Frame(); break;
                case "walk": Target(a[1]).transform.position = new Vector3(F(a[2]), World.Ground(F(a[2]), F(a[3])), F(a[3])); Frame(); break;
                case "look": Game.Look(new Vector3(F(a[1]), F(a[2]), F(a[3]))); Frame(); break;
                case "spawn": Spawn(a); break;
                case "chars":
                    foreach (Character c in Character.GetAllCharacters())
                        Print("[char] " + c.GetComponent<ZNetView>().GetZDO().m_uid + " " + c.gameObject.name + " hp " + c.GetHealth().ToString("0.#", Inv) + (c.IsPlayer() ? " player " + ((Player)c).GetPlayerName() : "") + " at " + c.transform.position);
                    break;
                case "hit": Hit(a); Frame(); break;
                case "kill": Target(a[1]).GetComponent<Character>().SetHealth(0f); Frame(); break;
                case "equip": Equip(a[1]); break;
                case "attack": me.StartMeleeAttack(); Frame(); break;
                case "place":
                    var piece = new GameObject("piece_wall").AddComponent<Piece>();
                    piece.m_name = "$piece_woodwall";
                    piece.gameObject.SetActive(false);
                    me.TryPlacePiece(piece);
                    UnityEngine.Object.Destroy(piece.gameObject);
                    Frame();
                    break;
                case "remove": me.RemovePiece(); Frame(); break;
                case "station": Print("[host] " + Game.Name(Game.Spawn("piece_cookingstation", new Vector3(F(a[1]), World.Ground(F(a[1]), F(a[2])), F(a[2])), null).gameObject)); break;
                case "cook": Cook(); Frame(); break;
                case "fish":
                    Equip("rod");
                    var fl = new GameObject("FishingFloat").AddComponent<FishingFloat>();
                    fl.transform.position = me.transform.position + me.transform.forward * 10f;
                    Frame();
                    break;
                case "unfish": foreach (FishingFloat f in FishingFloat.GetAllInstances().ToArray()) UnityEngine.Object.Destroy(f.gameObject); Frame(); break;
                case "set": Set(a[1], rest.Substring(a[1].Length).Trim()); Frame(); break;
                case "die": me.SetHealth(0f); Frames(2); break;
                case "respawn": me.GetComponent<ZNetView>().GetZDO().Set("dead", false); me.SetHealth(me.GetMaxHealth()); Frame(); break;
                case "sign":
                case "portal":
                    var obj = Game.Spawn(a[0], new Vector3(F(a[1]), World.Ground(F(a[1]), F(a[2])), F(a[2])), null);
                    Print("[host] " + Game.Name(obj.gameObject));
                    break;
                case "edit": TextInput.instance.RequestText(Target(a[1]).GetComponent<TextReceiver>(), "$piece_sign_input", 100); Frame(); break;
                case "type": TextInput.instance.Type(rest); Frame(); break;
                case "confirm": TextInput.instance.OnEnter(); Frame(); break;
                case "ship": Ship(a); break;
                // A routed call as it arrives from a peer (uid 1): the method, then its string arguments as a JSON array.
                case "recv": ZRoutedRpc.instance.Deliver(1L, ZDOID.None, a[1], Newtonsoft.Json.Linq.JArray.Parse(rest.Substring(a[1].Length)).Select(t => (object)(string)t).ToArray()); Frame(); break;
                case "menu": Game.Leave(); ShowMenu(); Frames(2); break;
                case "world": EnterWorld(); break;
                case "lang": Localization.instance.m_language = a[1]; Frame(); break;
                case "config":
                    if (!config.TryGetEntry(a[1], a[2], out ConfigEntryBase entry)) throw new ArgumentException("no config entry " + a[1] + "." + a[2]);
                    entry.SetSerializedValue(string.Join(" ", a.Skip(3)));
                    Frame();
                    break;
                case "configfile": Print(File.ReadAllText(config.ConfigFilePath)); break;
                case "ui": PrintUi(); break;
                case "players":
                    foreach (Player p in Player.GetAllPlayers())
                        Print("[player] " + p.GetPlayerName() + " id " + p.GetPlayerID() + " uid " + p.GetComponent<ZNetView>().GetZDO().GetOwner() + " hp " + p.GetHealth().ToString("0.#", Inv) + " at " + p.transform.position);
                    break;
                default: throw new ArgumentException("unknown command; try help");
            }
        }

        private static void Spawn(string[] a)
        {
            string prefab = a[1];
            Vector3 pos = new Vector3(F(a[2]), World.Ground(F(a[2]), F(a[3])), F(a[3]));
            string flag = a.Length > 4 ? a[4] : "";
            GameObject go;
            if (prefab.Equals("tree", StringComparison.OrdinalIgnoreCase))
            {
                go = new GameObject("Beech_log");
                go.transform.position = pos;
                go.AddComponent<SphereCollider>().radius = 2f;
                var rb = go.AddComponent<Rigidbody>();
                if (flag == "falling") rb.linearVelocity = new Vector3(0f, -4f, 2f);
                else rb.sleeping = true;
            }
            else
            {
                Component c = Game.Spawn(prefab, pos, null);
                go = c.gameObject;
                ZDO z = go.GetComponent<ZNetView>().GetZDO();
                if (flag == "tamed") { z.Set("tamed", true); z.Set("follow", Game.Local.GetPlayerName()); }
                // The flag rides on the record, so the other host makes its copy a boss too.
                if (flag == "boss") { z.Set("host.boss", true); go.GetComponent<Character>().m_boss = true; }
            }
            Print("[host] spawned " + Game.Name(go) + " " + go.name + (go.GetComponent<ZNetView>() != null ? " " + go.GetComponent<ZNetView>().GetZDO().m_uid : ""));
            Frame();
        }

        // hit TARGET AMOUNT [TYPE] [from ATTACKER|none]: TYPE is a damage channel or a hit type.
        private static void Hit(string[] a)
        {
            Character target = Target(a[1]).GetComponent<Character>();
            float amount = F(a[2]);
            var hit = new HitData { m_point = target.GetCenterPoint() };
            string type = a.Length > 3 && a[3] != "from" ? a[3].ToLowerInvariant() : "blunt";
            int fromAt = Array.IndexOf(a, "from");
            FieldInfo channel = typeof(HitData.DamageTypes).GetField("m_" + type, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            // A plain hit comes from the local player, a hit type (fall, drowning, ...) from nobody.
            Character attacker = fromAt >= 0 ? (a[fromAt + 1] == "none" ? null : Target(a[fromAt + 1]).GetComponent<Character>()) : channel != null ? Game.Local : null;
            if (channel != null)
            {
                object d = hit.m_damage;
                channel.SetValue(d, amount);
                hit.m_damage = (HitData.DamageTypes)d;
                hit.m_hitType = attacker == null ? HitData.HitType.Undefined : attacker.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
            }
            else
            {
                hit.m_hitType = (HitData.HitType)Enum.Parse(typeof(HitData.HitType), type, true);
                hit.m_damage.m_damage = amount;
            }
            hit.SetAttacker(attacker);
            target.Damage(hit);
        }

        private static void Equip(string what)
        {
            var item = new ItemDrop.ItemData();
            var s = item.m_shared;
            s.m_name = "$item_" + what;
            s.m_useDurability = true;
            switch (what)
            {
                case "axe": s.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon; s.m_skillType = Skills.SkillType.Axes; s.m_toolTier = 1; s.m_damages.m_slash = 20f; s.m_damages.m_chop = 25f; break;
                case "pickaxe": s.m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon; s.m_skillType = Skills.SkillType.Pickaxes; s.m_toolTier = 1; s.m_damages.m_pierce = 10f; s.m_damages.m_pickaxe = 25f; break;
                case "rod": s.m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon; s.m_skillType = Skills.SkillType.Fishing; break;
                default: s.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon; s.m_skillType = Skills.SkillType.Swords; s.m_damages.m_slash = 30f; break;
            }
            Game.Local.GetInventory().AddItem(item);
            Game.Local.EquipItem(item);
            Frame();
        }

        private static void Cook()
        {
            CookingStation st = UnityEngine.Object.FindObjectsOfType<CookingStation>().OrderBy(c => Vector3.Distance(c.transform.position, Game.Local.transform.position)).FirstOrDefault();
            if (st == null) throw new ArgumentException("no cooking station");
            var meat = new ItemDrop.ItemData();
            meat.m_shared.m_name = "$item_boar_meat";
            st.AddFood(Game.Local, meat);
        }

        private static ItemDrop.ItemData Food(string name)
        {
            var f = new ItemDrop.ItemData();
            f.m_shared.m_name = name;
            f.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            f.m_shared.m_food = 20f;
            return f;
        }

        private static void Set(string what, string value)
        {
            Player me = Game.Local;
            ZDO z = me.GetComponent<ZNetView>().GetZDO();
            switch (what)
            {
                case "health": me.SetHealth(F(value)); break;
                case "eitr": z.Set("eitr", F(value.Split(' ')[0])); z.Set("max_eitr", F(value.Split(' ').Last())); break;
                case "stamina": z.Set("stamina", F(value.Split(' ')[0])); z.Set("max_stamina", F(value.Split(' ').Last())); break;
                case "rested": if (value == "on") me.GetSEMan().AddStatusEffect("Rested"); else me.GetSEMan().RemoveStatusEffect("Rested"); break;
                case "foods":
                    // N eaten foods, and whether a food not yet eaten is carried.
                    me.GetFoods().Clear();
                    for (int i = 0; i < int.Parse(value.Split(' ')[0], Inv); i++) me.EatFood(Food("$item_food" + i));
                    if (value.EndsWith("carry")) me.GetInventory().AddItem(Food("$item_raspberries"));
                    break;
                case "durability": foreach (var i in me.GetInventory().GetAllItems()) if (i.m_equipped) i.m_durability = F(value); break;
                case "weight": var rock = new ItemDrop.ItemData(); rock.m_shared.m_name = "$item_stone"; rock.m_shared.m_weight = F(value); me.GetInventory().AddItem(rock); break;
                default: throw new ArgumentException("set what?");
            }
        }

        private static void Ship(string[] a)
        {
            Player me = Game.Local;
            switch (a[1])
            {
                case "spawn":
                    var s = Game.Spawn("Karve", new Vector3(F(a[2]), 30f, F(a[3])), null);
                    Print("[host] spawned " + Game.Name(s.gameObject) + " Karve " + s.GetComponent<ZNetView>().GetZDO().m_uid);
                    break;
                case "board": var ship = Target(a[2]).GetComponent<global::Ship>(); ship.Board(me); me.transform.position = ship.transform.position; break;
                case "leave": global::Ship.GetLocalShip()?.Leave(me); break;
                case "move": Target(a[2]).GetComponent<global::Ship>().MoveTo(new Vector3(F(a[3]), 30f, F(a[4]))); break;
            }
            Frame();
        }

        // Where the rect shows on the screen: a camera or world-space canvas is seen through its camera.
        private static Rect ScreenRect(RectTransform rt)
        {
            Transform root = rt;
            while (root.parent != null) root = root.parent;
            Canvas canvas = root.GetComponent<Canvas>();
            Camera cam = canvas == null ? null : canvas.renderMode == RenderMode.WorldSpace ? Camera.main
                : canvas.renderMode == RenderMode.ScreenSpaceCamera ? canvas.worldCamera : null;
            var c = new Vector3[4];
            rt.GetWorldCorners(c);
            Vector2[] s = c.Select(p => RectTransformUtility.WorldToScreenPoint(cam, p)).ToArray();
            return Rect.MinMaxRect(s.Min(p => p.x), s.Min(p => p.y), s.Max(p => p.x), s.Max(p => p.y));
        }

        private static void PrintPins()
        {
            List<Minimap.PinData> pins = Minimap.instance.Pins;
            for (int i = 0; i < pins.Count; i++)
            {
                Minimap.PinData p = pins[i];
                Image img = p.m_uiElement != null ? p.m_uiElement.GetComponent<Image>() : null;
                Print("[pin] " + i + " " + p.m_type + " \"" + p.m_name + "\" at " + p.m_pos + " save " + p.m_save
                      + (p.m_uiElement != null ? " rect " + ScreenRect(p.m_uiElement) : "")
                      + (img != null ? " color " + img.color + " sprite " + (img.sprite != null ? img.sprite.name : "-") : ""));
            }
        }

        // Every active UI graphic: path, screen rect, colour, sprite and text.
        private static void PrintUi()
        {
            foreach (GameObject root in GameObject.AllObjects)
            {
                if (root.transform.parent != null || !root.activeInHierarchy || root.GetComponent<Canvas>() == null) continue;
                foreach (Graphic g in root.GetComponentsInChildren<Graphic>(false))
                {
                    var sb = new StringBuilder("[ui] ");
                    for (Transform t = g.transform; t != null; t = t.parent) sb.Insert(5, "/" + t.name);
                    sb.Append(' ').Append(ScreenRect(g.rectTransform)).Append(" color ").Append(g.color);
                    if (g is Image im && im.sprite != null) sb.Append(" sprite ").Append(im.sprite.name);
                    if (g is Text tx) sb.Append(" text \"").Append(tx.text.Replace("\n", "\\n")).Append('"');
                    if (g is TMP_Text tm) sb.Append(" text \"").Append(tm.text.Replace("\n", "\\n")).Append('"');
                    Print(sb.ToString());
                }
            }
        }
    }
}
