/*
 * Holds nullable settings: two connection strings and two empty section objects, all null until
 * assigned.
 */
namespace LandeLor.Configurations
{
    public class AppSettings
    {
        public JWT? JWT { get; set; } 
        /// <summary>
        /// Each connection string may stay null independently of the other.
        /// </summary>
        public string? ConnectionStringDocumentManagementPG { get; set; }
        public string? ConnectionStringDocumentManagementMS { get; set; }
        public STS? STS { get; set; }
    }

    // Sections of AppSettings, which nothing reads.
    public class JWT
    {
    }

    public class STS
    {
    }
}
