// Stand-in for the maker's LIS client library (xLab.Enums): what a diff of two records compares.
namespace xLab.Enums
{
    public enum eDiffMode
    {
        PROPERTIES
    }
}
