/*
 * Payment processor for the JoinLeader bonus system in the front. CollectData runs when the
 * cashier chooses this payment type: it finds the client, shows the bonus balance dialog and
 * stores the result in JoinLeaderPlugin.PaymentStorage, keyed by order id. OnPaymentAdded later
 * reads that entry and sets the payment item's sums to the chosen PayedBonus, or to zero if no
 * usable entry exists. For an order split into parts, CollectData takes the client from the stored
 * payments of the parts and subtracts bonus already spent. The remaining members do nothing, only
 * log, or return true.
 */
using System;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using LormeDor.Plugins.Front.JoinLeader.Properties;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using Resto.Front.Api.Data.Organization;
using Get.Common.Cache;
using LormeDor.Plugins.Front.JoinLeader.DTOs;
using LormeDor.Plugins.Front.JoinLeader.WPFs.FindClient;
using LormeDor.Plugins.Front.JoinLeader.WPFs.FindClient.DTOs;
using LormeDor.Plugins.Front.JoinLeader.WPFs.PointsWindow;
using Newtonsoft.Json;

namespace LormeDor.Plugins.Front.JoinLeader
{
    /// <summary>
    /// Платежный процессор
    /// </summary>
    [UsedImplicitly]
    public class PaymentProcessor : MarshalByRefObject, IPaymentProcessor, IDisposable
    {
        /// <summary>
        /// The same value is exposed through PaymentSystemKey below.
        /// </summary>
        public const string SystemKey = "JoinLeader";

        #region Implementation of IPaymentProcessor

        /// <summary>
        /// The key the plugin's payment type is registered under.
        /// </summary>
        public string PaymentSystemKey { get; } = SystemKey;

        /// <summary>
        /// The display name of this payment system.
        /// </summary>
        public string PaymentSystemName { get; } = "JoinLeader API";

        /// <summary>
        /// Three outcomes are possible: the payment is stored under orderId; the method returns
        /// without storing when the balance dialog gives null; or a PaymentActionCancelledException
        /// is raised when no client is chosen. Any other error is logged and replaced by
        /// PaymentActionFailedException.
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                var order = PluginContext.Operations.GetOrderById(orderId);

                // The same order and view manager tuple is handed to every dialog below.
                var input = (order, viewManager);

                ClientOrderPaymentItem paymentItem = null;
                
                ClientOrderPaymentItem paymentPrev = null;

                // Находим заказ по orderId
                var splitOrderFind = JoinLeaderPlugin.SplittedOrders?.Items?.FirstOrDefault(x =>
                    x.SplittedOrdersInfos != null && x.SplittedOrdersInfos.Count() > 0 &&
                    x.SplittedOrdersInfos.Any(s => s.SplittedOrderId == orderId));

                // Если заказ найден, вывод информации о нем
                if (splitOrderFind != null)
                {
                    // Stays null when no part of the split order has a stored payment, and then
                    // the normal client search further down runs.
                    ClientInfo clientInfo = null;

                    // The current order is itself among the split parts, so an earlier stored
                    // payment for it is counted too. For example, parts with 150 and 50 already
                    // paid give 200.
                    decimal payedBonusExist = 0;

                    // When several parts have stored payments, the last one found supplies the
                    // client, and the PayedBonus of all of them is counted.
                    foreach (var orderInfo in splitOrderFind.SplittedOrdersInfos)
                    {
                        if (JoinLeaderPlugin.PaymentStorage.TryGetById(orderInfo.SplittedOrderId, out paymentPrev))
                        {
                            clientInfo = paymentPrev.ClientInfo;

                            payedBonusExist += paymentPrev.BalanceClient.PayedBonus;
                        }
                    }

                    if (clientInfo != null)
                    {
                        paymentItem = new ();

                        paymentItem.ClientInfo = clientInfo;

                        // The shown balance excludes bonus already spent. For example, 500 minus
                        // 200 already paid shows 300. A copy is reduced, so the stored ClientInfo
                        // shared with the sibling's payment keeps the full balance.
                        var shownClientInfo = JsonConvert.DeserializeObject<ClientInfo>(JsonConvert.SerializeObject(clientInfo));
                        shownClientInfo.Data.Bonus -= payedBonusExist;

                        // The third argument is true only when some bonus has already been spent
                        // on the parts.
                        paymentItem.BalanceClient = ShowBalanceWPF.ShowPopup(input, shownClientInfo, payedBonusExist > 0);

                        // A null balance returns normally, with nothing stored and no exception.
                        if (paymentItem.BalanceClient == null)
                        {
                            return;
                        }

                        paymentItem.Id = orderId;

                        // AddOrUpdate replaces any earlier entry stored for this order.
                        JoinLeaderPlugin.PaymentStorage.AddOrUpdate(orderId, paymentItem);
                    }
                }
                
                // Reached when the order is not split, or when none of its parts had a stored
                // payment with a client.
                if(paymentItem == null)
                {
                    paymentItem = new ();

                    paymentItem.ClientInfo = FindClientDialog.ShowPopup(input);

                    if (paymentItem.ClientInfo != null)
                    {
                        paymentItem.BalanceClient = ShowBalanceWPF.ShowPopup(input, paymentItem.ClientInfo);
                        
                        if (paymentItem.BalanceClient == null)
                        {
                            return;
                        }

                        paymentItem.Id = orderId;

                        JoinLeaderPlugin.PaymentStorage.AddOrUpdate(orderId, paymentItem);
                    }
                    else
                    {
                        // Passed on as it is by the first catch below, so the front sees a cancel.
                        throw new PaymentActionCancelledException();
                    }
                }
              
            }
            catch (PaymentActionCancelledException)
            {
                // Thrown again unchanged, so the general catch below does not turn it into a
                // failed-payment exception.
                throw;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"{ex}");

                // The cashier sees a fixed message; the full exception text goes only to the log.
                throw new PaymentActionFailedException("Платеж не был добавлен");
            }
        }

        /// <summary>
        /// Always allows editing, with no checks.
        /// </summary>
        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return true;
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        
        }

        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            return true;
        }

        public void Dispose()
        {
        }

        #endregion

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
           
        }

        /// <summary>
        /// The sum, cashless sum and surcharge sum are all set to PayedBonus; with 300 bonus paid,
        /// the item becomes 300. Credentials are fetched with the PIN on every call.
        /// </summary>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService,
                        IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {

            var edit = operationService.CreateEditSession();

            var credential = PluginContext.Operations.AuthenticateByPin(AppSettings.Default.Pin);

            try
            {
                if (JoinLeaderPlugin.PaymentStorage.TryGetById(order.Id, out var payment))
                {
                    if (payment.BalanceClient != null)
                    {
                        edit.ChangePaymentItemSum(
                            sum: payment.BalanceClient.PayedBonus,
                            cashlessSum: payment.BalanceClient.PayedBonus,
                            surchargeSum: payment.BalanceClient.PayedBonus,
                            paymentItem: paymentItem,
                            orderStub: order);

                        operationService.SubmitChanges(credential, edit);
                    }
                    else
                    {
                        // A stored entry without a balance is zeroed, an error popup is shown, and
                        // the exception raised here is caught by the catch below. That catch
                        // zeroes the item again and raises PaymentActionFailedException with the
                        // same message.
                        edit.ChangePaymentItemSum(
                                                    sum: 0,
                                                    cashlessSum: 0,
                                                    surchargeSum: 0,
                                                    paymentItem: paymentItem,
                                                    orderStub: order);

                        operationService.SubmitChanges(credential, edit);

                        viewManager.ShowErrorPopup(Resources.ErrorPaymentAdd);

                        throw new PaymentTypeConfigurationException(paymentItem.Id, Resources.ErrorPaymentAdd);
                    }
                }
                else
                {
                    // With no stored entry, the item is only zeroed and no error is raised.
                    edit.ChangePaymentItemSum(
                                                    sum: 0,
                                                    cashlessSum: 0,
                                                    surchargeSum: 0,
                                                    paymentItem: paymentItem,
                                                    orderStub: order);

                    operationService.SubmitChanges(credential, edit);
                }
            }
            catch (Exception ex)
            {
                // On any failure the item is zeroed, in a new edit session, before the error is
                // raised. If this submit throws too, that exception replaces the original one.
                edit = operationService.CreateEditSession();
                edit.ChangePaymentItemSum(
                                                   sum: 0,
                                                   cashlessSum: 0,
                                                   surchargeSum: 0,
                                                   paymentItem: paymentItem,
                                                   orderStub: order);

                operationService.SubmitChanges(credential, edit);

                PluginContext.Log.Error(ex.Message);

                // The original exception's message is passed on to the front.
                throw new PaymentActionFailedException(ex.Message);
            }
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale,
                                   IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {

        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId,
                     IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
          
        }

        /// <summary>
        /// Only writes a log line and changes nothing.
        /// </summary>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale,
                       IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            PluginContext.Log.Info($"ReturnPayment: nothing to do");
        }

        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale,
             IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
           
        }

        /// <summary>
        /// Returning null gives this remoting object an infinite lease, so it is not collected
        /// after the default lease time.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
