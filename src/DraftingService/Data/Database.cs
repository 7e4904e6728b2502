/*
 * Wraps one LiteDB database, opened at construction, and hands out its collections and BSON mapper
 * through IDatabase. Disposing it disposes the database.
 */
using System;
using LiteDB;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace DraftingService.Data {
    public sealed class Database : IDisposable, IDatabase {
        LiteDatabase _db;

        public Database(IConfiguration configuration, IOptions<DatabaseOptions> options) {
            // The option names an entry in the ConnectionStrings configuration section. It is not
            // the connection string itself.
            _db = new LiteDatabase(configuration.GetConnectionString(options.Value.ConnectionString));
        }

        public BsonMapper Mapper => _db.Mapper;

        public ILiteCollection<BsonDocument> GetCollection(string name) {
            return _db.GetCollection(name, BsonAutoId.ObjectId);
        }

        public ILiteCollection<T> GetCollection<T>(string name) {
            return _db.GetCollection<T>(name);
        }

        public void Dispose() {
            _db.Dispose();
        }

    }
}
