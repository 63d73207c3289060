namespace LormeDor.Plugins.Front.JoinLeader.WPFs.PointsWindow
{
    using LormeDor.Plugins.Front.JoinLeader.WPFs.FindClient.DTOs;
    using LormeDor.Plugins.Front.JoinLeader.WPFs.PointsWindow.DTOs;
    using Resto.Front.Api.UI;

    /// <summary>
    /// Shows the balance window modally and returns the choice made in it.
    /// </summary>
    public class ShowBalanceWPF
    {
        /// <summary>
        /// Значение в котором возвращаем либо инфу о списываемых баллах у клиента, либо null
        /// </summary>
        public static BalanceClientDTO BalanceClient;

        /// <summary>
        /// Reads the static BalanceClient after the dialog closes. It is cleared first, so an error
        /// path or an early close that does not write it gives null, not an earlier call's value.
        /// </summary>
        public static BalanceClientDTO ShowPopup((Resto.Front.Api.Data.Orders.IOrder, IViewManager) obj, ClientInfo clientInfo, bool? bonusesArePresent = null)
        {
            BalanceClient = null;
            //Диспетчер UI из основного потока выполняет callback, используя способ переключения контекста калбэка
            UiDispatcher.DispatcherCallback(delegate
            {
                CheckBalanceWPF checkBalanceWPF = new CheckBalanceWPF(obj, clientInfo, bonusesArePresent)
                {
                    AllowsTransparency = true,
                    Owner = null,
                    Topmost = true
                };
                // ShowDialog blocks until the window closes, so BalanceClient is set by the time
                // the method returns.
                checkBalanceWPF.ShowDialog();
            });
            return BalanceClient;
        }
    }
}
