/*
 * Fixed indices of the per-type damage arrays and of FightCodec's comma list, with Count as their
 * size. Changing an index would change the meaning of stored records. LocKey turns 6 into
 * "combat.type.6".
 */
using System.Globalization;

namespace Brimevel.Iconsee;

internal static class CombatTypes
{
    internal const int General = 0;
    internal const int Blunt = 1;
    internal const int Slash = 2;
    internal const int Pierce = 3;
    internal const int Chop = 4;
    internal const int Pickaxe = 5;
    internal const int Fire = 6;
    internal const int Frost = 7;
    internal const int Lightning = 8;
    internal const int Poison = 9;
    internal const int Spirit = 10;
    internal const int Unknown = 11;
    internal const int Count = 12;

    internal static string LocKey(int type) => "combat.type." + type.ToString(CultureInfo.InvariantCulture);
}
