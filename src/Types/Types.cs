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

    public interface IDataList<TInfo, TId>
    {
        TInfo this[int index] { get; }
        int Count { get; }
        TInfo GetById(TId id);
        bool ContainsId(TId id);
    }
}
