using Newtonsoft.Json;
using System.Windows.Shell;

namespace LormeDor.Plugins.Front.JoinLeader.ProcessingRequests.DTOs
{
    /// <summary>
    /// guid holds the user's Id as text, produced by ToString in SetUsers.
    /// </summary>
    public class Users
    {
        /// <summary>
        /// Guid пользователя
        /// </summary>
        public string guid { get; set; }

        /// <summary>
        /// Имя пользователя
        /// </summary>
        public string name { get; set; }
    }
}
