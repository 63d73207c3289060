/*
 * Holds one client's record deserialized from JSON with Newtonsoft.Json, mapping snake_case keys
 * such as client_id and max_percent onto these properties.
 */
using Newtonsoft.Json;

namespace LormeDor.Plugins.Front.JoinLeader.WPFs.FindClient.DTOs
{
    public class Data
    {
        [JsonProperty("client_id")]
        public string ClientId { get; set; }

        [JsonProperty("bonus")]
        public decimal Bonus { get; set; }
        [JsonProperty("max_percent")]
        public decimal MaxPercent { get; set; }

        [JsonProperty("first_name")]
        public string FirstName { get; set; }

        [JsonProperty("last_name")]
        public string LastName { get; set; }
    }
}
