/*
 * Marks are stored in one dictionary keyed by owner name, so each name holds at most one mark.
 * PlaceFromCrosshair builds a mark from the aimed character, a ray hit or a terrain point, stores
 * it under the local player's name and sends it; RpcReceiveSet parses the same nine-field text
 * from peers into the same dictionary. Tick, called repeatedly, drops expired marks along with
 * their map pins, moves the rest onto their targets, keeps one vanilla map pin per mark and
 * resends the local mark every two seconds. Collect turns each mark into a HUD marker. Register
 * has to run for each new ZRoutedRpc so the handler exists before marks arrive.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Splatform;
using UnityEngine;

namespace Brimevel.Iconsee
{
    // Temporary crosshair marker, one active marker per player, shared with peers over RPC.
    internal static class TempMarks
    {
        /// <summary>
        /// Senders and receivers both use this name, so it has to be identical on every peer.
        /// </summary>
        private const string RpcSet = "Icons_Mark";
        /// <summary>
        /// Seconds between resends of the local mark; each resend resets the receivers' expiry from
        /// the remaining life it carries.
        /// </summary>
        private const float ResendInterval = 2f;
        /// <summary>
        /// Radius in screen pixels around the screen centre within which a character's projected
        /// centre counts as aimed at.
        /// </summary>
        private const float AimAssistPixels = 90f;
        /// <summary>
        /// Upper limit on the camera-space depth from WorldToScreenPoint; characters farther than
        /// this along the view direction are ignored by aim assist.
        /// </summary>
        private const float AimAssistMaxMeters = 120f;

        /// <summary>
        /// Sent as its integer value (Point 0, Monster 1, Player 2), so the order of members is
        /// part of the wire format.
        /// </summary>
        private enum Kind { Point, Monster, Player }

        /// <summary>
        /// Local is the marked point in the target's local space and World its current world
        /// position. Expire and NextResolve are in Time.time seconds. Obj and Pin exist only on
        /// this client and are never sent.
        /// </summary>
        private sealed class Mark
        {
            public string Owner;
            public Kind Kind;
            public bool HasTarget;
            public ZDOID Target;
            public string TargetText;
            public Vector3 Local;
            public Vector3 World;
            public float Expire;
            public GameObject Obj;
            public float NextResolve;
            public Minimap.PinData Pin;
        }

        /// <summary>
        /// Keyed by owner name, so a new mark from the same player replaces the old one.
        /// </summary>
        private static readonly Dictionary<string, Mark> Marks = new Dictionary<string, Mark>();
        /// <summary>
        /// Reused list of expired keys, because entries cannot be removed from Marks while it is
        /// being enumerated.
        /// </summary>
        private static readonly List<string> Dead = new List<string>();

        // layers the crosshair ray may stop on
        private static readonly int Mask = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain",
            "vehicle", "character", "character_net", "character_ghost", "character_noenv");

        /// <summary>
        /// Time.time at which Tick next resends the local player's mark; PlaceFromCrosshair pushes
        /// it back after its own send.
        /// </summary>
        private static float nextResend;

        /// <summary>
        /// Clears every stored mark, since those belong to the previous RPC instance's session. The
        /// handler receives the owner name and the packed payload as two strings.
        /// </summary>
        internal static void Register(ZRoutedRpc rpc)
        {
            Marks.Clear();
            rpc.Register<string, string>(RpcSet, RpcReceiveSet);
        }

        // ---------- serialization: kind;targetId;localX;localY;localZ;worldX;worldY;worldZ;lifeSec ----------
        private static string F(float v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Parses with the invariant culture to match F, so a decimal point written by one peer
        /// reads the same under any locale.
        /// </summary>
        private static bool TryF(string s, out float v)
        {
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        /// <summary>
        /// Remaining life is sent instead of Expire because Time.time differs per process. For
        /// example, Expire 40 at Time.time 25 packs as 15, and the receiver sets its own expiry 15
        /// s ahead. A point mark leaves the second field empty, and F keeps at most three decimals.
        /// </summary>
        private static string Pack(Mark m)
        {
            float life = Mathf.Max(0, m.Expire - Time.time);
            return (int)m.Kind + ";" + (m.HasTarget ? m.TargetText : "") + ";" +
                   F(m.Local.x) + ";" + F(m.Local.y) + ";" + F(m.Local.z) + ";" +
                   F(m.World.x) + ";" + F(m.World.y) + ";" + F(m.World.z) + ";" + F(life);
        }

        /// <summary>
        /// Does nothing outside a session; the owner name travels as its own RPC argument beside
        /// the payload.
        /// </summary>
        private static void Send(Mark m)
        {
            var rpc = ZRoutedRpc.instance;
            if (rpc == null) return;
            rpc.InvokeRoutedRPC(0L, RpcSet, m.Owner, Pack(m));
        }

        /// <summary>
        /// Accepts only two colon-separated parts, a long and a uint, e.g. "12345:67". Anything
        /// else, including the empty field of a point mark, yields false and a default id.
        /// </summary>
        private static bool TryParseId(string s, out ZDOID id)
        {
            id = default(ZDOID);
            if (string.IsNullOrEmpty(s)) return false;
            var parts = s.Split(':');
            long user;
            uint counter;
            if (parts.Length != 2 || !long.TryParse(parts[0], out user) || !uint.TryParse(parts[1], out counter)) return false;
            id = new ZDOID(user, counter);
            return true;
        }

        /// <summary>
        /// Drops the whole message when the payload lacks exactly nine fields or any kind or float
        /// field fails to parse.
        /// </summary>
        private static void RpcReceiveSet(long sender, string owner, string payload)
        {
            // owner is also used as a dictionary key and printed as text - cap it, RPCs are client data
            if (string.IsNullOrEmpty(owner) || owner.Length > 64 || string.IsNullOrEmpty(payload)) return;
            var f = payload.Split(';');
            if (f.Length != 9) return;

            int kind;
            if (!int.TryParse(f[0], out kind)) return;
            float lx, ly, lz, wx, wy, wz, life;
            if (!TryF(f[2], out lx) || !TryF(f[3], out ly) || !TryF(f[4], out lz)) return;
            if (!TryF(f[5], out wx) || !TryF(f[6], out wy) || !TryF(f[7], out wz) || !TryF(f[8], out life)) return;

            Mark m;
            // A mark counts as new unless this owner already has one with the same target text. In
            // that case the existing object keeps its Obj, Pin and NextResolve and only its data
            // is updated, so an unchanged target is neither searched for again nor re-pinned on
            // each resend.
            var isNew = !(Marks.TryGetValue(owner, out m) && m.TargetText == f[1]);
            if (isNew)
            {
                if (m != null) RemovePinOf(m);
                m = new Mark { Owner = owner };
                Marks[owner] = m;
            }
            // Any kind value other than 1 or 2 becomes Point.
            m.Kind = kind == 2 ? Kind.Player : kind == 1 ? Kind.Monster : Kind.Point;
            m.TargetText = f[1];
            m.HasTarget = TryParseId(f[1], out m.Target);
            m.Local = new Vector3(lx, ly, lz);
            m.World = new Vector3(wx, wy, wz);
            // The received life is added to this client's clock, giving a purely local expiry.
            m.Expire = Time.time + life;
        }

        /// <summary>
        /// Returns the living character other than self whose centre projects nearest the screen
        /// centre, strictly inside AimAssistPixels and in front of the camera within
        /// AimAssistMaxMeters, and sets point to that centre. With none in range it returns null
        /// and point stays zero.
        /// </summary>
        private static Character FindCharacterNearCrosshair(Camera cam, Player self, out Vector3 point)
        {
            point = Vector3.zero;
            var chars = Character.GetAllCharacters();
            if (chars == null) return null;
            // Scan every loaded character, so coarse aim must be capped to targets near the
            // crosshair. Otherwise aiming straight down snaps to any far player's centre.
            var center = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            Character best = null;
            var bestScore = AimAssistPixels;
            for (var i = 0; i < chars.Count; i++)
            {
                var c = chars[i];
                if (c == null || c == self || c.IsDead()) continue;
                var p = c.GetCenterPoint();
                var vp = cam.WorldToScreenPoint(p);
                // A depth of zero or less means the centre is behind the camera, where the screen
                // coordinates mean nothing.
                if (vp.z <= 0 || vp.z > AimAssistMaxMeters) continue;
                var score = Vector2.Distance(new Vector2(vp.x, vp.y), center);
                if (score >= bestScore) continue;
                bestScore = score;
                best = c;
                point = p;
            }
            return best;
        }

        /// <summary>
        /// Tries an aim-assisted character first, then the nearest ray hit within 1500 m that is
        /// not the player's own body, then terrain from QuickPin's ray march. If all three fail,
        /// the player gets the no-aim message and no mark is made. Lifetime is the configured
        /// number of seconds, but at least 3.
        /// </summary>
        internal static void PlaceFromCrosshair(Player player)
        {
            var cam = Camera.main;
            if (cam == null) return;
            var origin = cam.transform.position;
            var dir = cam.transform.forward;
            var mark = new Mark
            {
                Owner = player.GetPlayerName(),
                Expire = Time.time + Mathf.Max(3f, Plugin.TempMarkSeconds.Value),
            };

            Transform tracked = null;
            ZNetView view = null;
            var aim = FindCharacterNearCrosshair(cam, player, out var aimWorld);
            if (aim != null)
            {
                mark.Kind = aim.IsPlayer() ? Kind.Player : Kind.Monster;
                mark.World = aimWorld;
                view = aim.GetComponent<ZNetView>(); // attach by ZDO - wobble-proof
                tracked = aim.transform;
            }
            else
            {
                // Nearest solid hit along the ray first, then terrain along the way.
                var solidHit = default(RaycastHit);
                var solid = false;
                var hits = Physics.RaycastAll(origin, dir, 1500f, Mask, QueryTriggerInteraction.Ignore);
                // RaycastAll returns hits in no set order, so they are sorted by distance before
                // the first usable one is taken.
                Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                for (var h = 0; h < hits.Length; h++)
                {
                    var col = hits[h].collider;
                    if (col == null) continue;
                    if (col.GetComponentInParent<Player>() == player) continue; // our own body
                    solidHit = hits[h];
                    solid = true;
                    break;
                }
                if (solid)
                {
                    mark.World = solidHit.point;
                    var character = solidHit.collider.GetComponentInParent<Character>();
                    if (character != null)
                    {
                        mark.Kind = character.IsPlayer() ? Kind.Player : Kind.Monster;
                        view = character.GetComponent<ZNetView>();
                        tracked = character.transform;
                    }
                    else
                    {
                        // even a static object (building, rock) is a solid point - track it by ZDO
                        view = solidHit.collider.GetComponentInParent<ZNetView>();
                        if (view != null) tracked = view.transform;
                    }
                }
                else
                {
                    if (!QuickPin.TryRayMarchTerrain(origin, dir, out var g))
                    {
                        player.Message(MessageHud.MessageType.TopLeft, Loc.T("msg.noAim"));
                        return;
                    }
                    mark.World = g;
                    // no solid hit -> terrain only: the pin stays a plain point
                }
            }

            // A target is kept only when it has a ZDO, whose id peers can resolve. Local stores
            // the hit point relative to the target, so the mark moves and turns with it.
            if (view != null && tracked != null && view.GetZDO() != null)
            {
                mark.HasTarget = true;
                mark.TargetText = view.GetZDO().m_uid.ToString();
                mark.Target = view.GetZDO().m_uid;
                mark.Local = tracked.InverseTransformPoint(mark.World);
                mark.Obj = tracked.gameObject;
            }

            Mark old;
            // The old pin is removed first; otherwise it would stay on the map once the dictionary
            // entry is overwritten.
            if (Marks.TryGetValue(mark.Owner, out old)) RemovePinOf(old);
            Marks[mark.Owner] = mark;
            Send(mark);
            nextResend = Time.time + ResendInterval;
            player.Message(MessageHud.MessageType.TopLeft, Loc.T("msg.markPlaced"));
        }

        internal static void Tick()
        {
            if (Marks.Count == 0) return;
            Dead.Clear();
            foreach (var kv in Marks)
            {
                var m = kv.Value;
                if (Time.time >= m.Expire)
                {
                    Dead.Add(kv.Key);
                    continue;
                }
                Follow(m);
            }
            // Removal happens after the loop, and each expired mark's map pin goes with it.
            for (var i = 0; i < Dead.Count; i++)
            {
                Mark m;
                if (Marks.TryGetValue(Dead[i], out m)) RemovePinOf(m);
                Marks.Remove(Dead[i]);
            }
            UpdateMapPins();

            // keep our own mark alive on peers: resend periodically
            var me = Player.m_localPlayer;
            if (me != null && Time.time >= nextResend)
            {
                nextResend = Time.time + ResendInterval;
                Mark m;
                // Looks up the mark by the local player's name, the same value PlaceFromCrosshair
                // used as Owner.
                if (Marks.TryGetValue(me.GetPlayerName(), out m)) Send(m);
            }
        }

        /// <summary>
        /// Point marks keep their World as is. For a target, a missing instance is looked up at
        /// most every 0.5 s. When the instance is loaded, World is Local transformed by its current
        /// transform; otherwise it is the ZDO position raised 1 m. If neither exists, World keeps
        /// its last value.
        /// </summary>
        private static void Follow(Mark m)
        {
            if (!m.HasTarget) return;
            if (m.Obj == null && Time.time >= m.NextResolve)
            {
                m.NextResolve = Time.time + 0.5f; // throttle the scene scan
                m.Obj = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(m.Target) : null;
            }
            if (m.Obj != null)
            {
                m.World = m.Obj.transform.TransformPoint(m.Local);
                return;
            }
            // target not loaded here - fall back to its ZDO position
            if (ZDOMan.instance != null)
            {
                var z = ZDOMan.instance.GetZDO(m.Target);
                if (z != null) m.World = z.GetPosition() + Vector3.up;
            }
        }

        private static Sprite IconFor(Kind kind)
        {
            switch (kind)
            {
                case Kind.Player: return IconDraw.Person();
                case Kind.Monster: return IconDraw.Skull();
                default: return IconDraw.Circle();
            }
        }

        /// <summary>
        /// Opacity is forced to full for map pins; Collect replaces the alpha with its own setting.
        /// </summary>
        private static Color MarkColor()
        {
            var c = ColorSync.ParseHex(Plugin.TempMarkColor.Value);
            c.a = 1f;
            return c;
        }

        // maintain a real vanilla map pin per mark
        private static void UpdateMapPins()
        {
            // Creates a pin the first time a mark is seen and afterwards moves it to World. Every
            // 30th frame each pin is checked against the map's list, and a pin removed by anything
            // else is dropped so this pass adds a fresh one. Pins are created unsaved as Icon3 and
            // named after the owner, and the tint is applied only once the pin has a UI element.
            var map = Minimap.instance;
            var pins = MapAccess.Pins();
            if (map == null || pins == null) return;
            var tint = MarkColor();
            var refresh = Time.frameCount % 30 == 0;
            foreach (var kv in Marks)
            {
                var mark = kv.Value;
                var icon = IconFor(mark.Kind);
                if (mark.Pin != null && refresh && !pins.Contains(mark.Pin)) mark.Pin = null;
                if (mark.Pin == null)
                {
                    var pin = map.AddPin(mark.World, Minimap.PinType.Icon3, mark.Owner, false, false, 0L, default(PlatformUserID));
                    // If AddPin returns null, the mark is tried again on the next Tick.
                    if (pin == null) continue;
                    pin.m_icon = icon;
                    mark.Pin = pin;
                }
                else
                {
                    mark.Pin.m_pos = mark.World;
                    if (mark.Pin.m_icon != icon) mark.Pin.m_icon = icon;
                    if (mark.Pin.m_uiElement != null)
                    {
                        var img = MapAccess.PinImage(mark.Pin);
                        if (img != null)
                        {
                            if (img.sprite != icon) img.sprite = icon;
                            img.color = tint;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clears Pin even without a minimap, so a later UpdateMapPins adds a new pin instead of
        /// using a stale reference.
        /// </summary>
        private static void RemovePinOf(Mark m)
        {
            var map = Minimap.instance;
            if (m.Pin != null && map != null) map.RemovePin(m.Pin);
            m.Pin = null;
        }

        // World position follows the target's current transform, same as crosshair placement.
        internal static void Collect(HudContext c)
        {
            if (Marks.Count == 0) return;
            var size = Mathf.Max(8f, Plugin.TempMarkSize.Value);
            var color = MarkColor();
            color.a = Mathf.Clamp01(Plugin.TempMarkOpacity.Value);
            foreach (var kv in Marks)
            {
                var m = kv.Value;
                var lift = m.World + Vector3.up * 0.3f;
                var dist = Vector3.Distance(c.PlayerPos, m.World);
                var label = m.Owner + "  " + UiUtil.FormatDistance(dist);
                HudMarkers.Add(c, IconFor(m.Kind), color, size, lift, label, true);
            }
        }
    }
}
