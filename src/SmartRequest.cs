using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace KasaLib
{
    /// <summary>
    /// Represents a Smart Home Protocol request structure.
    /// </summary>
    internal class SmartRequest
    {
        // Required string fields
        public string method { get; set; } = "";
        /// <summary>
        /// Held as a string, so it serialises as a JSON string rather than a number.
        /// </summary>
        public string request_time_milis { get; set; } = "";
        public string terminal_uuid { get; set; } = "";

        // JSON property name remapped explicitly to params via JsonPropertyNameAttribute
        [JsonPropertyName("params")]
        public Dictionary<string, Dictionary<string, string>> param { get; set; } = new Dictionary<string, Dictionary<string, string>>();
    }
}
