/*
 * Tracks each main-boss fight as a FightRecord stored, serialized, in the boss's ZDO under
 * StateKey. Cache maps a ZDO uid to the parsed record and the string last written. When the ZDO
 * string differs from that string, Get parses the ZDO again, so a peer that becomes owner
 * continues the same record. Tick and Begin open records for alerted bosses. OnBossHit adds
 * per-type and per-player damage and writes at most once per WriteInterval. OnBossDeath marks the
 * record finished, clears the ZDO state and publishes it. Every write is also published live
 * through CombatSync.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Brimevel.Iconsee;

internal static class CombatFights
{
    private const string StateKey = "Iconsee_cfight";
    private const float WriteInterval = 1f;
    /// <summary>
    /// Players beyond this count are credited to UnknownDamage.
    /// </summary>
    private const int MaxPlayers = 64;

    private sealed class Active
    {
        public FightRecord Rec;
        public string Written;
        public float NextWrite;
        public Character Boss;
    }

    private static readonly Dictionary<string, Active> Cache = new(StringComparer.Ordinal);
    private static float _nextScan;

    private static readonly List<string> Gone = new();

    internal static void Reset() { Cache.Clear(); }

    /// <summary>
    /// Returns -1 when there is no network instance, and every caller stops on a negative time.
    /// </summary>
    private static double NetNow()
    {
        var z = ZNet.instance;
        return z != null ? z.GetTimeSeconds() : -1;
    }

    /// <summary>
    /// For example, "Boss(Clone)" becomes "Boss". A name starting with "(Clone)" has index 0 and is
    /// kept whole.
    /// </summary>
    private static string PrefabName(GameObject go)
    {
        var n = go.name;
        var i = n.IndexOf("(Clone)", StringComparison.Ordinal);
        if (i > 0) n = n.Substring(0, i);
        return n.Trim();
    }

    /// <summary>
    /// A cached entry is used only while its Written string still matches the ZDO. Otherwise the
    /// ZDO string is parsed, and finished records or records from another world are rejected. A new
    /// record's Key joins the world uid, ZDO uid and start time in milliseconds.
    /// </summary>
    private static Active Get(Character boss, ZDO zdo, string zkey, double now, bool create)
    {
        var s = zdo.GetString(StateKey, "");
        if (Cache.TryGetValue(zkey, out var a))
        {
            if (a.Written == s) return a;
            Cache.Remove(zkey);
        }

        FightRecord r = null;
        if (s.Length > 0)
        {
            if (!FightCodec.TryParse(s, out r) || r.Finished || r.WorldUid != CombatStore.WorldUid) r = null;
        }

        if (r == null)
        {
            if (!create) return null;
            r = new FightRecord
            {
                WorldUid = CombatStore.WorldUid,
                Key = CombatStore.WorldUid.ToString(CultureInfo.InvariantCulture) + ":" + zkey + ":" + ((long)(now * 1000.0)).ToString(CultureInfo.InvariantCulture),
                BossPrefab = PrefabName(boss.gameObject),
                BossName = boss.m_name,
                MaxHealth = boss.GetMaxHealth(),
                StartTime = now,
                EndTime = now,
            };
            // Written is empty for a new record even if the ZDO held a rejected string, which is
            // how Begin knows it was never written.
            s = "";
        }

        a = new Active { Rec = r, Written = s, NextWrite = 0f, Boss = boss };
        Cache[zkey] = a;
        return a;
    }

    private static void Write(ZDO zdo, Active a)
    {
        var s = FightCodec.Serialize(a.Rec);
        zdo.Set(StateKey, s);
        a.Written = s;
    }

    /// <summary>
    /// Runs at most once per second. It opens records for alerted, living main bosses this peer
    /// owns. It then rewrites each cached record every 5 s while this peer owns the boss and the
    /// ZDO still holds its last write, and forgets bosses whose objects were destroyed.
    /// </summary>
    internal static void Tick(float now)
    {
        if (!CombatStore.IsOpen) return;
        // Throttles the whole scan to one pass per WriteInterval.
        if (now < _nextScan) return;
        _nextScan = now + WriteInterval;

        var all = Character.GetAllCharacters();
        if (all != null)
        {
            for (var i = 0; i < all.Count; i++)
            {
                var c = all[i];
                if (c == null || !CombatRules.IsMainBoss(c) || c.IsDead()) continue;
                var ai = c.GetComponent<BaseAI>();
                if (ai == null || !ai.IsAlerted()) continue;
                var nview = c.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid() || !nview.IsOwner()) continue;
                Begin(c, nview);
            }
        }

        Gone.Clear();
        foreach (var kv in Cache)
        {
            var a = kv.Value;
            // Unity's null check is true for destroyed objects, so their entries are gathered for
            // removal after the loop.
            if (a.Boss == null) { Gone.Add(kv.Key); continue; }
            if (Time.time < a.NextWrite) continue;
            var nview = a.Boss.GetComponent<ZNetView>();
            var zdo = nview != null ? nview.GetZDO() : null;
            // The write is skipped when this peer lost ownership or another peer rewrote the
            // state. The next Get then rebuilds the entry from the ZDO.
            if (zdo == null || !nview.IsOwner() || zdo.GetString(StateKey, "") != a.Written) continue;
            a.NextWrite = Time.time + WriteInterval * 5f;
            Write(zdo, a);
            CombatSync.PublishLive(a.Rec);
        }
        for (var i = 0; i < Gone.Count; i++) Cache.Remove(Gone[i]);
    }

    private static void Begin(Character boss, ZNetView nview)
    {
        var zdo = nview.GetZDO();
        var now = NetNow();
        if (zdo == null || now < 0) return;
        var zkey = zdo.m_uid.ToString();
        var a = Get(boss, zdo, zkey, now, true);
        a.Boss = boss;
        // Only a freshly created record is written at once; existing ones keep their schedule.
        if (a.Written.Length == 0)
        {
            a.NextWrite = Time.time + WriteInterval * 5f;
            Write(zdo, a);
            CombatSync.PublishLive(a.Rec);
        }
    }

    internal static void OnBossHit(Character boss, ZNetView nview, float[] types, List<CombatPart> parts)
    {
        if (!CombatStore.IsOpen) return;
        var zdo = nview.GetZDO();
        var now = NetNow();
        if (zdo == null || now < 0) return;
        var zkey = zdo.m_uid.ToString();
        var a = Get(boss, zdo, zkey, now, true);
        a.Boss = boss;
        var r = a.Rec;

        // Revision rises on every hit.
        r.Hits++;
        r.Revision++;
        r.EndTime = now;

        // Bounded by both lengths, so a shorter array never overruns.
        for (var i = 0; i < types.Length && i < r.Types.Length; i++) r.Types[i] += types[i];

        for (var i = 0; i < parts.Count; i++)
        {
            var p = parts[i];
            FightPlayer bucket = null;
            // Parts with Id 0 never get a bucket and go straight to UnknownDamage.
            if (p.Id != 0L)
            {
                for (var k = 0; k < r.Players.Count; k++)
                    if (r.Players[k].Id == p.Id) { bucket = r.Players[k]; break; }
                if (bucket == null && r.Players.Count < MaxPlayers)
                {
                    bucket = new FightPlayer { Id = p.Id, Name = p.Name ?? "" };
                    r.Players.Add(bucket);
                }
            }
            if (bucket != null) bucket.Damage += p.Amount;
            else r.UnknownDamage += p.Amount;
            if (bucket != null && !string.IsNullOrEmpty(p.Name)) bucket.Name = p.Name;
        }

        if (Time.time >= a.NextWrite)
        {
            a.NextWrite = Time.time + WriteInterval;
            Write(zdo, a);
            CombatSync.PublishLive(r);
        }
    }

    internal static void OnBossDeath(Character boss, ZNetView nview)
    {
        if (!CombatStore.IsOpen) return;
        var zdo = nview.GetZDO();
        var now = NetNow();
        if (zdo == null || now < 0) return;
        var zkey = zdo.m_uid.ToString();
        // With create false, a boss that dies without an open record leaves no trace.
        var a = Get(boss, zdo, zkey, now, false);
        if (a == null) return;
        var r = a.Rec;
        r.Finished = true;
        r.EndTime = now;
        r.FinishedUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        r.Revision++;
        Cache.Remove(zkey);
        // Clearing the state makes the next Get for this ZDO start a new record, and the finished
        // record would be rejected on parse anyway.
        zdo.Set(StateKey, "");
        CombatSync.PublishFinished(r);
    }
}
