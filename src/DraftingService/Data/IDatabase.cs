/*
 * Exposes named document collections, untyped or typed, and the BSON mapper for converting values.
 */
namespace DraftingService.Data {
    public interface IDatabase {
        LiteDB.BsonMapper Mapper { get; }

        LiteDB.ILiteCollection<LiteDB.BsonDocument> GetCollection(string name);
        LiteDB.ILiteCollection<T> GetCollection<T>(string name);
    }
}
