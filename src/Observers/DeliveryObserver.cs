/*
 * Links delivery orders to guests in the loyalty service and reports their payments back to it.
 * When a delivery order is New, DeliveryOrderCreated looks the guest up by phone and keeps the
 * reply in _bonusDelivery under the order id. On the payment screen that entry sets a bonus
 * payment, capped by the guest's balance and maximum percent. In BeforeDoCheque the same entry
 * sends an accrual or write-off transaction and is then removed. Closed delivery orders are posted
 * separately and do not depend on the lookup; all subscriptions live in one CompositeDisposable
 * that Dispose releases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using LormeDor.Plugins.Front.JoinLeader.DTOs;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;
using LormeDor.Plugins.Front.JoinLeader.Properties;
using LormeDor.Plugins.Front.JoinLeader.WPFs.FindClient.DTOs;
using LormeDor.Plugins.Front.JoinLeader.WPFs.PointsWindow.DTOs;
using Newtonsoft.Json;


namespace LormeDor.Plugins.Front.JoinLeader.Observers
{
    public class DeliveryObserver : IDisposable
    {
        /// <summary>
        /// Holds every notification subscription made in the constructor, so a single Dispose ends
        /// them all.
        /// </summary>
        private readonly CompositeDisposable _subscriptions;

        // клиенты  с заказами
        private readonly Dictionary<Guid, ClientInfo> _bonusDelivery = new Dictionary<Guid, ClientInfo>();

        /// <summary>
        /// Bonus payment type resolved from DefaultPaymentTypeId; it stays null when check-in is
        /// off or the id is unknown, and in that case the handlers that read it are never
        /// subscribed.
        /// </summary>
        private IPaymentType _joinLeaderBonuses;

        public DeliveryObserver()
        {
            _subscriptions = new CompositeDisposable();

            // Closed-order reporting depends only on EnebleDeliveryPay and does not need the bonus
            // payment type.
            if (AppSettings.Default.EnebleDeliveryPay)
            {
                // Every change that leaves the order Closed passes this filter, so a later edit to
                // an already closed order reaches DeliveryOrderClosed again.
                _subscriptions.Add(PluginContext.Notifications.DeliveryOrderChanged
                        .Where(e => e.Entity.Status == OrderStatus.Closed)
                        .Subscribe(DeliveryOrderClosed));
            }

            if (AppSettings.Default.EnableDeliveryCheckin)
            {
                // The bonus payment type is looked up once here; without it neither the guest
                // lookup, the payment screen handler nor the cheque handler is subscribed.
                _joinLeaderBonuses = PluginContext.Operations.TryGetPaymentTypeById(AppSettings.Default.DefaultPaymentTypeId);

                if (_joinLeaderBonuses != null)
                {
                    // Every change made while the order is still New passes this filter, which is
                    // why DeliveryOrderCreated checks for an existing entry.
                    _subscriptions.Add(PluginContext.Notifications.DeliveryOrderChanged
                        .Where(e => e.Entity.Status == OrderStatus.New)
                        .Subscribe(DeliveryOrderCreated));

                    _subscriptions.Add(PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(
                        NavigatingToPaymentScreen));

                    _subscriptions.Add(PluginContext.Notifications.BeforeDoCheque.Subscribe(BeforeDoCheque));
                }
                else
                {
                    // The observer keeps running after this warning, with only the closed-order
                    // subscription if that one is enabled.
                    PluginContext.Operations.AddWarningMessage("DefaultPaymentTypeId not configurated", "JoinLeader");
                    PluginContext.Log.Info($"DefaultPaymentTypeId not configurated");
                }
            }

            PluginContext.Log.Info($"DeliveryObserver started");
        }

        /// <summary>
        /// Turns a stored guest entry into one transaction request and then forgets the order, so a
        /// second cheque for the same order sends nothing. Example: ResultSum 1000 with a 200 bonus
        /// payment gives SumCheck 800 and PayedBonus 200; with no bonus payment it gives SumCheck
        /// 1000 and PayedBonus 0.
        /// </summary>
        private void BeforeDoCheque((IOrder Order, IOperationService OperationService, IViewManager ViewManager) obj)
        {
            try
            {
                if (_bonusDelivery.TryGetValue(obj.Order.Id, out var clientInfo))
                {
                    var balanceClient = new BalanceClientDTO()
                    {
                        ClientId = clientInfo.Data.ClientId,
                        CrmId = "11",
                        SumOrder = obj.Order.ResultSum,
                    };
                    // The bonus payment is the one of the bonus payment type.
                    var paymentItem = obj.Order.Payments.FirstOrDefault(item => item.Type.Id == _joinLeaderBonuses.Id);

                    if (paymentItem != null)
                    {
                        balanceClient.SumCheck = obj.Order.ResultSum - paymentItem.Sum;
                        balanceClient.PayedBonus = paymentItem.Sum;
                        PluginContext.Log.Info("Списание");

                        HttpClientJoinLeader.SendRequest("POST", "/api/v1/transactions/", balanceClient, JoinLeaderConstans.PostRequest);
                    }
                    else
                    {
                        balanceClient.SumCheck = obj.Order.ResultSum;
                        balanceClient.PayedBonus = decimal.Zero;

                        PluginContext.Log.Info("Накопление");

                        HttpClientJoinLeader.SendRequest("POST", "/api/v1/transactions/", balanceClient, JoinLeaderConstans.PostRequest);
                    }

                    // Removal happens only after SendRequest returns; if anything above throws,
                    // the entry stays and the catch only logs.
                    _bonusDelivery.Remove(obj.Order.Id);
                }
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error("DeliveryObserver BeforeDoCheque ex", exception);
            }
        }

        /// <summary>
        /// Adds the bonus payment as the lesser of MaxPercent of the order sum and the guest's
        /// balance. Example: ResultSum 1500 and MaxPercent 30 give 450; with Bonus 300 the payment
        /// is 300, and with Bonus 600 it is 450.
        /// </summary>
        private void NavigatingToPaymentScreen((IOrder orderStub, IPointOfSale pos, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext context) obj)
        {
            try
            {
                // Skips orders that already carry a payment of the bonus type, so coming back to the
                // payment screen does not add a second one.
                if (_bonusDelivery.TryGetValue(obj.orderStub.Id, out var clientInfo) &&
                    !obj.orderStub.Payments.Any(item => item.Type.Id == _joinLeaderBonuses.Id))
                {                    
                    // Dividing by 100m keeps the whole calculation in decimal.
                    var result = obj.orderStub.ResultSum * (clientInfo.Data.MaxPercent / 100m);
                    decimal payment;

                    if (result > clientInfo.Data.Bonus)
                    {
                        payment = clientInfo.Data.Bonus;
                    }
                    else
                    {
                        payment = result;
                    }

                    // A zero balance or a zero percent adds no payment item at all.
                    if (payment != decimal.Zero)
                    {
                        var editSession = PluginContext.Operations.CreateEditSession();

                        // The item is only staged in the edit session and takes effect through
                        // SubmitChanges with the credentials from AuthenticateByPin.
                        editSession.AddPaymentItem(payment, null, _joinLeaderBonuses, obj.orderStub);

                        PluginContext.Operations.SubmitChanges(PluginContext.Operations.AuthenticateByPin("PIN_PLACEHOLDER"), editSession);
                    }
                }
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error("DeliveryObserver NavigatingToPaymentScreen ex", exception);
            }
        }

        /// <summary>
        /// Looks the guest up by the order's phone, with %2b being the URL-encoded plus sign, and
        /// stores the parsed reply under the order id. A non-success reply only warns the cashier
        /// and logs the response body.
        /// </summary>
        private void DeliveryOrderCreated(EntityChangedEventArgs<IDeliveryOrder> obj)
        {
            try
            {
                var deliveryOrder = obj.Entity;

                using var response = HttpClientJoinLeader.SendRequest("GET", $"/api/v1/clients/single?search_value=%2b{deliveryOrder.Phone}", null, JoinLeaderConstans.GetRequest);

                if (_bonusDelivery.ContainsKey(deliveryOrder.Id)) return; // в первый раз находил список 2 раза
            
                if (response.IsSuccessStatusCode)
                {
                    var clientInfo = JsonConvert.DeserializeObject<ClientInfo>(response.Content.ReadAsStringAsync().Result);

                    // Add would throw on a duplicate key; the ContainsKey check above returns
                    // earlier for an order that is already stored.
                    _bonusDelivery.Add(deliveryOrder.Id, clientInfo);
                
                    PluginContext.Operations.AddNotificationMessage(Resources.ClientFinded, "JoinLeader");
                    PluginContext.Log.Info("Клиент с номером телефона +" + deliveryOrder.Phone + " был успешно найден");
                }
                else
                {
                    PluginContext.Operations.AddWarningMessage(Resources.ClientNotFound, "JoinLeader");
                    PluginContext.Log.Info(response.Content.ReadAsStringAsync().Result);
                }
            }
            catch (Exception exception)
            {
                // A failed lookup or an unreadable reply is logged, so the subscription stays for
                // later orders.
                PluginContext.Log.Error("DeliveryObserver DeliveryOrderCreated ex", exception);
            }
        }
    

        /// <summary>
        /// Posts the configured key, order id, phone, delivery status name and order type name.
        /// Unlike the other handlers, it has no try/catch.
        /// </summary>
        private void DeliveryOrderClosed(EntityChangedEventArgs<IDeliveryOrder> obj)
        {
            var deliveryOrder = obj.Entity;
            // Enum.GetName returns null for a value that is not defined in DeliveryStatus.
            var status = Enum.GetName(typeof(DeliveryStatus), deliveryOrder.DeliveryStatus);

            var request = new DeliveryPayRequest(AppSettings.Default.Key, deliveryOrder.Id, deliveryOrder.Phone, status, deliveryOrder.OrderType.Name);

            HttpClientJoinLeader.SendRequest("POST", "/api/v1/JoinLeader/deliveryPay", request, JoinLeaderConstans.PostRequest);
        }

        /// <summary>
        /// Ends all subscriptions; entries in _bonusDelivery are left as they are.
        /// </summary>
        public void Dispose()
        {
            PluginContext.Log.Info("DeliveryObserver Disposed");
            _subscriptions.Dispose();
        }
    }
}
