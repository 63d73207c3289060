using Newtonsoft.Json;

namespace LormeDor.Plugins.Front.JoinLeader.ProcessingRequests.DTOs
{
    /// <summary>
    /// No JsonProperty attributes, so the keys stay lowercase "name" and "guid"; the guid is sent
    /// as a string, not a Guid.
    /// </summary>
    class Halls
    {
        /// <summary>
        /// Название зала
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// Guid зала
        /// </summary>
        public string guid { get; set; }
    }
}
