/*
 * Single-field Newtonsoft.Json shapes, each mapping one string property to the JSON name given in
 * its JsonProperty attribute.
 */
using Newtonsoft.Json;

namespace LormeDor.Plugins.Front.JoinLeader
{
    internal class KeyDTO
    {
        [JsonProperty("key")]
        public string Key { get; set; }
    }

    internal class PhoneDto
    {
        [JsonProperty("phoneNumber")]
        public string PhoneNumber { get; set; }
    }

    internal class CardDTO
    {
        [JsonProperty("Result")]
        public string Result { get; set; }
    }
}
