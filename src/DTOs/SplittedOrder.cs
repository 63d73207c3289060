using System;
using System.Collections.Generic;
using LormeDor.Plugins.Front.JoinLeader.Classes;

namespace LormeDor.Plugins.Front.JoinLeader.DTOs
{
    /// <summary>
    /// An order split between cash registers: the original and an info for it and for each part.
    /// </summary>
    public class SplittedOrder
    {
        public OriginalOrder OriginalOrder { get; set; }

        public List<SplittedOrderInfo> SplittedOrdersInfos { get; set; }
    }

    public class SplittedOrderInfo
    {
        public Guid SplittedOrderId { get; set; }

        /// <summary>
        /// Sum of the order's payments by payment type id.
        /// </summary>
        public Dictionary<Guid, decimal> Payments { get; set; }
    }
}
