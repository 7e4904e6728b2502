using Newtonsoft.Json.Linq;

namespace CoreService.Models
{
    /// <summary>
    /// Body from CoreService POST /api/core/notify
    /// </summary>
    public class CoreNotifyDto
    {
        public string Source { get; set; }

        /// <summary>
        /// Payload has no fixed schema; its shape is chosen by this value.
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Arbitrary JSON for the given Type (key, revocationPolicy, message, purged, etc.).
        /// </summary>
        public JObject Payload { get; set; }
    }
}
