using Newtonsoft.Json;

namespace LormeDor.Plugins.Front.JoinLeader.ProcessingRequests.DTOs
{
    /// <summary>
    /// Lowercase properties without attributes keep these exact JSON keys; hallGuid links a table
    /// to a Halls guid.
    /// </summary>
    class Tables
    {
        /// <summary>
        /// Guid столика
        /// </summary>
        public string guid { get; set; }

        /// <summary>
        /// Название
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// Guid холла
        /// </summary>
        public string hallGuid { get; set; }
    }
}
