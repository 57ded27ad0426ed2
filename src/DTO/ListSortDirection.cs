/*
 * Sort direction; Ascending is zero and therefore the default value.
 */
namespace Ellalix.Cyrorel.Tools.AWI.DTO
{
    public enum ListSortDirection
    {
        Ascending,
        Descending
    }
}
