/*
 * Stores export configurations of different concrete types together in one LiteDB collection as
 * BSON documents. Reading deserializes each document twice: first as a basic configuration to
 * learn its export type name, then as the concrete type that name resolves to. Documents whose
 * type name does not resolve are logged and skipped. Saving and deleting serialize with the
 * runtime type, so the document and its _id match what is stored.
 */
using DraftingService.Shared.Export;
using DraftingService.Utils;
using LiteDB;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;

namespace DraftingService.Data
{
    public class DraftingExportsRepository : IDraftingExportsRepository
    {
        private readonly IDatabase _database;
        private readonly ILogger<DraftingExportsRepository> _logger;
        /// <summary>
        /// Fetched once in the constructor and shared by every read, save and delete.
        /// </summary>
        private readonly ILiteCollection<BsonDocument> _collection;

        public DraftingExportsRepository(IDatabase database, ILogger<DraftingExportsRepository> logger)
        {
            _database = database;
            _logger = logger;
            _collection = _database.GetCollection("draftingExports");
        }

        public IEnumerable<IExportConfiguration> GetConfigurations()
        {
            // The method is an iterator, so the collection is only queried once the caller
            // enumerates, and any deserialization error surfaces during enumeration rather than at
            // the call.
            foreach (var document in _collection.FindAll())
            {
                var basic = _database.Mapper.Deserialize<BasicExportConfiguration>(document);
                var type = ExportTypeHelper.GetActualExportConfigurationType(basic.ExportType);
                if(type == null)
                {
                    _logger.LogWarning("Could not find ExportType for type with name " + basic.ExportType);
                    continue;
                }
                var configuration = (IExportConfiguration)_database.Mapper.Deserialize(type, document);
                yield return configuration;
            }
        }

        public void SaveConfiguration(IExportConfiguration configuration)
        {
            // Serializing by runtime type rather than the interface keeps the concrete type's
            // properties; Upsert inserts when the _id is new and replaces the stored document
            // otherwise.
            var bsonDoc = (BsonDocument)_database.Mapper.Serialize(configuration.GetType(), configuration);
            _collection.Upsert(bsonDoc);
        }

        public void DeleteConfiguration(IExportConfiguration configuration)
        {
            // Only the _id of the serialized document is used, to pick the stored document to
            // remove.
            var bsonDoc = (BsonDocument)_database.Mapper.Serialize(configuration.GetType(), configuration);
            _collection.Delete(bsonDoc["_id"]);
        }
    }
}
