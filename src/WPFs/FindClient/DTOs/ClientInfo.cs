namespace LormeDor.Plugins.Front.JoinLeader.WPFs.FindClient.DTOs
{
    using Newtonsoft.Json;

    /// <summary>
    /// ClientInfo - это DTO для записи сведений о клиенте в ClientInfo
    /// </summary>
    public class ClientInfo
    {
        /// <summary>
        /// The client fields are under Data, whose type belongs to this namespace.
        /// </summary>
        [JsonProperty("message")]
        public string Message
        {
            get;
            set;
        }

        [JsonProperty("data")]
        public Data Data
        {
            get;
            set;
        }
    }
}
