/*
 * Serializable record tying a user id to optional location, approval group and approval plan ids,
 * with two flags, text fields and an embedded Location object.
 */
using System;

namespace Ellalix.Cyrorel.Tools.AWI.DTO
{
    [Serializable]
    public class UserSiteCust
    {
        public Guid UserId { get; set; }

        public bool IsApproved { get; set; }

        public bool IsShared { get; set; }

        public string DefaultPONumber { get; set; }

        public Guid? LocationId { get; set; }

        public Location Location { get; set; }

        public string DepartmentName { get; set; }

        public string PhotoPath { get; set; }

        public Guid? ApprovalGroupId { get; set; }

        public Guid? ApprovalPlanId { get; set; }
    }
}
