/*
 * Payment entry whose JSON names differ from its properties: Guid is written as paymentTypeId,
 * Kind as paymentTypeKind.
 */
using Newtonsoft.Json;
using System;

namespace LormeDor.Plugins.Front.JoinLeader.ProcessingRequests.DTOs
{
    public class PaymentItem
    {
        [JsonProperty("paymentTypeId")]
        public Guid Guid { get; set; }

        [JsonProperty("sum")]
        public Decimal Sum { get; set; }

        [JsonProperty("paymentTypeKind")]
        public string Kind { get; set; }
    }
}
