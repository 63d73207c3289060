namespace LormeDor.Plugins.Front.JoinLeader
{
    /// <summary>
    /// GENERAL DESCRIPTION:
    /// This class is intended for storing large number of constant values in one place.
    /// </summary>
    internal class JoinLeaderConstans
    {
        /// <summary>
        /// Type of request
        /// </summary>
        public const string PostRequest = "Post";
        /// <summary>
        /// Type of request
        /// </summary>
        public const string GetRequest = "Get";

        /// <summary>
        /// Element of URI
        /// </summary>
        public const string RefreshRequest = "Refresh";

        /// <summary>
        /// Element of URI
        /// </summary>
        public const string AuthRequest = "Auth";
    }
}
