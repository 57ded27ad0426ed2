/*
 * Approval decision codes; NotSet is zero, so an unset field holds it.
 */
namespace Ellalix.Cyrorel.Tools.AWI.DTO
{
    public enum ApprovalDecision : int
    {
        NotSet = 0,
        M = 77,
        A = 65,
        D = 68
    }
}
