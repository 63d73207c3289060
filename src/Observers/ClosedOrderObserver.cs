/*
 * Hooks the front's BeforeDoCheque notification and, as an order is about to be printed,
 * reconciles the bonus payment kept in the plugin's payment storage with the order's real payments
 * made through the plugin's payment types. It then posts the client balance to
 * /api/v1/transactions/ and removes the stored entry. Orders that belong to a split group are
 * handled together: nothing is posted until every other order of the group is closed, then their
 * stored payments are merged and their sums are totaled. A paid bonus of zero posts an accrual and
 * a nonzero one posts a write-off. Any exception is logged and rethrown as
 * OperationCanceledException.
 */
using LormeDor.Plugins.Front.JoinLeader.DTOs;
using Resto.Front.Api;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;

namespace LormeDor.Plugins.Front.JoinLeader.Observers
{
    public class ClosedOrderObserver : IDisposable
    {
        /// <summary>
        /// Holds the BeforeDoCheque subscription so that Dispose can end it.
        /// </summary>
        private readonly CompositeDisposable _subscriptions;

        public ClosedOrderObserver()
        {
            _subscriptions = new CompositeDisposable
            {
                PluginContext.Notifications.BeforeDoCheque.Subscribe(ProcessTransaction)
            };

            PluginContext.Log.Info("[ClosedOrderObserver] started");
        }

        /// <summary>
        /// Runs for each cheque: it picks the split path or the single-order path, then corrects
        /// PayedBonus from the actual payments before choosing between accrual and write-off.
        /// </summary>
        private void ProcessTransaction((IOrder order, IOperationService operationService, IViewManager viewManager) obj)
        {
            try
            {
                SplittedOrder order = null;
                // Looks for a split group that lists this order's id among its parts. If there is
                // none, the order is treated as a single order.
                if (JoinLeaderPlugin.SplittedOrders != null && JoinLeaderPlugin.SplittedOrders.Items != null && JoinLeaderPlugin.SplittedOrders.Items.Count() > 0)
                {
                    order = JoinLeaderPlugin.SplittedOrders.Items.FirstOrDefault(s => s.SplittedOrdersInfos != null && s.SplittedOrdersInfos.Count > 0 && s.SplittedOrdersInfos.Any(o => o.SplittedOrderId == obj.order.Id));
                }

                // Payment types count as bonus payments only when their payment system key is the
                // plugin's; both paths compare payments against this list.
                List<Guid> pluginPaymentTypes = PluginContext.Operations.GetPaymentTypes().Where(p => PluginContext.Operations.GetPaymentSystemKey(p) ==
                PaymentProcessor.SystemKey).Select(x => x.Id).ToList();

                // The split path returns here, so the single-order logic below never runs for an
                // order found in a split group.
                if (order != null)
                {
                    ProcessSplitedOrder(order, obj.order.Id, pluginPaymentTypes);
                    return;
                }

                // Orders with no stored payment entry produce no transaction.
                if (!JoinLeaderPlugin.PaymentStorage.TryGetById(obj.order.Id, out var payment))
                {
                    return;
                }

                var currentOrder = PluginContext.Operations.TryGetOrderById(obj.order.Id);
                // Only an order re-read in Bill status goes on. A missing order or any other
                // status ends the handler without posting.
                if(currentOrder == null || currentOrder.Status != OrderStatus.Bill)
                {
                    return;
                }

                PluginContext.Log.Info($"[BeforeDoCheque] order {currentOrder.Number} closes!");

                // The stored PayedBonus is replaced by the real total of plugin-type payments. For
                // example, a stored 150 with plugin payments of 100 and 20 becomes 120.
                if (currentOrder.Payments != null && currentOrder.Payments.Where(p => pluginPaymentTypes.Any(a => a == p.Type.Id)).Count() > 0)
                {
                    var paySum = currentOrder.Payments.Where(p => pluginPaymentTypes.Any(a => a == p.Type.Id)).Sum(p => p.Sum);
                    if (payment.BalanceClient.PayedBonus != paySum)
                    {
                        PluginContext.Log.Info($"[BeforeDoCheque] Leader payments sum was changed - payed bonus sum changed from '{payment.BalanceClient.PayedBonus}' to {paySum}");
                        payment.BalanceClient.PayedBonus = paySum;
                    }
                }

                // With no payments, or none of a plugin type, PayedBonus is forced to 0, which
                // sends the order down the accrual branch.
                if ((currentOrder.Payments == null || currentOrder.Payments.Count() == 0) ||
                    (currentOrder.Payments != null && currentOrder.Payments.Where(p => pluginPaymentTypes.Any(a => a == p.Type.Id)).Count() == 0))
                {
                    PluginContext.Log.Info($"[BeforeDoCheque] Leader payments was deleted - payed bonus sum changed from '{payment.BalanceClient.PayedBonus}' to {0}");
                    payment.BalanceClient.PayedBonus = 0;
                }

                // In the accrual branch PayedBonus is 0, so SumCheck equals ResultSum. These sums
                // come from the notification's order, not from the re-read one.
                if (payment.BalanceClient.PayedBonus == 0)
                {
                    //Начисления
                    payment.BalanceClient.SumOrder = obj.order.FullSum;
                    payment.BalanceClient.SumCheck = obj.order.ResultSum - payment.BalanceClient.PayedBonus;
                    PluginContext.Log.Info($"[BeforeDoCheque] SumOrder: {payment.BalanceClient.SumOrder}, SumCheck: {payment.BalanceClient.SumCheck}");
                    PluginContext.Log.Info($"[BeforeDoCheque] Накопление");
                    HttpClientJoinLeader.SendRequest("POST", "/api/v1/transactions/", payment.BalanceClient);
                    JoinLeaderPlugin.PaymentStorage.Delete(obj.order.Id);
                    return;
                }

                //Списание 
                if (payment.BalanceClient.PayedBonus != 0)
                {
                    PluginContext.Log.Info($"[BeforeDoCheque] PayedBonus: {payment.BalanceClient.PayedBonus}, SumCheck: {payment.BalanceClient.SumCheck}");
                    // A paid bonus of exactly 0.01 is zeroed. Because the request below needs more
                    // than 0.01, such an order posts nothing and only has its storage entry
                    // deleted.
                    if (payment.BalanceClient.PayedBonus == 0.01m)
                    {
                        payment.BalanceClient.PayedBonus = 0;
                    }
                    foreach (var item in currentOrder.Payments)
                    {
                        PluginContext.Log.Info($"[BeforeDoCheque] Payment: {item.Type.Name}, Sum: {item.Sum}");
                    }
                    payment.BalanceClient.SumOrder = currentOrder.FullSum;
                    // Example: ResultSum 1000 and PayedBonus 300 give SumCheck 700.
                    payment.BalanceClient.SumCheck = currentOrder.ResultSum - payment.BalanceClient.PayedBonus;
                    if (payment.BalanceClient.PayedBonus > 0.01m)
                    {
                        PluginContext.Log.Info($"[BeforeDoCheque] Списание");
                        HttpClientJoinLeader.SendRequest("POST", "/api/v1/transactions/", payment.BalanceClient);
                    }
                    JoinLeaderPlugin.PaymentStorage.Delete(obj.order.Id);
                }
            }
            catch (Exception e)
            {
                // Every failure is logged with the full exception and then surfaced as
                // OperationCanceledException to the notification caller.
                PluginContext.Log.Error($"[BeforeDoCheque] Error: {e}");
                throw new OperationCanceledException();
            }
        }

        /// <summary>
        /// Handles a closing order that belongs to a split group. It posts one combined transaction
        /// for the whole group, but only when the last of the orders reaches the cheque.
        /// </summary>
        private void ProcessSplitedOrder(SplittedOrder splittedOrder, Guid currentOrderId, List<Guid> pluginPaymentTypesIds)
        {
            var original = splittedOrder.OriginalOrder;
            // Loads every part of the group except the original order. GetOrderById is called once
            // for each listed id.
            List<IOrder> splitOrders =
                splittedOrder.SplittedOrdersInfos.Where(x => x.SplittedOrderId != original.Id)?
                .Select(x => PluginContext.Operations.GetOrderById(x.SplittedOrderId))?.ToList();

            if (splitOrders == null || splitOrders.Count()== 0)
            {
                return;
            }

            // The order closing now is left out of this check because it is not yet Closed. Any
            // other part that is still open delays the posting.
            if (
                splitOrders.Where(x => x.Id != currentOrderId)
                .Any(o => o.Status != OrderStatus.Closed))
            {
                PluginContext.Log.Info($"Not all splitted order closed yet!");
                return;
            }

            PluginContext.Log.Info($"[BeforeDoCheque] splited order {original.Number} closes!");

            ClientOrderPaymentItem resultPayment = null;

            // Merges the stored entries of the group. The first one found becomes the result, and
            // the PayedBonus of each later one is added to it. For example, 50 and 30 give 80.
            foreach (var orderInfo in splittedOrder.SplittedOrdersInfos)
            {
                if (JoinLeaderPlugin.PaymentStorage.TryGetById(orderInfo.SplittedOrderId, out var tempPayment))
                {
                    if (resultPayment == null)
                    {                        
                        resultPayment = tempPayment;
                        continue;
                    }
                    else
                    {
                        resultPayment.BalanceClient.PayedBonus += tempPayment.BalanceClient.PayedBonus;                        
                    }
                }
            }

            // When no part has a stored entry, nothing is posted and no entries are deleted.
            if(resultPayment == null)
            {
                PluginContext.Log.Info($"Can't get info from PaymentStorege for splitted orders!");
                return;
            }

            var orderPaymentItems = splitOrders?.SelectMany(x => x.Payments)
                ?.Where(p => pluginPaymentTypesIds.Any(a => a == p.Type.Id));
            // When the stored total differs from the plugin-type payments summed across all split
            // orders, the payment total wins.
            if(orderPaymentItems != null &&
                resultPayment.BalanceClient.PayedBonus != orderPaymentItems.Sum(p => p.Sum))
            {
                var paySum = orderPaymentItems.Sum(p => p.Sum);
                if (resultPayment.BalanceClient.PayedBonus != paySum)
                {
                    PluginContext.Log.Info($"[BeforeDoCheque] Leader payments sum was changed - payed bonus sum changed from '{resultPayment.BalanceClient.PayedBonus}' to {paySum}");
                    resultPayment.BalanceClient.PayedBonus = paySum;
                }
            }
            else if ((orderPaymentItems == null || orderPaymentItems.Count() == 0))
            {
                PluginContext.Log.Info($"[BeforeDoCheque] Leader payments was deleted - payed bonus sum changed from '{resultPayment.BalanceClient.PayedBonus}' to {0}");
                resultPayment.BalanceClient.PayedBonus = 0;
            }

            // The accrual uses totals across split orders. SumCheck is the plain sum of ResultSum
            // because PayedBonus is 0.
            if (resultPayment.BalanceClient.PayedBonus == 0)
            {
                //Начисления
                resultPayment.BalanceClient.SumOrder = splitOrders.Sum(x => x.FullSum);
                resultPayment.BalanceClient.SumCheck = splitOrders.Sum(x => x.ResultSum);
                PluginContext.Log.Info($"[BeforeDoCheque] SumOrder: {resultPayment.BalanceClient.SumOrder}, SumCheck: {resultPayment.BalanceClient.SumCheck}");
                PluginContext.Log.Info($"[BeforeDoCheque] Накопление");
                HttpClientJoinLeader.SendRequest("POST", "/api/v1/transactions/", resultPayment.BalanceClient);
                // Removes the entry for the original order and for each split part, so a later
                // cheque in the group finds nothing left to post.
                JoinLeaderPlugin.PaymentStorage.Delete(original.Id);
                foreach (var order in splitOrders)
                {
                    JoinLeaderPlugin.PaymentStorage.Delete(order.Id);
                }
                return;
            }

            //Списание 
            if (resultPayment.BalanceClient.PayedBonus != 0)
            {
                // Applies the same 0.01 rule as the single-order path: an exact 0.01 is zeroed and
                // no request is sent.
                if (resultPayment.BalanceClient.PayedBonus == 0.01m)
                {
                    resultPayment.BalanceClient.PayedBonus = 0;
                }
                resultPayment.BalanceClient.SumOrder = splitOrders.Sum(x => x.FullSum);
                // Example: parts with ResultSum 600 and 400 and a merged PayedBonus of 250 give
                // SumCheck 750.
                resultPayment.BalanceClient.SumCheck = splitOrders.Sum(x => x.ResultSum) - resultPayment.BalanceClient.PayedBonus;
                PluginContext.Log.Info($"[BeforeDoCheque] PayedBonus: {resultPayment.BalanceClient.PayedBonus}, SumCheck: {resultPayment.BalanceClient.SumCheck}");

                if (resultPayment.BalanceClient.PayedBonus > 0.01m)
                {
                    PluginContext.Log.Info($"[BeforeDoCheque] Списание");
                    HttpClientJoinLeader.SendRequest("POST", "/api/v1/transactions/", resultPayment.BalanceClient);
                }
                JoinLeaderPlugin.PaymentStorage.Delete(original.Id);
                foreach (var order in splitOrders)
                {
                    JoinLeaderPlugin.PaymentStorage.Delete(order.Id);
                }
            }
        }
        /// <summary>
        /// Logs and disposes the subscription, so no further cheques reach ProcessTransaction.
        /// </summary>
        public void Dispose()
        {
            PluginContext.Log.Info("[BeforeDoCheque] Disposed");
            _subscriptions.Dispose();
        }
    }
}
