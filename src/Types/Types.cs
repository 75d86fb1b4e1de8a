/*
 * League kinds; MAX comes after DIRT, the last named league.
 */
namespace DORNEMEX.Types
{
    public enum LeagueType
    {
        CUP,
        XFINITY,
        TRUCK,
        DIRT,
        MAX
    }
}
