using System;
using Resto.Front.Api.Data.Orders;

namespace LormeDor.Plugins.Front.JoinLeader.Classes
{
    /// <summary>
    /// What is kept of an order that was split between cash registers.
    /// </summary>
    public class OriginalOrder
    {
        public OriginalOrder()
        {
        }

        public OriginalOrder(IOrder order)
        {
            Id = order.Id;
            Number = order.Number;
            ResultSum = order.ResultSum;
        }

        public Guid Id { get; set; }

        public int Number { get; set; }

        public decimal ResultSum { get; set; }
    }
}
