using System;
using LormeDor.Plugins.Front.JoinLeader.WPFs.FindClient.DTOs;
using LormeDor.Plugins.Front.JoinLeader.WPFs.PointsWindow.DTOs;

namespace LormeDor.Plugins.Front.JoinLeader.DTOs
{
    /// <summary>
    /// The guest linked to an order and the bonus chosen for it.
    /// </summary>
    public class ClientOrderPaymentItem
    {
        public Guid Id { get; set; }

        public ClientInfo ClientInfo { get; set; }

        public BalanceClientDTO BalanceClient { get; set; }
    }
}
