/*
 * Credits damage-over-time ticks to the players who applied them. While a hit context from
 * EnterHit/ExitHit matches the target, PoolAdd adds fire and spirit amounts to per-attacker
 * entries in a ledger for that target, and keeps one poison owner. On a Burning or Poisoned tick,
 * ConsumeTick drains those pools and fills FireShares, SpiritShares and PoisonShares with
 * fractions of the tick, and sets HasSplit. CombatCollector.BuildParts then reads these until the
 * next ClearSplit. Ledgers are kept only for targets this peer owns, keyed by ZDO uid, and drop
 * out after 60 s untouched.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Brimevel.Iconsee;

internal static class CombatDot
{
    /// <summary>
    /// One attacker's remaining fire and spirit pools on a target.
    /// </summary>
    private sealed class Entry
    {
        public long Id;
        public string Name;
        public float Fire;
        public float Spirit;
    }

    /// <summary>
    /// Per-target state. Touched is the last Time.time it was used, which decides staleness.
    /// </summary>
    private sealed class Ledger
    {
        public readonly List<Entry> Entries = new();
        public long PoisonId;
        public string PoisonName;
        public float PoisonLeft;
        public float Touched;
    }

    /// <summary>
    /// Frac is the part of the current tick owed to this player, from 0 to 1.
    /// </summary>
    internal struct Share
    {
        public long Id;
        public string Name;
        public float Frac;
    }

    private static readonly Dictionary<string, Ledger> Ledgers = new(StringComparer.Ordinal);
    private static readonly List<string> Stale = new();

    internal static readonly List<Share> FireShares = new();
    internal static readonly List<Share> SpiritShares = new();
    internal static readonly List<Share> PoisonShares = new();

    private const float StaleSeconds = 60f;
    private const float Epsilon = 0.0001f;
    /// <summary>
    /// Set for every Burning or Poisoned tick, even when no ledger is found. The collector then
    /// books the whole landed amount as a direct, Id 0 part.
    /// </summary>
    internal static bool HasSplit;

    private static Character _ctxTarget;
    private static HitData _ctxHit;

    internal static void Reset()
    {
        Ledgers.Clear();
        _ctxTarget = null;
        _ctxHit = null;
        ClearSplit();
    }

    internal static void EnterHit(Character target, HitData hit)
    {
        _ctxTarget = target;
        _ctxHit = hit;
    }

    internal static void ExitHit()
    {
        _ctxTarget = null;
        _ctxHit = null;
    }

    internal static void ClearSplit()
    {
        HasSplit = false;
        FireShares.Clear();
        SpiritShares.Clear();
        PoisonShares.Clear();
    }

    /// <summary>
    /// A ledger older than StaleSeconds is removed. With create it is replaced by a fresh one;
    /// without create the call returns null.
    /// </summary>
    private static Ledger Get(string zkey, bool create, float now)
    {
        if (Ledgers.TryGetValue(zkey, out var l))
        {
            if (now - l.Touched <= StaleSeconds) return l;
            Ledgers.Remove(zkey);
        }
        if (!create) return null;
        l = new Ledger { Touched = now };
        Ledgers[zkey] = l;
        return l;
    }

    /// <summary>
    /// Gives null with owner false unless this peer owns the target's ZDO.
    /// </summary>
    private static string TargetKey(Character target, out bool owner)
    {
        owner = false;
        var nview = target.GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid() || !nview.IsOwner()) return null;
        var zdo = nview.GetZDO();
        if (zdo == null) return null;
        owner = true;
        return zdo.m_uid.ToString();
    }

    internal static void PoolAdd(Character target, int channel, float damage)
    {
        if (!(damage > 0f) || target == null || !Plugin.CombatEnabled.Value) return;
        // Damage counts only between EnterHit and ExitHit for this exact target, since the
        // attacker is read from the stored hit.
        if (!ReferenceEquals(_ctxTarget, target) || _ctxHit == null) return;
        if (target.IsPlayer() || target.IsTamed()) return;

        var zkey = TargetKey(target, out var owner);
        if (!owner) return;

        // An unresolved attacker gets Id 0, so all such damage shares one entry.
        var owned = CombatOwner.Resolve(_ctxHit.GetAttacker(), out var name);
        var now = Time.time;
        var l = Get(zkey, true, now);
        l.Touched = now;

        if (channel == CombatTypes.Poison)
        {
            // Poison keeps one owner and does not stack. With 20 left, a new 15 is ignored, while
            // a new 25 takes over ownership and sets the remainder to 25.
            if (damage >= l.PoisonLeft)
            {
                l.PoisonId = owned;
                l.PoisonName = name;
                l.PoisonLeft = damage;
            }
            return;
        }

        Entry e = null;
        for (var i = 0; i < l.Entries.Count; i++)
            if (l.Entries[i].Id == owned) { e = l.Entries[i]; break; }
        if (e == null)
        {
            e = new Entry { Id = owned, Name = name };
            l.Entries.Add(e);
        }
        if (!string.IsNullOrEmpty(name)) e.Name = name;
        // Other channels add nothing, and the empty entry is later removed by ConsumeTick.
        if (channel == CombatTypes.Fire) e.Fire += damage;
        else if (channel == CombatTypes.Spirit) e.Spirit += damage;
    }

    internal static void ConsumeTick(Character target, HitData hit)
    {
        ClearSplit();
        if (hit == null) return;
        switch (hit.m_hitType)
        {
            case HitData.HitType.Burning:
            case HitData.HitType.Poisoned:
                HasSplit = true;
                var zkey = TargetKey(target, out var owner);
                if (!owner) return;
                var now = Time.time;
                var l = Get(zkey, false, now);
                if (l == null) return;
                l.Touched = now;

                ConsumeSum(l, hit.m_damage.m_fire, true, FireShares);
                ConsumeSum(l, hit.m_damage.m_spirit, false, SpiritShares);

                var poison = hit.m_damage.m_poison;
                // The poison owner gets at most what remains. A tick of 10 with 4 left gives Frac
                // 0.4 and leaves 0.
                if (poison > 0f && l.PoisonLeft > Epsilon)
                {
                    var c = Math.Min(poison, l.PoisonLeft);
                    PoisonShares.Add(new Share { Id = l.PoisonId, Name = l.PoisonName, Frac = c / poison });
                    l.PoisonLeft -= c;
                    if (l.PoisonLeft < Epsilon) l.PoisonLeft = 0f;
                }

                // Entries with both pools exhausted are dropped. The loop runs backward so
                // RemoveAt doesn't skip items.
                for (var i = l.Entries.Count - 1; i >= 0; i--)
                    if (l.Entries[i].Fire < Epsilon && l.Entries[i].Spirit < Epsilon)
                        l.Entries.RemoveAt(i);
                break;
        }
    }

    /// <summary>
    /// Splits one tick across entries in proportion to their pools, capped at the pool total. With
    /// fire pools of 30 and 10 and a tick of 8, the shares are 0.75 and 0.25, leaving pools of 24
    /// and 8. With a tick of 50, take is 40 and the Fracs are 0.6 and 0.2, so 0.2 of the tick stays
    /// direct.
    /// </summary>
    private static void ConsumeSum(Ledger l, float tick, bool fire, List<Share> shares)
    {
        if (!(tick > 0f)) return;
        float sum = 0f;
        for (var i = 0; i < l.Entries.Count; i++)
            sum += fire ? l.Entries[i].Fire : l.Entries[i].Spirit;
        if (sum < Epsilon) return;

        var take = Math.Min(tick, sum);
        for (var i = 0; i < l.Entries.Count; i++)
        {
            var e = l.Entries[i];
            var pool = fire ? e.Fire : e.Spirit;
            if (pool <= 0f) continue;
            var amount = take * (pool / sum);
            shares.Add(new Share { Id = e.Id, Name = e.Name, Frac = amount / tick });
            if (fire) e.Fire = Math.Max(0f, e.Fire - amount);
            else e.Spirit = Math.Max(0f, e.Spirit - amount);
        }
    }

    /// <summary>
    /// Stale keys are gathered first, because removing from a Dictionary while enumerating it
    /// throws.
    /// </summary>
    internal static void Prune(float now)
    {
        if (Ledgers.Count == 0) return;
        Stale.Clear();
        foreach (var kv in Ledgers)
            if (now - kv.Value.Touched > StaleSeconds) Stale.Add(kv.Key);
        for (var i = 0; i < Stale.Count; i++) Ledgers.Remove(Stale[i]);
    }
}
