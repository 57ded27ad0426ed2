using SQLite;

namespace Ellalix.Cyrorel.Tools.AWI.Entities
{
    /// <summary>
    /// Track versioning of the application
    /// Add new Entities
    /// Change Entities
    /// Added  new columns 
    /// Change order of shema
    /// </summary>
    public class AppVersioning
    {
        [PrimaryKey, AutoIncrement]
        public int ID { get; set; }

        public string Version { get; set; }
    }
}
