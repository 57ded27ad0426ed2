/*
 * Three states; open is zero and therefore the default value.
 */
namespace Ellalix.Cyrorel.Tools.AWI.Entities
{
    public enum eIsOpenState
    {
        open,
        closed,
        cancelled
    }
}
