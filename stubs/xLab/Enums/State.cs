// Stand-in for the maker's LIS client library (xLab.Enums.State): the progress states that
// MySqlCon, LogProg and the ProgressBar extensions exchange. Names that callers use for the same
// step share one value, so each caller's state reaches the others' cases.
namespace xLab.Enums
{
    public enum State
    {
        none = 0,
        Opening = none,
        going = 1,
        Extracting = going,
        complete = 2,
        Completed = complete,
        Success = complete,
        Cancelled = 3,
        Error = Cancelled
    }
}
