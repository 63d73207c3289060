/*
 * Opens the transport data window as a topmost modal with no owner, through
 * UiDispatcher.DispatcherCallback. That window saves an entered login, password and URL to
 * TRNData.json. The login window calls this from both its success path and its cancel path.
 */
namespace LormeDor.Plugins.Front.JoinLeader.WPFs.InputLogPas
{
    using Resto.Front.Api.UI;

    /// <summary>
    /// Просто вызывает WPF который запрашивает логин, пароль и адрес
    /// </summary>
    public class ShowRefreshTRNDataWPF
    {
        public static void ShowPopup((IViewManager, Resto.Front.Api.IReceiptPrinter) obj)
        {
            UiDispatcher.DispatcherCallback(delegate
            {
                RefreshTRNDataWPF refreshTRNDataWPF = new RefreshTRNDataWPF(obj)
                {
                    AllowsTransparency = true,
                    Owner = null,
                    Topmost = true
                };
                refreshTRNDataWPF.ShowDialog();
            });
        }

    }
}
