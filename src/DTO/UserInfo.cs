/*
 * Serializable record of a user: an identifier, login, names, email and phone numbers, a MisId, a
 * site-customer link and a list of custom profile attributes.
 */
using System;
using System.Collections.Generic;

namespace Ellalix.Cyrorel.Tools.AWI.DTO
{
    [Serializable]
    public class UserInfo
    {
        public Guid UserId { get; set; }
        public string Login { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Phone { get; set; }
        public string Fax { get; set; }
        public string MisId { get; set; }
        public UserSiteCust UserSiteCust { get; set; }
        public List<CyrorelUserProfileAttributes> UserCustomProfileFields { get; set; }
    }
}
