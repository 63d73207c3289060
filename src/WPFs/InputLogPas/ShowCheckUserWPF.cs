/*
 * Opens the login window as a topmost modal with no owner, built and shown inside the callback
 * given to UiDispatcher.DispatcherCallback, and passes it the view manager and receipt printer
 * tuple.
 */
namespace LormeDor.Plugins.Front.JoinLeader.WPFs.InputLogPas
{
    using Resto.Front.Api.UI;

    /// <summary>
    /// Просто вызывает WPF который запрашивает логин и пароль
    /// </summary>
    public class ShowCheckUserWPF
    {
        public static void ShowPopup((IViewManager, Resto.Front.Api.IReceiptPrinter) obj)
        {
            UiDispatcher.DispatcherCallback(delegate
            {
                CheckUserWPF checkUserWPF = new CheckUserWPF(obj)
                {
                    AllowsTransparency = true,
                    Owner = null,
                    Topmost = true
                };
                checkUserWPF.ShowDialog();
            });
        }

    }
}
