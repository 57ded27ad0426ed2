/*
 * Carries a user name, a password, a domain string and two GUID identifiers as settable
 * properties, with no validation.
 */
using System;

namespace Ellalix.Cyrorel.Tools.AWI.DTO
{
    public class SubscriberCredentials
    {
        public string UserName { get; set; }

        public string Password { get; set; }

        public string AdminDomain { get; set; }

        public Guid SubscriberId { get; set; }

        public Guid ConsumerId { get; set; }
    }
}
