using Newtonsoft.Json;

namespace LormeDor.Plugins.Front.JoinLeader.ProcessingRequests.DTOs
{
    /// <summary>
    /// status is a free string; the summary lists the values it is expected to take, and nothing
    /// here checks them.
    /// </summary>
    class TableStatus
    {
        /// <summary>
        /// Guid столика
        /// </summary>
        public string guid { get; set; }

        /// <summary>
        /// Статус столика. "Free","orderPending","serviceRequired","orderReady","orderServed","billRequested","occupied","canceled"
        /// </summary>
        public string status { get; set; }

        /// <summary>
        /// Guid брони
        /// </summary>
        public string reserveGUID { get; set; }
    }

    /// <summary>
    /// Same guid and status keys as TableStatus, plus openTime stored as a string and a table id.
    /// </summary>
    public class TableStatusInfo
    {

        /// <summary>
        /// Guid столика
        /// </summary>
        public string guid { get; set; }

        /// <summary>
        /// Статус столика. "Free","orderPending","serviceRequired","orderReady","orderServed","billRequested","occupied","canceled"
        /// </summary>
        public string status { get; set; }

        /// <summary>
        /// Kept as a string, so this type applies no date format.
        /// </summary>
        public string openTime { get; set; }

        /// <summary>
        /// Id столика
        /// </summary>
        public string table { get; set; }
    }
}
