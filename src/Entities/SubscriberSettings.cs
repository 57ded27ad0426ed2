using System;
using SQLite;

namespace Ellalix.Cyrorel.Tools.AWI.Entities
{
    public class SubscriberSettings
    {
        [PrimaryKey]
        public String SubscriberID { get; set; }

        public bool SaveConsole { get; set; }

        /// <summary>
        /// Need to track which application version has been converted
        /// </summary>
        public String ApplicationMajorVer { get; set; }

        public string TucannaSecretKey { get; set; }
    }
}
