namespace LormeDor.Plugins.Front.JoinLeader.WPFs.RefreshTRNData.DTOs
{
    /// <summary>
    /// Back-office server address and credentials, kept in TRNData.json.
    /// </summary>
    public class OLAPDataDTO
    {
        public string login { get; set; }

        public string password { get; set; }

        public string URL { get; set; }
    }
}
