/*
 * Key-value settings store with typed and untyped reads, typed writes and a listing of stored
 * keys.
 */
namespace DraftingService.Data {
    public interface ISettingsRepository {
        T GetSetting<T>(string key, T defaultValue = default);
        void SetSetting<T>(string key, T value);
        System.Collections.Generic.IEnumerable<string> GetKeys();
        object GetSetting(string key);
    }
}
