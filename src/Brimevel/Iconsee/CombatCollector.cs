/*
 * Turns each landed hit on a non-player, untamed character into per-type damage and per-player
 * credit. Before runs ahead of the damage: it records the target's health, or returns -1 to skip
 * the hit, and lets CombatDot split a damage-over-time tick. After reads the health drop and fills
 * the shared Types buffer with the hit's channels. It scales them to the landed part, builds
 * Parts, sends each known player's share to the DPS meter or network sync, and feeds main-boss
 * fight records. Types and Parts are reused on every hit, so a call's values are valid only until
 * the next one.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Brimevel.Iconsee;

internal static class CombatCollector
{
    internal static readonly DpsMeter Meter = new();
    private static readonly float[] Types = new float[CombatTypes.Count];
    private static readonly List<CombatPart> Parts = new();
    private const float MinLanded = 0.0001f;

    /// <summary>
    /// The -1 return is the sentinel that makes After skip the hit. ClearSplit runs before any
    /// early return, so shares from an earlier tick can never reach a skipped hit.
    /// </summary>
    internal static float Before(Character target, HitData hit)
    {
        CombatDot.ClearSplit();
        if (target == null || !Plugin.CombatEnabled.Value) return -1f;
        if (target.IsPlayer() || target.IsTamed()) return -1f;
        CombatDot.ConsumeTick(target, hit);
        return target.GetHealth();
    }

    internal static void After(Character target, HitData hit, float healthBefore)
    {
        if (healthBefore < 0f || hit == null || target == null) return;
        var nview = target.GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;

        var healthAfter = target.GetHealth();
        // Requires a drop of more than MinLanded; the negated comparison also rejects NaN health.
        if (!(healthAfter < healthBefore - MinLanded)) return;

        var totalDamage = hit.GetTotalDamage();
        // Written negated so NaN, zero and negative totals are all rejected along with infinity.
        if (!(totalDamage > 0f) || float.IsInfinity(totalDamage)) return;

        var d = hit.m_damage;
        Types[CombatTypes.General] = d.m_damage;
        Types[CombatTypes.Blunt] = d.m_blunt;
        Types[CombatTypes.Slash] = d.m_slash;
        Types[CombatTypes.Pierce] = d.m_pierce;
        Types[CombatTypes.Chop] = d.m_chop;
        Types[CombatTypes.Pickaxe] = d.m_pickaxe;
        Types[CombatTypes.Fire] = d.m_fire;
        Types[CombatTypes.Frost] = d.m_frost;
        Types[CombatTypes.Lightning] = d.m_lightning;
        Types[CombatTypes.Poison] = d.m_poison;
        Types[CombatTypes.Spirit] = d.m_spirit;
        Types[CombatTypes.Unknown] = d.m_nonPlayer;

        var channelSum = 0f;
        for (var i = 0; i < Types.Length; i++) channelSum += Types[i];
        var unaccounted = totalDamage - channelSum;
        // Damage the channels don't explain goes to Unknown. For example, a total of 50 with
        // channels summing to 40 adds 10 there. The 0.01 margin ignores float rounding.
        if (unaccounted > 0.01f) Types[CombatTypes.Unknown] += unaccounted;

        // When only part of the hit counts, every channel is scaled by the same fraction. For
        // example, total 50 and fraction 0.5 give landedTotal 25, and each channel is halved.
        var fraction = (float)CombatRules.LandedFraction(healthBefore, totalDamage);
        var landedTotal = totalDamage * fraction;
        if (!(landedTotal > MinLanded)) return;
        if (fraction < 1f)
            for (var i = 0; i < Types.Length; i++) Types[i] *= fraction;

        // BuildParts reads the already scaled Types, so it must come after the scaling above.
        BuildParts(hit, target, landedTotal);
        for (var i = 0; i < Parts.Count; i++)
            if (Parts[i].Id != 0L) RouteDps(Parts[i].Id, Parts[i].Amount);

        if (CombatRules.IsMainBoss(target))
        {
            CombatFights.OnBossHit(target, nview, Types, Parts);
            // Health is read again here, so a killing blow closes the fight in the same call.
            if (target.GetHealth() <= 0f) CombatFights.OnBossDeath(target, nview);
        }
    }

    /// <summary>
    /// On a split tick, the fire, spirit and poison channels go to the ledger owners, and whatever
    /// remains of landed becomes an Id 0 part. For example, landed 10 with fire 6 and one fire
    /// share of 0.5 gives 3 to that player and 7 direct. Otherwise the whole amount goes to the
    /// resolved attacker, or to Id 0 when there is no attacker or the target hit itself.
    /// </summary>
    private static void BuildParts(HitData hit, Character target, float landed)
    {
        Parts.Clear();
        if (CombatDot.HasSplit)
        {
            AddShares(CombatDot.FireShares, Types[CombatTypes.Fire]);
            AddShares(CombatDot.SpiritShares, Types[CombatTypes.Spirit]);
            AddShares(CombatDot.PoisonShares, Types[CombatTypes.Poison]);
            var assigned = 0f;
            for (var i = 0; i < Parts.Count; i++) assigned += Parts[i].Amount;
            var direct = landed - assigned;
            if (direct > MinLanded)
                Parts.Add(new CombatPart { Id = 0L, Name = null, Amount = direct });
            return;
        }

        var attacker = hit.GetAttacker();
        string name = null;
        var id = attacker != null && attacker != target ? CombatOwner.Resolve(attacker, out name) : 0L;
        Parts.Add(new CombatPart { Id = id, Name = name, Amount = landed });
    }

    /// <summary>
    /// Each share takes its fraction of the channel. Amounts at or below MinLanded are dropped, and
    /// so go into the direct remainder instead.
    /// </summary>
    private static void AddShares(List<CombatDot.Share> shares, float channelAmount)
    {
        if (!(channelAmount > 0f)) return;
        for (var i = 0; i < shares.Count; i++)
        {
            var amount = channelAmount * shares[i].Frac;
            if (amount > MinLanded)
                Parts.Add(new CombatPart { Id = shares[i].Id, Name = shares[i].Name, Amount = amount });
        }
    }

    /// <summary>
    /// The local player's own damage goes straight to Meter. A remote player's damage is queued for
    /// sync, and it is dropped when FindPlayer returns null.
    /// </summary>
    private static void RouteDps(long playerId, float amount)
    {
        var local = Player.m_localPlayer;
        if (local != null && local.GetPlayerID() == playerId)
        {
            Meter.Add(amount, Time.time);
            return;
        }
        var player = CombatOwner.FindPlayer(playerId);
        if (player != null) CombatSync.QueueHit(player, amount);
    }

    /// <summary>
    /// Closes the boss fight through a separate death path with the same owner checks. If After has
    /// already closed it, the ZDO state is empty and the cache entry is gone, so OnBossDeath finds
    /// no record and does nothing.
    /// </summary>
    internal static void OnDeath(Character target)
    {
        if (target == null || !Plugin.CombatEnabled.Value || !CombatRules.IsMainBoss(target)) return;
        var nview = target.GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
        CombatFights.OnBossDeath(target, nview);
    }
}
