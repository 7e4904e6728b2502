/*
 * Holds the configuration name under which the database connection string is looked up.
 */
namespace DraftingService.Data {
    public class DatabaseOptions {
        public string ConnectionString { get; set; }
    }
}
