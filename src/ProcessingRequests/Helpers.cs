/*
 * Pays an existing order remotely through the front API. It checks the order can be edited and,
 * when surcharges are given, cancels a printed bill. In one edit session it swaps the order's
 * non-prepay payments for the supplied ones and applies each surcharge as a flexible-sum discount.
 * After submitting, it re-reads the order, shifts any remainder under one unit onto the largest
 * payment, then pays the order. It returns true when the order was already closed or payment went
 * through, and false when editing is refused or anything throws.
 */
using LormeDor.Plugins.Front.JoinLeader.ProcessingRequests.DTOs;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors.Stubs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace LormeDor.Plugins.Front.JoinLeader.ProcessingRequests
{
    public static class Helpers
    {
        public static bool PayOrder(Guid reserveId, ICredentials credentials, List<PaymentItem> payments, List<Surcharge> surcharges)
        {
            try
            {
                var order = PluginContext.Operations.TryGetOrderById(reserveId);
                // Closed and every status ordered after it count as done, so the call reports
                // success without touching the order.
                if (order.Status >= OrderStatus.Closed)
                {
                    PluginContext.Log.Info(string.Format("Заказ {0} закрыт или удален.", order.Id));
                    return true;
                }
                // Both sums feed only the logs: payments of 1100 with surcharges of 100 log 1000
                // received, and a ResultSum of 1500 with 500 prepaid logs 1000 due.
                var orderSum = payments.Sum(s => s.Sum);
                decimal sumWithPrepay = order.ResultSum - order.Payments.Where(w=> w.IsPrepay).Sum(s => s.Sum);


                if (surcharges != null)
                {
                    orderSum -= surcharges.Sum(s => s.Sum);
                    PluginContext.Log.Info($"Нужно оплатить с учетом предоплат - {sumWithPrepay} , поступило на оплату от сервера - {orderSum} ||  + надбавки = {surcharges.Sum(s => s.Sum)}");

                }
                else
                {
                    PluginContext.Log.Info($"Нужно оплатить с учетом предоплат - {sumWithPrepay} , поступило на оплату от сервера - {orderSum}");

                }


                //проверка на возможность внесения изменений в заказ : можно вносить изменения, если заказ открыт или закрыт, но напечатан бланк.
                if (!PluginContext.Operations.CheckCanEditOrder(credentials, order))
                {
                    PluginContext.Log.Info(string.Format("В данный момент нельзя изменить заказ № {0}. Повторите попытку позже.", order.Number));
                    return false;
                }


                // Re-read after the edit check, and again after a possible CancelBill, so the
                // session edits the order's current state.
                IOrder currentOrder = PluginContext.Operations.GetOrderById(reserveId);

                // Если надбавка то отменим счет
                if (currentOrder.Status == OrderStatus.Bill && surcharges != null)
                {
                    PluginContext.Operations.CancelBill(credentials, currentOrder);

                }
                currentOrder = PluginContext.Operations.GetOrderById(reserveId);


                //получим сессию редактирования данного заказа
                //в ней можно добавлять и удалять элементы заказа, применить/удалить скидку, внести оплату. Эти изменения не появятся в заказе до тех пор, пока не вызвать Operations.SubmitChanges и не передать туда эту сессию
                

                var session = PluginContext.Operations.CreateEditSession();
                // Non-prepay payments are deleted so the server's payments replace them;
                // prepayments stay on the order.
                if (currentOrder.Payments.Count != 0)
                {
                    foreach (var payment in order.Payments.Where(w=>!w.IsPrepay))
                    {
                        session.DeletePaymentItem(payment, currentOrder);
                        PluginContext.Log.Info($"Delete type = {payment.Type.Kind}, sum = {payment.Sum}");

                    }
                }


                //Добавление скидки от надбавок
                if (surcharges != null)
                {
                    foreach (var surcharge in surcharges)
                    {
                        // An unknown surcharge type throws before SubmitChanges, so none of the
                        // session's edits are applied and the catch returns false.
                        var surchargesType = PluginContext.Operations.TryGetDiscountTypeById(surcharge.SurchargesTypeId);
                        if (surchargesType == null)
                        {
                            throw new Exception($"Could't find SurchargesTypeId with id - {surcharge.SurchargesTypeId}");
                        }

                        // A discount of the same type is removed before re-adding, so a repeated
                        // call replaces the surcharge instead of stacking it.
                        var discountItem = currentOrder.Discounts?.FirstOrDefault(o => surcharge.SurchargesTypeId == o.DiscountType.Id);
                        if (discountItem != null)
                        {
                            session.DeleteDiscount(discountItem, currentOrder);
                            PluginContext.Log.Info($"Delete type = {discountItem.DiscountType.Name}");

                        }
                        session.AddFlexibleSumDiscount(surcharge.Sum, surchargesType, currentOrder);
                        PluginContext.Log.Info($"Added SurchargesType  {surchargesType.Name}, sum = {surcharge.Sum}");
                    }
                }

                foreach (var payment in payments)
                {

                    session.AddPaymentItem(payment.Sum, null, GetPaymentType(payment), currentOrder);
                    PluginContext.Log.Info($"Added type = {payment.Kind}, sum = {payment.Sum}");




                }


                // Deletions, discounts and new payments reach the order together here; before this
                // the session holds them only.
                PluginContext.Operations.SubmitChanges(credentials, session);

                Thread.Sleep(1000);

                currentOrder = PluginContext.Operations.GetOrderById(reserveId);

                foreach (var t in currentOrder.Payments)
                {
                    PluginContext.Log.Info($"::::::::::Payment - {t.Type.Kind}, {t.Sum}, {t.Type.Id}");
                }

                // Balance counts prepayments too, because it subtracts every payment on the order
                // from ResultSum.
                var balance = currentOrder.ResultSum - currentOrder.Payments.Sum(x => x.Sum);





                PluginContext.Log.Info(string.Format(
                            "Order result sum: {0} Payments Sum: {1} Discounts: {2} SurchargesSum: {3}",
                            currentOrder.ResultSum,
                            currentOrder.Payments.Sum(x => x.Sum),
                            currentOrder.AppliedDiscounts?.Sum(x => x.DiscountSum),
                            surcharges?.Sum(x => x.Sum)));

                // Only a remainder strictly between -1 and 1 is absorbed: ResultSum 1000.40 with
                // payments of 1000 gives 0.40, and the largest payment grows by 0.40. A balance of
                // zero adds nothing, and a larger gap is left as is before PayOrder.
                if (balance < 1 && balance > -1)
                {
                    // With several payments of the same largest sum, the first one is changed.
                    var largestPayment = currentOrder.Payments.First(x => x.Sum == currentOrder.Payments.Max(y => y.Sum));
                    PluginContext.Log.Info($"Changed payment item sum for '{largestPayment.Type.Name}' from {largestPayment.Sum} to {largestPayment.Sum + balance} ");
                    PluginContext.Operations.ChangePaymentItemSum(
                        largestPayment.Sum + balance,
                        null,
                        null,
                        largestPayment,
                        currentOrder,
                        credentials);

                    // Re-read so PayOrder receives the order with the adjusted payment sum.
                    currentOrder = PluginContext.Operations.TryGetOrderById(reserveId);
                }

                PluginContext.Operations.PayOrder(credentials, currentOrder);
                // The table number comes from the first table of the order read at the start, and
                // is blank when it has none.
                PluginContext.Operations.AddNotificationMessage($"{Properties.Resources.Table} №{order.Tables.FirstOrDefault()?.Number} {Properties.Resources.TablePayed}.", "JoinLeader");

                PluginContext.Log.Info("Дистанционная оплата проведенна успешно. ");
                return true;
            }
            catch (Exception ex)
            {
                // An order that is not found or has no table leaves the number blank.
                PluginContext.Operations.AddWarningMessage($"Стол №{PluginContext.Operations.TryGetOrderById(reserveId)?.Tables.FirstOrDefault()?.Number} {Properties.Resources.TableNorPayed}", "JoinLeader");
                PluginContext.Log.Error($"Error in AddPayOrder method {ex}");
                return false;
            }
        }

        /// <summary>
        /// Looks up the payment type by the item's Guid; PayOrder calls this for each incoming
        /// payment.
        /// </summary>
        public static IPaymentType GetPaymentType(PaymentItem payment)
        {
            return PluginContext.Operations.TryGetPaymentTypeById(payment.Guid);
        }

    }
}
