// Stand-in for the maker's LIS client library (xLab.Enums): the state a DTO read from the LIS is in.
// None (the default) is neither read nor valid, so a DTO made empty for a missing row is not VALID.
namespace xLab.Enums
{
    public enum eStatus
    {
        None = 0,
        VALID,
        Existing
    }
}
