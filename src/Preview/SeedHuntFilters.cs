/*
 * What a seed hunt looks at: the whole galaxy or the starting system, and the star, theme and
 * rotation each match must have (Any switches a filter off).
 */
namespace TitanWorlds.Preview
{
    public enum SeedHuntScope { Galaxy, BirthSystem }

    public enum SeedHuntStarFilter { Any, MultiStar2Plus, MultiStar3Plus, MultiStar4, BlackHole, NeutronStar, WhiteDwarf, BlueGiant, RedGiant, OType }

    public enum SeedHuntThemeFilter { Any, Ocean, Lava, SulfuricAcid, Ice, Desert, Barren }

    public enum SeedHuntSingularityFilter { Any, TidalLocked1To1, AnyTidalLocked, LaySide, ReverseRotation }
}
