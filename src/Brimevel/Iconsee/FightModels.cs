using System.Collections.Generic;

namespace Brimevel.Iconsee;

internal sealed class FightPlayer
{
    public long Id;
    public string Name;
    public double Damage;
}

/// <summary>
/// StartTime and EndTime are in network seconds, and FinishedUtc is in Unix seconds. GroupDamage
/// counts only listed players. TypesTotal covers every channel, so it need not equal GroupDamage
/// plus UnknownDamage exactly, because tiny shares are dropped.
/// </summary>
internal sealed class FightRecord
{
    public readonly List<FightPlayer> Players = new();
    public readonly double[] Types = new double[CombatTypes.Count];

    public string Key;
    public long WorldUid;
    public string BossPrefab;
    public string BossName;
    public double MaxHealth;
    public double StartTime;
    public double EndTime;
    public long FinishedUtc;

    public bool Finished;
    public int Revision;
    public int Hits;
    public double UnknownDamage;

    public double Duration => EndTime - StartTime;

    public double GroupDamage
    {
        get
        {
            double sum = 0;
            for (var i = 0; i < Players.Count; i++) sum += Players[i].Damage;
            return sum;
        }
    }

    public double TypesTotal
    {
        get
        {
            double sum = 0;
            for (var i = 0; i < Types.Length; i++) sum += Types[i];
            return sum;
        }
    }
}

/// <summary>
/// One credited share of a hit: the player Id (0 when nobody is known), their name and the amount.
/// </summary>
internal struct CombatPart
{
    public long Id;
    public string Name;
    public float Amount;
}

/// <summary>
/// A player's place in one fight. A struct, so RankFight writes each changed copy back.
/// </summary>
internal struct RankedPlayer
{
    public long Id;
    public string Name;
    public double Damage;
    public int Rank;
    public int Points;
}
