/*
 * Keeps each setting as one document in the settings collection, with the key as _id and the value
 * under Value, serialized by the database's BSON mapper. Writes upsert, so setting an existing key
 * replaces its value.
 */
using LiteDB;
using System.Linq;

namespace DraftingService.Data {

    public class SettingsRepository : ISettingsRepository {
        readonly IDatabase _database;
        readonly ILiteCollection<BsonDocument> _collection;

        public SettingsRepository(IDatabase database) {
            _database = database;
            _collection = _database.GetCollection("settings");
        }

        public T GetSetting<T>(string key, T defaultValue = default) {
            var document = _collection.FindById(key);

            // The default is returned only when no document has this key. A found document is
            // always deserialized.
            if (document == null)
                return defaultValue;

            var value = document["Value"];

            return _database.Mapper.Deserialize<T>(value);
        }

        public void SetSetting<T>(string key, T value) {
            var document = new BsonDocument {
                ["_id"] = key,
                ["Value"] = _database.Mapper.Serialize(value)
            };

            _collection.Upsert(document);
        }

        public System.Collections.Generic.IEnumerable<string> GetKeys() {
            // ToList reads every document before returning, so the caller enumerates a snapshot of
            // the keys.
            return _collection.FindAll().Select(document => document["_id"].AsString).ToList();
        }

        public object GetSetting(string key) {
            return GetSetting<object>(key);
        }
    }
}
