/*
 * Stores one row per subscriber, keyed by SubscriberID, with login credentials, server, app
 * version and last login; new rows default to V6.
 */
using System;
using SQLite;


namespace Ellalix.Cyrorel.Tools.AWI.Entities
{
    public class CustomerInfo
    {

        [PrimaryKey]
        public string SubscriberID { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public string CyrorelServer { get; set; }

        public CyrorelVersion AppVersion { get; set; }

        public DateTime LastLogin { get; set; }

        public CustomerInfo()
        {
            AppVersion = CyrorelVersion.V6;
        }
    }
}
