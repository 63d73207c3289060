/*
 * Bonus window for an order and a found client. It shows the client's name and balance, the order
 * sum, and a suggested write-off that is capped both by the balance and by MaxPercent of the order
 * sum. The cashier's choice is handed back through the static ShowBalanceWPF.BalanceClient before
 * the window closes: a write-off amount, zero for accrue only, or null on close. ShowBalanceWPF
 * clears that field, shows this window modally and reads the field once ShowDialog returns, so
 * each button must set it before calling Close.
 */
namespace LormeDor.Plugins.Front.JoinLeader.WPFs.PointsWindow
{
    using LormeDor.Plugins.Front.JoinLeader.WPFs.FindClient.DTOs;
    using LormeDor.Plugins.Front.JoinLeader.WPFs.PointsWindow.DTOs;
    using Resto.Front.Api.UI;
    using System;
    using System.Windows;

    /// <summary>
    /// Interaction logic for CheckBalanceWPF.xaml
    /// </summary>
    public partial class CheckBalanceWPF : Window
    {
        /// <summary>
        /// Write-off limit derived from the order sum and MaxPercent. It is computed once in the
        /// constructor and also used to clamp manual input.
        /// </summary>
        private decimal maxPayedBonus;
        public (Resto.Front.Api.Data.Orders.IOrder, IViewManager) vm { get; set; }
        /// <summary>
        /// Set only by the Calc button, for the remaining-sum preview; the write-off button parses
        /// the text box on its own.
        /// </summary>
        private decimal _points { get; set; }
        private Resto.Front.Api.Data.Orders.IOrder _order { get; set; }
        private ClientInfo _clientInfo { get; set;}


        public CheckBalanceWPF((Resto.Front.Api.Data.Orders.IOrder, IViewManager) obj, ClientInfo clientInfo, bool? bonusesArePresent)
        {
            try
            {
                // Sums are read from the order fetched by its Id, not from the instance passed in
                // the tuple.
                Resto.Front.Api.Data.Orders.IOrder order = Resto.Front.Api.PluginContext.Operations.GetOrderById(obj.Item1.Id);
                vm = obj;
                InitializeComponent();

                //Формирование карточки клиента
                numberBox1.Text = $"{clientInfo.Data.FirstName} {clientInfo.Data.LastName}";
                // The balance shown here is taken before the optional rounding below.
                numberBox2.Text = $"{clientInfo.Data.Bonus}";

                //Округление бонкса клиента
                if (Properties.AppSettings.Default.IsUsedRounding)
                {
                    // The int cast drops the fraction, so 123.75 becomes 123. It also changes the
                    // caller's ClientInfo object, which is shared by reference.
                    clientInfo.Data.Bonus = (int)clientInfo.Data.Bonus;
                }

                //Формирование окна информации
                numberBox3.Text = $"{order.ResultSum} {Properties.Resources.Сurrency}.";
                numberBox4.Text = $"{order.ResultSum} {Properties.Resources.Сurrency}.";

                // For example, a ResultSum of 1999 with MaxPercent 15 gives 1999 × 0.15 = 299.85,
                // which is floored to 299.
                maxPayedBonus = Math.Floor(order.ResultSum * (clientInfo.Data.MaxPercent / 100m));

                // The box gets the smaller of the cap and the balance. With a cap of 299 and a
                // balance of 120.5 it shows 120; with a balance of 500 it shows 299, formatted as
                // 299.00.
                if (maxPayedBonus > clientInfo.Data.Bonus)
                {
                    bonusesToWriteOff.Text = Math.Floor(clientInfo.Data.Bonus).ToString();
                }
                else
                {
                    bonusesToWriteOff.Text = maxPayedBonus.ToString("#.00");
                }

                // Null leaves both buttons as the XAML defines them; true hides the accrue button,
                // and false makes the write-off button visible.
                if (bonusesArePresent.HasValue)
                {
                    if (bonusesArePresent.Value == true)
                    {
                        btnAccrue.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        btnWriteOff.Visibility = Visibility.Visible;
                    }
                }

                //Присваиваем остальные значения
                _order = order;
                _clientInfo = clientInfo;
                // The remaining-sum line stays hidden until Calc is pressed.
                temperarureLabel6.Visibility = Visibility.Hidden;
                resultSum.Visibility = Visibility.Hidden;
            }
            catch (Exception ex)
            {
                // vm is assigned only after GetOrderById succeeds, so the view manager is taken
                // from the argument.
                obj.Item2.ShowOkPopup("JoinLeader", Properties.Resources.PluginError);
                Resto.Front.Api.PluginContext.Log.Error("CheckBalance er", ex);
                Close();
            }

        }

        //Вернуть баллы без оплаты баллами
        private void BtnAccrue_Click(object sender, RoutedEventArgs e)
        {
            // Hands back the client with PayedBonus 0, so nothing is written off. The window then
            // closes and ShowBalanceWPF returns this object.
            try
            {
                //Установка значений
                ShowBalanceWPF.BalanceClient = new BalanceClientDTO
                {
                    ClientId = _clientInfo.Data.ClientId,
                    CrmId = "11",
                    PayedBonus = 0
                };
                Close();
            }
            catch (Exception ex)
            {
                vm.Item2.ShowOkPopup("JoinLeader", Properties.Resources.PluginError);
                Resto.Front.Api.PluginContext.Log.Error("CheckBalance er", ex);
                Close();
            }

        }

        //Закрываем окно не присваивая значение в ShowBalanceWPF.BalanceClient
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // A null BalanceClient tells the ShowBalanceWPF caller that nothing was chosen.
            _clientInfo = null;
            ShowBalanceWPF.BalanceClient = null;
            Close();
        }

        //Кнопка для просчета суммы к выплате после списания баллов
        private void BtnCalc_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Text that does not parse as a decimal lands in the catch, which closes the
                // window without setting BalanceClient. For example, a sum of 1999 with 299 points
                // shows 1700 followed by the currency label.
                _points = decimal.Parse(bonusesToWriteOff.Text);
                temperarureLabel6.Visibility = Visibility.Visible;
                resultSum.Visibility = Visibility.Visible;
                resultSum.Text = $"{_order.ResultSum - _points} {Properties.Resources.Сurrency}.";
            }
            catch (Exception ex)
            {
                vm.Item2.ShowOkPopup("LeadER", Properties.Resources.PluginError);
                Resto.Front.Api.PluginContext.Log.Error("CheckBalance er", ex);
                Close();
            }

        }

        //Кнопка для списания баллов
        private void BtnWriteOff_Click(object sender, RoutedEventArgs e)
        {
            // The amount is parsed again from the text box, so pressing Calc first is not
            // required. A parse failure closes the window and leaves BalanceClient as it was.
            try
            {
                //Установка значений баллов
                ShowBalanceWPF.BalanceClient = new BalanceClientDTO
                {
                    ClientId = _clientInfo.Data.ClientId,
                    CrmId = "11",
                    PayedBonus = decimal.Parse(bonusesToWriteOff.Text)
                };
                Close();
            }
            catch (Exception ex)
            {
                vm.Item2.ShowOkPopup("LeadER", Properties.Resources.PluginError);
                Resto.Front.Api.PluginContext.Log.Error("CheckBalance er", ex);
                Close();
            }
        }

        //Попап для ручного ввода суммы
        private void BonusesToWriteOff_Touch(object sender, RoutedEventArgs e)
        {
            // The manual value is clamped to the cap, then to the balance, then floored. For
            // example, 500 with a cap of 299 and a balance of 120.5 becomes 120.5 and shows 120.
            // Cancelling the popup sets the box to 0.
            NumericPopUpWindow popup = new NumericPopUpWindow("Header", "rub")
            {
                AllowsTransparency = true
            };
            popup.Owner = null;
            popup.Topmost = true;
            var rs = popup.ShowDialog();
            if (rs == true)
            {
                decimal store = popup.InputResult;
                if (store > maxPayedBonus)
                {
                    store = maxPayedBonus;
                }
                if (store > _clientInfo.Data.Bonus)
                {
                    store = _clientInfo.Data.Bonus;
                }
                bonusesToWriteOff.Text = Convert.ToString(Math.Floor(store));
            }
            else
            {
                bonusesToWriteOff.Text = Convert.ToString(0m);
            }
        }
    }
}
