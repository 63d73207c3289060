namespace LormeDor.Plugins.Front.JoinLeader.WPFs.PointsWindow.DTOs
{
    using Newtonsoft.Json;

    /// <summary>
    /// Payload describing the bonus operation. The JsonProperty names are the wire field names.
    /// </summary>
    public class BalanceClientDTO
    {
        /// <summary>
        /// ClientId
        /// </summary>
        [JsonProperty("client_id")]
        public string ClientId
        {
            get;
            set;
        }

        /// <summary>
        /// CRM ID
        /// </summary>
        [JsonProperty("crm_id")]
        public string CrmId
        {
            get;
            set;
        }

        /// <summary>
        /// Сумма к оплате
        /// </summary>
        [JsonProperty("sum_order")]
        public decimal SumOrder
        {
            get;
            set;
        }

        /// <summary>
        /// Обшая сумма товаров
        /// </summary>
        [JsonProperty("sum_check")]
        public decimal SumCheck
        {
            get;
            set;
        }

        /// <summary>
        /// Списываемые бонусы
        /// </summary>
        [JsonProperty("payed_bonus")]
        public decimal PayedBonus
        {
            get;
            set;
        }
    }
}
