/*
 * Turns a FightRecord into one pipe-separated line tagged F1 and back. The 15 fields are the tag,
 * the fields in order, a comma list of type totals, and a semicolon list of id:name:damage
 * players. Strings are percent-escaped with Uri.EscapeDataString, so none of the separators can
 * appear inside a field. Numbers use invariant round-trip format. TryParse gives false and a null
 * record on a missing tag, too few fields, a bad or non-finite number, or any exception.
 */
using System;
using System.Globalization;
using System.Text;

namespace Brimevel.Iconsee;

internal static class FightCodec
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private const string Tag = "F1";
    private const int FieldCount = 15;

    /// <summary>
    /// "R" keeps doubles exact across a write and a parse.
    /// </summary>
    private static string N(double v) => v.ToString("R", Inv);

    private static string Esc(string s) => Uri.EscapeDataString(s ?? "");

    internal static string Serialize(FightRecord r)
    {
        var b = new StringBuilder(256);
        b.Append(Tag).Append('|');
        b.Append(Esc(r.Key)).Append('|');
        b.Append(r.WorldUid.ToString(Inv)).Append('|');
        b.Append(Esc(r.BossPrefab)).Append('|');
        b.Append(Esc(r.BossName)).Append('|');
        b.Append(N(r.MaxHealth)).Append('|');
        b.Append(N(r.StartTime)).Append('|');
        b.Append(N(r.EndTime)).Append('|');
        b.Append(r.FinishedUtc.ToString(Inv)).Append('|');
        b.Append(r.Finished ? '1' : '0').Append('|');
        b.Append(r.Revision.ToString(Inv)).Append('|');
        b.Append(r.Hits.ToString(Inv)).Append('|');
        b.Append(N(r.UnknownDamage)).Append('|');
        for (var i = 0; i < r.Types.Length; i++)
        {
            if (i > 0) b.Append(',');
            b.Append(N(r.Types[i]));
        }
        b.Append('|');
        for (var i = 0; i < r.Players.Count; i++)
        {
            if (i > 0) b.Append(';');
            var p = r.Players[i];
            b.Append(p.Id.ToString(Inv)).Append(':').Append(Esc(p.Name)).Append(':').Append(N(p.Damage));
        }
        return b.ToString();
    }

    private static bool Num(string s, out double v)
        => double.TryParse(s, NumberStyles.Float, Inv, out v) && !double.IsNaN(v) && !double.IsInfinity(v);

    internal static bool TryParse(string line, out FightRecord rec)
    {
        rec = null;
        if (string.IsNullOrEmpty(line) || !line.StartsWith("F1|", StringComparison.Ordinal)) return false;
        var f = line.Split('|');
        // At least FieldCount parts are needed; any extra fields are ignored.
        if (f.Length < FieldCount) return false;
        try
        {
            var r = new FightRecord();
            r.Key = Uri.UnescapeDataString(f[1]);
            if (!long.TryParse(f[2], NumberStyles.Integer, Inv, out var world)) return false;
            r.WorldUid = world;
            r.BossPrefab = Uri.UnescapeDataString(f[3]);
            r.BossName = Uri.UnescapeDataString(f[4]);
            if (!Num(f[5], out var maxHp) || !Num(f[6], out var start) || !Num(f[7], out var end)) return false;
            r.MaxHealth = maxHp;
            r.StartTime = start;
            r.EndTime = end;
            if (!long.TryParse(f[8], NumberStyles.Integer, Inv, out var fin)) return false;
            r.FinishedUtc = fin;
            // Any value other than "1" reads as not finished.
            r.Finished = f[9] == "1";
            if (!int.TryParse(f[10], NumberStyles.Integer, Inv, out var rev)) return false;
            r.Revision = rev;
            if (!int.TryParse(f[11], NumberStyles.Integer, Inv, out var hits)) return false;
            r.Hits = hits;
            if (!Num(f[12], out var unknown)) return false;
            r.UnknownDamage = unknown;
            var types = f[13].Split(',');
            // Fewer values leave the remaining types at 0, and extra values are ignored.
            for (var i = 0; i < types.Length && i < r.Types.Length; i++)
            {
                if (!Num(types[i], out var t)) return false;
                r.Types[i] = t;
            }
            // An empty field means no players; splitting it would yield one empty item that fails
            // the three-part check.
            if (f[14].Length > 0)
            {
                var players = f[14].Split(';');
                for (var i = 0; i < players.Length; i++)
                {
                    var p = players[i].Split(':');
                    if (p.Length != 3) return false;
                    if (!long.TryParse(p[0], NumberStyles.Integer, Inv, out var id)) return false;
                    if (!Num(p[2], out var dmg)) return false;
                    r.Players.Add(new FightPlayer { Id = id, Name = Uri.UnescapeDataString(p[1]), Damage = dmg });
                }
            }
            rec = r;
            return true;
        }
        catch (Exception)
        {
            // Any exception while unescaping or unpacking also results in false, with rec left
            // null.
            return false;
        }
    }
}
