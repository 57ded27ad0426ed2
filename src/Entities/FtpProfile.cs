using SQLite;

namespace Ellalix.Cyrorel.Tools.AWI.Entities
{
    public class FtpProfile
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public string SubscriberID { get; set; }

        /// <summary>
        /// Friendly name of profile
        /// </summary>
        public string Name { get; set; }

        public string Host { get; set; }

        public int Port { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public string Path { get; set; }

        public bool Passive { get; set; }

        /// <summary>
        /// Allow checkbox to alow a create new folder if don't exist.
        /// </summary>
        public bool AllowFolderCreation { get; set; }

        /// <summary>
        /// Defaults match the standard FTP control port 21, the root folder and passive mode.
        /// </summary>
        public FtpProfile()
        {
            Path = "/";
            Port = 21;
            Passive = true;
        }
    }
}
