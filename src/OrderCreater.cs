/*
 * Builds a delivery order from an IntermediateData request, or adds lines to an existing delivery
 * order, and sends it to the front in one edit session. CreateOrUpdateOrder chooses the order and
 * its guest, then passes each Item and each top-level Modifier to the matching CreateOrderItem
 * overload. An Item with assigned modifiers becomes a compound item, and FillOrderItemModifiers
 * and FillOrderItemModifier hang its modifiers on it. Every change goes into the same session and
 * is committed by the final SubmitChanges with the shared credentials. A product id that cannot be
 * found is logged and skipped, and the rest of the order still goes through.
 */
using LormeDor.Plugins.Front.JoinLeader.WPFs.ViewOrderHistory.DTOs;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace LormeDor.Plugins.Front.JoinLeader
{
    public static class OrderCreater
    {
        /// <summary>
        /// If AuthenticateByPin throws in the static constructor, the type fails to initialize and
        /// every later use of OrderCreater throws a TypeInitializationException.
        /// </summary>
        static ICredentials _credentials;
        /// <summary>
        /// Credentials are fetched once, in the static constructor, with the PIN from the settings,
        /// and every submit made by this class reuses them.
        /// </summary>
        static OrderCreater() => _credentials = PluginContext.Operations.AuthenticateByPin(Properties.AppSettings.Default.Pin);

        /// <summary>
        /// Passing null for order creates a new delivery order; passing an order appends the
        /// request's lines to that order under its first guest. Any exception is logged and thrown
        /// again to the caller.
        /// </summary>
        public static void CreateOrUpdateOrder(IntermediateData orderRequest, IDeliveryOrder order)
        {
            var session = PluginContext.Operations.CreateEditSession();

            try
            {
                // Only the case where both lists are null is rejected; empty but non-null lists
                // pass and give an order with no lines.
                if (orderRequest.Items == null && orderRequest.Modifiers == null)
                {
                    PluginContext.Log.Error("Empty order.");
                    throw new Exception("Empty order.");
                }

                PluginContext.Log.Info("Creating order");

                var tableTest = PluginContext.Operations.GetTables().FirstOrDefault();

                // The first order type whose service type is DeliveryByClient; it is null if there
                // is none, and it is passed on as null.
                var orderTypeTest = PluginContext.Operations.GetOrderTypes().FirstOrDefault(w => w.OrderServiceType == Resto.Front.Api.Data.Organization.OrderServiceTypes.DeliveryByClient);

                IDeliveryOrderStub orderStub;

                // The lookup also runs when an existing order is given, but its result is used
                // only in the two branches that create a new order.
                var client = PluginContext.Operations.TryGetClientByPhone(_credentials, orderRequest.DeliveryCustomerPhone); 

                IOrderGuestItemStub
                     orderGuestStub;

                if (order != null)
                {
                    orderStub = order;

                    // The guest is null if the existing order has no guests.
                    orderGuestStub = order.Guests.FirstOrDefault();
                } 
                else if(client != null) {
                    // The delivery is due three hours from now; an order created at 14:00 is due
                    // at 17:00. A known client is attached to the order and becomes its guest.
                    orderStub = session.CreateDeliveryOrder(null, DateTime.Now, orderRequest.DeliveryCustomerPhone, null, DateTime.Now.AddHours(3), orderTypeTest, client);
                    
                    orderGuestStub = session.AddOrderGuest(client.Id, null, orderStub as IOrderStub);
                }
                else
                {
                    // With no client found by phone, the guest takes the customer name from the
                    // request, and only this branch puts the address into the delivery comment.
                    orderStub = session.CreateDeliveryOrder(null, DateTime.Now, orderRequest.DeliveryCustomerPhone, null, DateTime.Now.AddHours(3), orderTypeTest);

                    orderGuestStub = session.AddOrderGuest(orderRequest.DeliveryCustomerName, orderStub as IOrderStub);

                    session.ChangeDeliveryComment(orderRequest.DeliveryAdress, orderStub);
                }

                // Items and modifiers are handled on their own; top-level modifiers become plain
                // product lines through the Modifier overload.
                if (orderRequest.Items != null)
                {
                    // Проход по элементам существующего заказа
                    foreach (var item in orderRequest.Items)
                    {
                        CreateOrderItem(item, session, orderStub as IOrderStub, orderGuestStub);
                    }
                }

                if (orderRequest.Modifiers != null)
                {
                    // Проход по элементам существующего заказа
                    foreach (var modifier in orderRequest.Modifiers)
                    {
                        CreateOrderItem(modifier, session, orderStub as IOrderStub, orderGuestStub);
                    }
                }

                // None of the additions above reach the front until this submit.
                PluginContext.Operations.SubmitChanges(_credentials, session);

            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Error creating order" + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// The amount is DishAmountInt. If the product has a scale, its default size is used;
        /// otherwise the size is null.
        /// </summary>
        static void CreateOrderItem(Item item, IEditSession session, IOrderStub orderStub, IOrderGuestItemStub guestStub)
        {
            // Поиск продукта по ID
            var product = PluginContext.Operations.TryGetProductById(item.DishId);

            if (product == null)
            {
                PluginContext.Log.Error($"Product with ID {item.DishId} not found.");
                return;
            }

            PluginContext.Log.Info($"Adding {product.Name} of count {item.DishAmountInt}");

            IProductSize dafaultSize = null;
            if (product.Scale != null)
            {
                dafaultSize = product.Scale.DefaultSize;
            }

            // Добавление элемента в заказ: a dish with assigned modifiers goes in only as the
            // compound item below, so it is not added twice.
            var productItem = item.AssignedModifier != null ? null : session.AddOrderProductItem(
                      item.DishAmountInt,
                      product,
                      orderStub,
                      guestStub,
                      dafaultSize);


            // Добавление модификаторов
            if (item.AssignedModifier != null)
            {
                // When the item has assigned modifiers, a compound item for the product is
                // created, and the modifiers are hung on that compound item.
                var productCompound = session.AddOrderCompoundItem(
                       product,
                       orderStub,
                       guestStub,
                       dafaultSize);

                // On this path productItem is always null because the ternary above returned null,
                // so the modifiers are attached only through the compound item.
                FillOrderItemModifiers(item.AssignedModifier, session, orderStub, productItem, productCompound);
            }
        }

        /// <summary>
        /// A modifier from the request's top-level list is added as an ordinary product line of
        /// ModifierAmountInt, tied to no dish.
        /// </summary>
        static void CreateOrderItem(Modifier modifier, IEditSession session, IOrderStub orderStub, IOrderGuestItemStub guestStub)
        {
            // Поиск продукта по ID
            var product = PluginContext.Operations.TryGetProductById(modifier.ModifierId);

            if (product == null)
            {
                PluginContext.Log.Error($"Modifier with ID {modifier.ModifierId} not found.");
                return;
            }

            IProductSize dafaultSize = null;
            if (product.Scale != null)
            {
                dafaultSize = product.Scale.DefaultSize;
            }

            PluginContext.Log.Info($"Adding {product.Name} of count {modifier.ModifierAmountInt}");

            // Добавление элемента в заказ
            var productItem = session.AddOrderProductItem(
                modifier.ModifierAmountInt,
                product,
            orderStub,
                guestStub,
                dafaultSize);
        }

        /// <summary>
        /// A modifier whose product lookup fails is skipped here without a log entry; each found
        /// one is added under the compound item.
        /// </summary>
        static void FillOrderItemModifiers(List<Modifier> modifiers, IEditSession session, IOrderStub orderStub, IOrderProductItemStub productStub, INewOrderCompoundItemStub productCompoundStub)
        {
            foreach (var modifier in modifiers)
            {
                // Поиск продукта по ID
                var product = PluginContext.Operations.TryGetProductById(modifier.ModifierId);

                if (product != null)
                {
                    FillOrderItemModifier(modifier, session, orderStub, productCompoundStub);
                }
            }

        }

        /// <summary>
        /// The amount goes through Convert.ToInt32, and the modifier item is added under the given
        /// compound item, with null as the third argument.
        /// </summary>
        static void FillOrderItemModifier(Modifier modifier, IEditSession session, IOrderStub orderStub, INewOrderCompoundItemStub productStub)
        {
            // Поиск продукта по ID
            var product = PluginContext.Operations.TryGetProductById(modifier.ModifierId);

            if (product != null)
            {
                session.AddOrderModifierItem(
                  Convert.ToInt32(modifier.ModifierAmountInt),
                  product,
                  null,
                  orderStub,
                  productStub);
            }
            else
            {
                PluginContext.Log.Error($"Modifier with ID {modifier.ModifierId} not found.");
            }
        }
    }
}
