using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using LormeDor.Plugins.Front.JoinLeader.Classes;
using LormeDor.Plugins.Front.JoinLeader.DTOs;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace LormeDor.Plugins.Front.JoinLeader.Observers
{
    /// <summary>
    /// Records each order that the front splits between cash registers in
    /// JoinLeaderPlugin.SplittedOrders, under the original order's id.
    /// </summary>
    public class PaymentsOrdersObserver : IDisposable
    {
        private readonly CompositeDisposable _subscriptions;

        /// <summary>
        /// True while a split is being written to the cache; RPCMethods.SplitAndPayOrder waits on it.
        /// </summary>
        public static bool AddingToCache { get; private set; }

        public PaymentsOrdersObserver()
        {
            _subscriptions = new CompositeDisposable
            {
                PluginContext.Notifications.OrderSplitBetweenCashRegisters.Subscribe(OrderSplit)
            };

            PluginContext.Log.Info("PaymentsOrdersObserver started");
        }

        private void OrderSplit((IOrder original, IReadOnlyList<IOrder> parts) obj)
        {
            AddingToCache = true;
            try
            {
                // The original is listed among the infos too, so callers can find the split from it.
                var splittedOrder = new SplittedOrder
                {
                    OriginalOrder = new OriginalOrder(obj.original),
                    SplittedOrdersInfos = new[] { obj.original }.Concat(obj.parts).Select(o => new SplittedOrderInfo
                    {
                        SplittedOrderId = o.Id,
                        Payments = o.Payments.GroupBy(p => p.Type.Id).ToDictionary(g => g.Key, g => g.Sum(p => p.Sum)),
                    }).ToList(),
                };
                JoinLeaderPlugin.SplittedOrders.AddOrUpdate(obj.original.Id, splittedOrder);
                PluginContext.Log.Info($"Order {obj.original.Number} split into {obj.parts.Count} orders");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error while saving the split of order {obj.original.Number}", ex);
            }
            finally
            {
                AddingToCache = false;
            }
        }

        public void Dispose()
        {
            PluginContext.Log.Info("PaymentsOrdersObserver Disposed");
            _subscriptions.Dispose();
        }
    }
}
