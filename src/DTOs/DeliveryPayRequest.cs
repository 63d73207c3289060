/*
 * Holds the fields of a delivery-order report. Newtonsoft.Json writes each property under the
 * snake_case key in its JsonProperty attribute, so the JSON keys stay fixed even if a property is
 * renamed. The constructor copies its five arguments, in order, into the properties.
 */
using System;
using Newtonsoft.Json;

namespace LormeDor.Plugins.Front.JoinLeader.DTOs
{
    /// <summary>
    /// Report of a closed delivery order to the loyalty service.
    /// </summary>
    public class DeliveryPayRequest
    {
        public DeliveryPayRequest(string key, Guid orderId, string phone, string status, string orderType)
        {
            Key = key;
            OrderId = orderId;
            Phone = phone;
            Status = status;
            OrderType = orderType;
        }

        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("order_id")]
        public Guid OrderId { get; set; }

        [JsonProperty("phone")]
        public string Phone { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("order_type")]
        public string OrderType { get; set; }
    }
}
