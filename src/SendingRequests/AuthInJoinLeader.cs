/*
 * Opens the ShowCheckUserWPF popup with the given view manager and printer tuple, and does nothing
 * else.
 */
using LormeDor.Plugins.Front.JoinLeader.WPFs.InputLogPas;
using Resto.Front.Api;
using Resto.Front.Api.UI;

namespace LormeDor.Plugins.Front.JoinLeader.SendingRequests
{
    public class AuthInJoinLeader
    {
        public void AuthJoinLeader((IViewManager viewManager, IReceiptPrinter printer) obj)
        {
            ShowCheckUserWPF.ShowPopup(obj);
        }

    }
}
