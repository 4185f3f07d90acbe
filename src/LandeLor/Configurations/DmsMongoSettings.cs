/*
 * Carries three settable strings (a connection string, a database name and a collection name),
 * each null until set.
 */
namespace LandeLor.Configurations
{
    public class DmsMongoSettings
    {
        public string ConnectionStringMongo { get; set; }
        public string DatabaseNameMongo { get; set; }
        public string Collection { get; set; }
    }
}
