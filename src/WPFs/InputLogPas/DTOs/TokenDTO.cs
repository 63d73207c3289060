/*
 * Shape of the login response: a data object carrying the access and refresh tokens plus integer
 * company and staff ids, mapped from snake_case JSON names.
 */
namespace LormeDor.Plugins.Front.JoinLeader.WPFs.InputLogPas.DTOs
{
    using Newtonsoft.Json;

    public class TokenDTO
    {
        [JsonProperty("data")]
        public Data Data
        {
            get;
            set;
        }
    }

    /// <summary>
    /// This inner object alone is what CheckUserWPF writes to authData.json.
    /// </summary>
    public class Data
    {
        [JsonProperty("access_token")]
        public string AccessToken
        {
            get;
            set;
        }

        [JsonProperty("refresh_token")]
        public string RefreshToken
        {
            get;
            set;
        }

        [JsonProperty("company_id")]
        public int CompanyId
        {
            get;
            set;
        }

        [JsonProperty("stuff_id")]
        public int StuffId
        {
            get;
            set;
        }
    }
}
