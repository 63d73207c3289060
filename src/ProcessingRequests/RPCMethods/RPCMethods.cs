/*
 * Exposes restaurant data from the Resto Front API (`PluginContext.Operations`) as JSON-RPC
 * methods and pays orders on request. The data covers discount types, terminal status, tables,
 * halls, products, payment types, users and open orders, each mapped to plugin DTOs. Each RPC
 * method wraps its body in the same try/catch: `EntityAlreadyInUseException` becomes error -32001
 * where it is caught, and any other non-RPC exception is logged and rethrown as a
 * `JsonRpcException` with code -27000. `GetOrders` resolves its argument as an order id or else as
 * a table id, and builds item lists through `GetItems`. `PayOrder` chooses between a cached split
 * order, a single order and every open order on a table. Split parts are paid through
 * `PayManyOrders`, which spreads the requested payments and surcharges over the parts in
 * proportion to each part's sum.
 */
using AustinHarris.JsonRpc;
using LormeDor.Plugins.Front.JoinLeader.Classes;
using LormeDor.Plugins.Front.JoinLeader.DTOs;
using LormeDor.Plugins.Front.JoinLeader.Observers;
using LormeDor.Plugins.Front.JoinLeader.Properties;
using LormeDor.Plugins.Front.JoinLeader.ProcessingRequests.DTOs;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Resto.Front.Api.Data.Organization;

namespace LormeDor.Plugins.Front.JoinLeader.ProcessingRequests.RPCMethods
{
    /// <summary>
    /// RPC methods are the public members marked with `JsonRpcMethod`; the private helpers and
    /// `PayManyOrders` are called only from inside the class in the code shown.
    /// </summary>
    class RPCMethods : JsonRpcService
    {
        /// <summary>
        /// Получение типов скидок
        /// </summary>
        [JsonRpcMethod("")]
        public object GetDiscountTypes()
        {
            try
            {
                // Only discount types that are active and allow a flexible sum are returned, each
                // reduced to id and name. The `Where`/`Select` query is deferred, so it is
                // evaluated when the result is enumerated, not inside this method.
                return PluginContext.Operations.GetDiscountTypes()
                 .Where(w => w.IsActive && w.DiscountByFlexibleSum)
                 .Select(s => new DiscountType(s.Id, s.Name));
            }
            catch (EntityAlreadyInUseException)
            {
                // This exception is turned into a fixed-text error with code -32001 and is not
                // logged, unlike the other two cases.
                throw new JsonRpcException(-32001, "Entity already in use exception", null);
            }
            catch (JsonRpcException ex)
            {
                PluginContext.Log.Error($"Error in GetOrder method {ex}");
                // An RPC exception raised inside the body already carries a client-facing code, so
                // it is logged and passed on rather than wrapped again.
                throw ex;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error in GetOrder method {ex}");
                // Any other failure reaches the client as code -27000, with the full exception
                // text (including stack trace) embedded in the message.
                throw new JsonRpcException(-27000, $"Error in GetOrder method {ex}", null);
            }
        }

        /// <summary>
        /// Получение статуса открытия кафе-смен
        /// </summary>
        [JsonRpcMethod("")]
        public object GetTerminalStatus()
        {
            try
            {
                // `IsCafeSessionOpen` is true as soon as at least one cafe session is not closed,
                // because it negates `IsAllCafeSessionsClosed`.
                return new TerminalStatus
                {
                    IsCafeSessionOpen = !PluginContext.Operations.IsAllCafeSessionsClosed(),
                    IsMain = PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal,
                };
            }
            catch (EntityAlreadyInUseException)
            {
                throw new JsonRpcException(-32001, "Entity already in use exception", null);
            }
            catch (JsonRpcException ex)
            {
                PluginContext.Log.Error($"Error in GetOrder method {ex}");
                throw ex;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error in GetOrder method {ex}");
                throw new JsonRpcException(-27000, $"Error in GetOrder method {ex}", null);
            }
        }

        /// <summary>
        /// Получение активных столов
        /// </summary>
        [JsonRpcMethod("")]
        public List<TableStatusInfo> GetActiveTables()
        {
            try
            {
                // `Status < OrderStatus.Closed` relies on the enum order: every status declared
                // before `Closed` counts as open. Banquet orders are left out.
                List<IOrder> orders = PluginContext.Operations.GetOrders(false, false)
                    .Where(o => o.Status < OrderStatus.Closed && !o.IsBanquetOrder).ToList();

                List<TableStatusInfo> activeTables = new List<TableStatusInfo>();
                // One entry is produced per table per order, so an order on tables 3 and 4 yields
                // two entries with the same open time. A table shared by two open orders appears
                // twice. The status is always "busy", and `openTime` uses the default
                // `DateTime.ToString` format of the host culture.
                foreach (IOrder order in orders)
                {
                    foreach (var table in order.Tables)
                    {
                        activeTables.Add(new TableStatusInfo
                        {
                            guid = table.Id.ToString(),
                            openTime = order.OpenTime.ToString(),
                            table = table.Number.ToString(),
                            status = "busy"
                        });
                    }
                }


                return activeTables;
            }
            catch (JsonRpcException ex)
            {
                PluginContext.Log.Error($"Error in GetActiveTables method {ex}");
                throw ex;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error in GetActiveTables method {ex}");
                throw new JsonRpcException(-27000, $"Error in GetActiveTables method {ex}", null);
            }
        }

        /// <summary>
        /// Получение списка продуктов
        /// </summary>
        [JsonRpcMethod("")]
        public List<Products> GetAllProducts()
        {
            try
            {
                List<Products> products = new List<Products>();

                // Every product the API returns is listed, without filtering by type or deletion
                // state. The price is sent as text.
                foreach (var product in PluginContext.Operations.GetAllProducts())
                {
                    // `Category.Name` is read without a null check, so a product without a
                    // category makes the whole call fail with the -27000 error.
                    products.Add(new Products
                    {
                        guid = product.Id.ToString(),
                        name = product.Name,
                        type = product.Type.ToString(),
                        measuringUnitName = product.MeasuringUnitName,
                        price = product.Price.ToString(),
                        category = product.Category.Name,
                        foodValueCaloricity = product.FoodValueCaloricity,
                        foodValueCarbohydrate = product.FoodValueCarbohydrate,
                        foodValueProtein = product.FoodValueProtein,
                        foodValueFat = product.FoodValueFat,
                        descriptionForeign = product.DescriptionForeign,
                        foreignName = product.ForeignName,
                        description = product.Description
                    });
                }

                return products;
            }
            catch (JsonRpcException ex)
            {
                PluginContext.Log.Error($"Error in GetAllProducts method {ex}");
                throw ex;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error in GetAllProducts method {ex}");
                throw new JsonRpcException(-27000, $"Error in GetAllProducts method {ex}", null);
            }
        }

        /// <summary>
        /// Получение списка залов
        /// </summary>
        [JsonRpcMethod("")]
        public List<Halls> GetHalls()
        {
            try
            {
                List<Halls> halls = new List<Halls>();
                // The same restaurant section can be reached through several terminal groups.
                foreach (var terminalsGroup in PluginContext.Operations.GetTerminalsGroups())
                {
                    foreach (var section in PluginContext.Operations.GetTerminalsGroupRestaurantSections(terminalsGroup))
                    {
                        var hall = new Halls { guid = section.Id.ToString(), name = section.Name };
                        // The `Contains` check skips a hall equal to one already listed, as judged
                        // by the equality that `Halls` defines.
                        if (!halls.Contains(hall))
                        {
                            halls.Add(hall);
                        }
                    }
                }

                return halls;
            }
            catch (JsonRpcException ex)
            {
                PluginContext.Log.Error($"Error in GetHalls method {ex}");
                throw ex;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error in GetHalls method {ex}");
                throw new JsonRpcException(-27000, $"Error in GetHalls method {ex}", null);
            }
        }

        /// <summary>
        /// Получение списка форм оплаты
        /// </summary>
        [JsonRpcMethod("")]
        public object GetPayments()
        {
            try
            {
                List<Payment> payment = new List<Payment>();

                // Payment kinds are sent as their enum names, for example the text form of
                // `paymentType.Kind`.
                foreach (var paymentType in PluginContext.Operations.GetPaymentTypes())
                {
                    payment.Add(new Payment
                    {
                        paymentTypeId = paymentType.Id.ToString(),
                        name = paymentType.Name,
                        paymentTypeKind = paymentType.Kind.ToString()
                    });
                }

                return payment;
            }
            catch (JsonRpcException ex)
            {
                PluginContext.Log.Error($"Error in GetPayments method {ex}");
                throw ex;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error in GetPayments method {ex}");
                throw new JsonRpcException(-27000, $"Error in GetPayments method {ex}", null);
            }
        }

        /// <summary>
        /// Получение QR-кода
        /// </summary>
        [JsonRpcMethod("")]
        public static BillCheque GetQr(Guid? tableId, string organizationId)
        {
            try
            {
                // The link is built as settings URL / organization / table. With a null `tableId`,
                // interpolation gives an empty last segment, so settings value Q and organization
                // A produce "Q/A/".
                string url = $"{AppSettings.Default.QrUrl}/{organizationId}/{tableId}";
                XElement docElement = new XElement("doc");
                // `MakeQr` returns the XML elements for the code, which are wrapped in a "doc"
                // root. That root is placed in `AfterFooter`, so the code prints below the footer
                // of the bill cheque.
                XElement[] codeInfo = PrintingObserver.MakeQr(url);
                BillCheque chequeDocument = new BillCheque();
                docElement.Add(codeInfo);
                chequeDocument.AfterFooter = docElement;

                return chequeDocument;
            }
            catch (JsonRpcException ex)
            {
                PluginContext.Log.Error($"Error in GetQr method {ex}");
                throw ex;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error in GetQr method {ex}");
                throw new JsonRpcException(-27000, $"Error in GetQr method {ex}", null);
            }
        }

        /// <summary>
        /// Получение столиков
        /// </summary>
        [JsonRpcMethod("")]
        public Tables[] GetTables()
        {
            try
            {
                List<Tables> outputTables = new List<Tables>();

                // Tables are collected section by section across all terminal groups. Each
                // `hallGuid` is the section id, so it matches the `guid` values returned by
                // `GetHalls`.
                foreach (var terminalsGroup in PluginContext.Operations.GetTerminalsGroups())
                {
                    foreach (var section in PluginContext.Operations.GetTerminalsGroupRestaurantSections(terminalsGroup))
                    {
                        foreach (var table in section.Tables)
                        {
                            var outTables = new Tables
                            {
                                guid = table.Id.ToString(), name = table.Number.ToString(),
                                hallGuid = section.Id.ToString()
                            };
                            // As in `GetHalls`, duplicates are dropped only according to the
                            // equality defined by `Tables`.
                            if (!outputTables.Contains(outTables))
                            {
                                outputTables.Add(outTables);
                            }
                        }
                    }
                }

                return outputTables.ToArray();
            }
            catch (JsonRpcException ex)
            {
                PluginContext.Log.Error($"Error in GetTables method {ex}");
                throw ex;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error in GetTables method {ex}");
                throw new JsonRpcException(-27000, $"Error in GetTables method {ex}", null);
            }
        }

        /// <summary>
        /// Получение списка пользователей
        /// </summary>
        [JsonRpcMethod("")]
        public List<Users> GetUsers()
        {
            try
            {
                List<Users> users = new List<Users>();

                // All users known to the API are listed with id and name only, with no filtering.
                foreach (var user in PluginContext.Operations.GetUsers())
                {
                    users.Add(new Users {guid = user.Id.ToString(), name = user.Name});
                }

                return users;
            }
            catch (JsonRpcException ex)
            {
                PluginContext.Log.Error($"Error in GetUsers method {ex}");
                throw ex;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error in GetUsers method {ex}");
                throw new JsonRpcException(-27000, $"Error in GetPayments method {ex}", null);
            }
        }

        /// <summary>
        /// Получение заказов
        /// </summary>
        [JsonRpcMethod("")]
        public object GetOrders(string tableOrOrder)
        {
            try
            {
                OrdersResponce response = new OrdersResponce();
                // `Guid.Parse` throws on text that is not a GUID, which ends in the -27000 error.
                // The same text is first tried as an order id.
                IOrder order = PluginContext.Operations.TryGetOrderById(Guid.Parse(tableOrOrder));

                // An order found by id is returned alone if it is in any status before `Closed`.
                // An unknown id, or the id of a closed order, falls through to the table search
                // below.
                if (order != null && order.Status < OrderStatus.Closed)
                {
                    List<DTOs.Table> tables = new List<DTOs.Table>();
                    foreach (var table in order.Tables)
                    {
                        tables.Add(new DTOs.Table(table.Id, table.Number));
                    }

                    List<ProductInOrder> items = GetItems(order);

                    List<PaymentInOrder> payments = new List<PaymentInOrder>();
                    foreach (var orderPaymentItem in order.Payments)
                    {
                        PaymentType paymentType = new PaymentType(orderPaymentItem.Type.Id, orderPaymentItem.Type.Name);
                        payments.Add(new PaymentInOrder(orderPaymentItem.Sum, paymentType));
                    }

                    // When the order has no waiter, the null-conditional chain gives `Guid.Empty`
                    // and null name, phone and code instead of throwing.
                    Waiter waiter = new Waiter(
                        order?.Waiter?.Id ?? Guid.Empty,
                        order?.Waiter?.Name,
                        order?.Waiter?.CellPhone,
                        order?.Waiter?.Code);

                    Order orderDto = new Order
                    {
                        Id = order?.Id ?? Guid.Empty,
                        Waiter = waiter,
                        ResultSum = order?.ResultSum ?? decimal.Zero,
                        Tables = tables,
                        OpenTime = order?.OpenTime,
                        Number = order?.Number ?? 0,
                        OrderType = order?.OrderType?.Name,
                        Payments = payments,
                        Items = items,
                    };
                    response.Orders.Add(orderDto);
                }
                else
                {
                    // The table branch is stricter than the order branch: only New or Bill orders
                    // that have a waiter and either no order type or a dine-in type qualify.
                    // `Guid.Parse(tableOrOrder)` is evaluated again for every table of every
                    // candidate order.
                    var tableOrders = PluginContext.Operations.GetOrders(false, false)
                        .Where(o => o.Status == OrderStatus.New || o.Status == OrderStatus.Bill)
                        .Where(o => o.Tables.Any(a => a.Id == Guid.Parse(tableOrOrder))) //ищется стол, заказ из которого нужно оплатить
                        .Where(o => o.Waiter != null)
                        .Where(o => o.OrderType == null || o.OrderType.OrderServiceType == Resto.Front.Api.Data.Organization.OrderServiceTypes.DINE_IN)
                        .ToList(); //Есои найден сразу несколько счетов пакетом, значит, выполняется запрос для одного из двух разделенных. необходимо проверить есть ли совпадения, и если есть, нужно вывести их в ответ.

                    // When nothing matches, `response.Orders` stays empty and the empty-array
                    // result below is used.
                    if (tableOrders.Any()) // формирование ответа
                    {
                        foreach (var tableOrder in tableOrders)
                        {
                            List<DTOs.Table> tables = new List<DTOs.Table>();
                            foreach (var table in tableOrder.Tables)
                            {
                                tables.Add(new DTOs.Table(table.Id, table.Number));
                            }

                            List<ProductInOrder> items = GetItems(tableOrder);

                            List<PaymentInOrder> payments = new List<PaymentInOrder>();
                            foreach (var orderPaymentItem in tableOrder.Payments)
                            {
                                PaymentType paymentType =
                                    new PaymentType(orderPaymentItem.Type.Id, orderPaymentItem.Type.Name);
                                payments.Add(new PaymentInOrder(orderPaymentItem.Sum, paymentType));
                            }

                            Waiter waiter = new Waiter(
                                tableOrder?.Waiter?.Id ?? Guid.Empty,
                                tableOrder?.Waiter?.Name,
                                tableOrder?.Waiter?.CellPhone,
                                tableOrder?.Waiter?.Code);

                            Order orderDto = new Order
                            {
                                Id = tableOrder?.Id ?? Guid.Empty,
                                Waiter = waiter,
                                ResultSum = tableOrder?.ResultSum ?? decimal.Zero,
                                Tables = tables,
                                OpenTime = tableOrder?.OpenTime,
                                Number = tableOrder?.Number ?? 0,
                                OrderType = tableOrder?.OrderType?.Name,
                                Payments = payments,
                                Items = items,
                            };
                            response.Orders.Add(orderDto);
                        }
                    }
                }

                if (response.Orders.Count > 0)
                {
                    // Serializing and then parsing again turns the response into a plain JSON
                    // token tree. `ReferenceLoopHandling.Ignore` drops self-referencing members
                    // instead of failing, and the indentation has no effect once the text is
                    // parsed back.
                    return JsonConvert.DeserializeObject(JsonConvert.SerializeObject(response,
                        Formatting.Indented,
                        new JsonSerializerSettings {ReferenceLoopHandling = ReferenceLoopHandling.Ignore}));
                }
                else
                {
                    // With no orders the client receives an empty JSON array rather than an object
                    // with an empty `Orders` list.
                    return new string[] { };
                }
            }
            catch (EntityAlreadyInUseException)
            {
                throw new JsonRpcException(-32001, "Entity already in use exception", null);
            }
            catch (JsonRpcException ex)
            {
                PluginContext.Log.Error($"Error in GetOrder method {ex}");
                // Plain `throw` keeps the original stack trace of the RPC exception.
                throw;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error in GetOrder method {ex}");
                throw new JsonRpcException(-27000, $"Error in GetOrder method {ex}", null);
            }
        }

        /// <summary>
        /// Builds one `ProductInOrder` per root item of the order. Product items fill the product
        /// and assigned modifiers, and compound items fill the primary component and common
        /// modifiers. Any other item kind yields an entry with null product and component, zero
        /// amount and sums, empty lists and a null kitchen.
        /// </summary>
        private List<ProductInOrder> GetItems(IOrder order)
        {
            List<ProductInOrder> output = new List<ProductInOrder>();
            foreach (IOrderRootItem orderRootItem in order.Items)
            {
                // At most one of the two casts succeeds for an item, and the product case is
                // checked first.
                var productOrderItem = orderRootItem as IOrderProductItem;
                var compoundOrderItem = orderRootItem as IOrderCompoundItem;

                ProductAsItem productAsItem = null;
                PrimaryComponent primaryComponent = null;
                var amount = default(decimal);
                List<AssignedModifier> items = new List<AssignedModifier>();
                List<CommonModifier> commonModifiers = new List<CommonModifier>();
                var resultSum = decimal.Zero;
                var price = decimal.Zero;
                Kitchen kitchen = null;

                if (productOrderItem != null)
                {
                    PluginContext.Log.Info($"product item: ");
                    PluginContext.Log.Info($"Id: {productOrderItem.Id}, product.product.Name: {productOrderItem.Product.Name}, product.ResultSum: {productOrderItem.ResultSum}");

                    PluginContext.Log.Info($"AssignedModifiers count {productOrderItem.AssignedModifiers.Count}");
                    foreach (var m in productOrderItem.AssignedModifiers)
                    {
                        PluginContext.Log.Info($"A.M. id: {m.Id}, m.Product.Name {m.Product.Name}");
                    }

                    // A missing product gives `Guid.Empty` and a null name rather than an
                    // exception in the DTO.
                    productAsItem = new ProductAsItem(productOrderItem?.Product?.Id ?? Guid.Empty, productOrderItem?.Product?.Name);
                    amount = productOrderItem.Amount;
                    foreach (var assignedModifier in productOrderItem.AssignedModifiers)
                    {
                        var product = new ProductAsItem(assignedModifier?.Product?.Id ?? Guid.Empty,
                            assignedModifier?.Product?.Name);
                        // Each assigned modifier keeps its own deleted flag, price and result sum,
                        // so deleted modifiers are still listed and marked.
                        AssignedModifier assignedModifierDto = new AssignedModifier
                        {
                            Id = assignedModifier?.Id ?? Guid.Empty,
                            Product = product,
                            ResultSum = assignedModifier?.ResultSum ?? decimal.Zero,
                            Price = assignedModifier?.Price ?? decimal.Zero,
                            Deleted = assignedModifier?.Deleted ?? default(bool),
                        };
                        items.Add(assignedModifierDto);
                    }
                    // For a plain product item, both sums are taken from the item itself.
                    resultSum = productOrderItem.ResultSum;
                    price = productOrderItem.Price;

                    try
                    {
                        // Kitchen lookup is a two-step join over plugin-wide caches: product id to
                        // cooking place type id, then that id to the place type. If the product
                        // has no entry, `itemCookingPlace` is null and reading `PlaceType` throws
                        // inside the second lambda, unless that list is empty.
                        var itemCookingPlace = JoinLeaderPlugin.ProductCookingPlaceTypes.Items
                            .FirstOrDefault(x => x.Id == productOrderItem.Product.Id);
                        var productCookingPlaceType = JoinLeaderPlugin.CookingPlaceTypes.Items
                        .FirstOrDefault(x => x.Id == itemCookingPlace.PlaceType);

                        // An unmatched place type gives `Guid.Empty` with an empty name, the same
                        // result the catch below produces.
                        kitchen = new Kitchen(productCookingPlaceType?.Id ?? Guid.Empty, productCookingPlaceType?.Name != null ? productCookingPlaceType.Name : string.Empty);
                    }
                    catch (Exception)
                    {
                        // Any failure in the lookup is swallowed so a missing kitchen never aborts
                        // the order listing.
                        kitchen = new Kitchen(Guid.Empty, string.Empty);
                    }
                }
                else if (compoundOrderItem != null)
                {
                    PluginContext.Log.Info($"compound item: ");
                    PluginContext.Log.Info($"Id: {compoundOrderItem.Id}, compoundItem.CommonModifiers.Count: {compoundOrderItem.CommonModifiers.Count}, compoundItem.PrimaryComponent.Product.Name: {compoundOrderItem.PrimaryComponent.Product.Name}");

                    PluginContext.Log.Info($"CommonModifiers count {compoundOrderItem.CommonModifiers.Count}");
                    foreach (var m in compoundOrderItem.CommonModifiers)
                    {
                        PluginContext.Log.Info($"M. id: {m.Id}, m.Product.Name: {m.Product.Name}");
                    }

                    // Every part of the primary component is read null-safely, so a missing
                    // component maps to empty ids and zero sums.
                    var primaryComponentId = compoundOrderItem?.PrimaryComponent?.Id ?? Guid.Empty;

                    primaryComponent = new PrimaryComponent(
                        primaryComponentId,
                        new ProductAsItem(compoundOrderItem?.PrimaryComponent?.Product?.Id ?? Guid.Empty, compoundOrderItem?.PrimaryComponent?.Product?.Name),
                        compoundOrderItem?.PrimaryComponent?.ResultSum ?? decimal.Zero,
                        compoundOrderItem?.PrimaryComponent?.Price ?? decimal.Zero);

                    amount = compoundOrderItem.Amount;
                    foreach (var commonModifier in compoundOrderItem.CommonModifiers)
                    {
                        var product = new ProductAsItem(commonModifier?.Product?.Id ?? Guid.Empty, commonModifier?.Product?.Name);

                        // Common modifiers carry only id, product and price. No result sum or
                        // deleted flag is copied for them.
                        var commonModifierDto = new CommonModifier(
                            commonModifier?.Id ?? Guid.Empty,
                            product,
                            commonModifier?.Price ?? decimal.Zero);
                        commonModifiers.Add(commonModifierDto);
                    }
                    // For a compound item, the sums come from the primary component alone, not the
                    // whole compound. The common modifier prices are reported separately in their
                    // own list.
                    resultSum = compoundOrderItem.PrimaryComponent.ResultSum;
                    price = compoundOrderItem.PrimaryComponent.Price;

                    try
                    {
                        // Same two-step kitchen lookup as for product items, keyed by the primary
                        // component's product.
                        var itemCookingPlace = JoinLeaderPlugin.ProductCookingPlaceTypes.Items
                            .FirstOrDefault(x => x.Id == compoundOrderItem.PrimaryComponent.Product.Id);
                        var productCookingPlaceType = JoinLeaderPlugin.CookingPlaceTypes.Items
                            .FirstOrDefault(x => x.Id == itemCookingPlace.PlaceType);

                        kitchen = new Kitchen(productCookingPlaceType?.Id ?? Guid.Empty, productCookingPlaceType?.Name != null ? productCookingPlaceType.Name : string.Empty);
                    }
                    catch (Exception)
                    {
                        kitchen = new Kitchen(Guid.Empty, string.Empty);
                    }
                }

                // The deleted flag comes from the root item, so deleted lines are returned too and
                // marked as deleted.
                ProductInOrder productInOrder = new ProductInOrder(
                    orderRootItem?.Deleted ?? default(bool),
                    productAsItem,
                    primaryComponent,
                    amount,
                    items,
                    commonModifiers,
                    resultSum,
                    price,
                    kitchen
                );
                output.Add(productInOrder);
            }

            return output;
        }

        /// <summary>
        /// Оплата счетов
        /// </summary>
        [JsonRpcMethod("")]
        public object PayOrder(Guid tableOrOrder, List<PaymentItem> payments, List<Surcharge> surcharges = null)
        {
            try
            {
                bool isOk = false;
                // One set of credentials, obtained once by PIN authentication, is used for every
                // split and payment made in this call.
                var credentials = PluginContext.Operations.AuthenticateByPin("<PIN>");
                // The id is first checked against the plugin's cache of already split orders,
                // keyed by the original order id.
                if (JoinLeaderPlugin.SplittedOrders.Contains(tableOrOrder))
                {
                    var splittedOrder = JoinLeaderPlugin.SplittedOrders.GetById(tableOrOrder);
                    var originalOrder = splittedOrder.OriginalOrder;
                    var removedOrders = new List<IOrder>();
                    foreach (var splittedOrderInfo in splittedOrder.SplittedOrdersInfos)
                    {
                        // The recorded parts are loaded by id. A part the API no longer returns is
                        // added as null.
                        removedOrders.Add(PluginContext.Operations.TryGetOrderById(splittedOrderInfo.SplittedOrderId));
                    }

                    // The cache entry is removed only when every part reports success, so a partly
                    // failed payment can be retried through the same id. `All` over an empty list
                    // is true, so a split with no recorded parts counts as paid.
                    if (PayManyOrders(originalOrder, payments, surcharges, credentials, removedOrders).All(paid => paid))
                    {
                        JoinLeaderPlugin.SplittedOrders.Delete(originalOrder.Id);
                        return new {res = true};
                    }
                    else
                    {
                        return new {res = false};
                    }
                }
                else
                {
                    IOrder orderById = PluginContext.Operations.TryGetOrderById(tableOrOrder);

                    #region Разделение заказа

                    if (orderById != null)
                    {
                        // The API decides whether the order must be split between cash registers
                        // before it can be paid. Only the `NeedToSplitBetweenCashRegisters` result
                        // triggers a split.
                        if (PluginContext.Operations.NeedToSplitOrderBeforePayment(orderById)
                            .CheckSplitRequiredResult == CheckSplitRequiredResult.NeedToSplitBetweenCashRegisters)
                        {
                            PluginContext.Log.Info($"Trying to split");
                            isOk = SplitAndPayOrder(orderById, payments, surcharges, credentials);

                            return new {res = isOk};
                        }

                        PluginContext.Log.Info($"Trying without split");
                        isOk = Helpers.PayOrder(orderById.Id, credentials, payments, surcharges);

                        return new {res = isOk};
                    }

                    // When the id is neither a cached split nor an order, it is treated as a table
                    // id, and every open non-banquet order on that table is paid.
                    List<IOrder> orders = PluginContext.Operations.GetOrders(false, false)
                        .Where(o => o.Status < OrderStatus.Closed && !o.IsBanquetOrder).ToList();
                    // Every open order on the table must be paid for the table to count as paid.
                    var paid = new List<bool>();

                    foreach (var order in orders)
                    {
                        if (order.Tables.FirstOrDefault(table => table.Id == tableOrOrder) != null)
                        {
                            // Each order on the table is checked for splitting on its own. The
                            // same payments and surcharges lists are passed to every one of them.
                            if (PluginContext.Operations.NeedToSplitOrderBeforePayment(order)
                                .CheckSplitRequiredResult == CheckSplitRequiredResult.NeedToSplitBetweenCashRegisters)
                            {
                                PluginContext.Log.Info($"Trying to split");
                                paid.Add(SplitAndPayOrder(
                                    order, payments, surcharges,
                                    credentials));
                            }
                            else
                            {
                                PluginContext.Log.Info($"Trying without split");
                                paid.Add(Helpers.PayOrder(order.Id, credentials, payments, surcharges));
                            }
                        }
                    }
                    // `paid.Count > 0` is required because `All` over an empty list is true.
                    // Without it, a table with no open orders would report success.
                    isOk = paid.Count > 0 && paid.All(p => p);

                    if (isOk)
                    {
                        return new {res = isOk};
                    }
                    else
                    {
                        return new {res = false};
                    }

                    #endregion
                }
            }
            catch (JsonRpcException ex)
            {
                PluginContext.Log.Error($"Error in PayOrder method {ex}");
                throw;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error in PayOrder method {ex}");
                throw new JsonRpcException(-27000, $"Error in PayOrder method {ex}", null);
            }
        }

        /// <summary>
        /// Splits the order between cash registers, then pays all resulting parts with the
        /// requested totals shared out by `PayManyOrders`. Returns true only if every part was
        /// paid.
        /// </summary>
        private bool SplitAndPayOrder(IOrder orderById, List<PaymentItem> payments, List<Surcharge> surcharges,
            ICredentials credentials)
        {
            PluginContext.Log.Info(
                $"Trying to split order {orderById.Number}, FullSum: {orderById.ResultSum}, ResultSum: {orderById.ResultSum}");
            var splitOrders = PluginContext.Operations.SplitOrderBetweenCashRegisters(credentials, orderById);
            // Waits, polling once a second, while the payments observer reports that it is adding
            // to its cache. The loop has no time limit, so the method continues only after the
            // flag clears.
            while (PaymentsOrdersObserver.AddingToCache)
            {
                Thread.Sleep(1000);
            }
            // The unsplit order is wrapped as `OriginalOrder`, and its result sum becomes the base
            // for every share computed below.
            OriginalOrder originalOrder = new OriginalOrder(orderById);
            bool isOk = PayManyOrders(originalOrder, payments, surcharges, credentials, splitOrders)
                .All(r => r);
            return isOk;
        }

        /// <summary>
        /// Pays each given order with a slice of the requested payments and surcharges,
        /// proportional to that order's result sum. Returns one success flag per order, in input
        /// order.
        /// </summary>
        public List<bool> PayManyOrders(OriginalOrder originalOrder, List<PaymentItem> payments,
            List<Surcharge> surcharges,
            ICredentials credentials, IReadOnlyList<IOrder> orders)
        {
            List<bool> output = new List<bool>();

            // Keyed by the payment item itself, so two payments of the same type keep their own shares.
            Dictionary<PaymentItem, decimal> paymentShares = new Dictionary<PaymentItem, decimal>();
            // Without surcharges the tip total is zero, and shares are based on the order sum
            // alone.
            var tipSum = surcharges != null ? surcharges.Sum(x => x.Sum) : decimal.Zero;
            foreach (var payment in payments)
            {
                // Each payment's share is its sum over the original total plus tips. For example,
                // an original order of 1000 with tips of 100, paid 660 by card and 440 in cash,
                // gives shares 0.6 and 0.4. Passing the same `PaymentItem` instance twice makes
                // `Add` throw, and a zero denominator throws a divide-by-zero error.
                paymentShares.Add(payment,
                    payment.Sum / (originalOrder.ResultSum + tipSum));
                PluginContext.Log.Info(
                    $"Type: {payment.Kind}, percent: {payment.Sum / (originalOrder.ResultSum + tipSum)}");
            }

            foreach (var order in orders)
            {
                PluginContext.Log.Info($"==========PayOrder==========");
                List<Surcharge> surchargesNew = new List<Surcharge>();
                PluginContext.Log.Info(
                    $"Order info - Number: {order.Number} ResultSum: {order.ResultSum} FullSum: {order.FullSum}");

                if (surcharges != null)
                {
                    // Each surcharge is scaled by the part's share of the original sum, excluding
                    // tips: a 100 tip with an original of 1000 and a part of 300 gives 30. It is
                    // rounded to whole units when `IsUsedRounding` is set, otherwise to two
                    // decimals, with midpoints away from zero.
                    foreach (var surcharge in surcharges)
                    {
                        decimal resSurchargeSum = default(decimal);
                        if (AppSettings.Default.IsUsedRounding)
                        {
                            resSurchargeSum = Math.Round(surcharge.Sum / originalOrder.ResultSum * order.ResultSum,
                                0, MidpointRounding.AwayFromZero);
                        }
                        else
                        {
                            resSurchargeSum = Math.Round(surcharge.Sum / originalOrder.ResultSum * order.ResultSum,
                                2, MidpointRounding.AwayFromZero);
                        }

                        // The surcharges assigned to this order are capped at the overall
                        // surcharge total; a surcharge that would cross the cap gets only the
                        // remainder.
                        var sum = surchargesNew.Sum(x => x.Sum) + resSurchargeSum > surcharges.Sum(x => x.Sum)
                            ? surcharges.Sum(x => x.Sum) - surchargesNew.Sum(x => x.Sum)
                            : resSurchargeSum;
                        surchargesNew.Add(new Surcharge
                        {
                            SurchargesTypeId = surcharge.SurchargesTypeId,
                            Sum = sum,
                        });
                    }
                }

                List<PaymentItem> paymentItems = new List<PaymentItem>();
                foreach (var payment in payments)
                {
                    var resPaymentSum = default(decimal);
                    var itemSum = default(decimal);

                    if (surchargesNew != null)
                    {
                        if (AppSettings.Default.IsUsedRounding)
                        {
                            // The target for this order is its result sum plus its surcharges. In
                            // the example, a part of 300 with a 30 tip has a target of 330, so the
                            // card gets 0.6 × 330 = 198 and cash gets 0.4 × 330 = 132.
                            resPaymentSum = Math.Round(
                                paymentShares[payment] *
                                (order.ResultSum + surchargesNew.Sum(x => x.Sum)), 0, MidpointRounding.AwayFromZero);
                        }
                        else
                        {
                            resPaymentSum = Math.Round(
                                paymentShares[payment] *
                                (order.ResultSum + surchargesNew.Sum(x => x.Sum)), 2, MidpointRounding.AwayFromZero);
                        }

                        // Rounding can push the running total over the target. With whole-unit
                        // rounding, two 0.5 shares of 3 round to 2 each, and this cap cuts the
                        // second one down to 1, so the payments never exceed what the order can
                        // take.
                        if (paymentItems.Sum(x => x.Sum) + resPaymentSum >
                            order.ResultSum + surchargesNew.Sum(x => x.Sum))
                        {
                            itemSum = order.ResultSum + surchargesNew.Sum(x => x.Sum) -
                                      paymentItems.Sum(x => x.Sum);
                        }
                        else
                        {
                            itemSum = resPaymentSum;
                        }
                    }
                    else
                    {
                        if (AppSettings.Default.IsUsedRounding)
                        {
                            resPaymentSum = Math.Round(paymentShares[payment] * order.ResultSum,
                                0, MidpointRounding.AwayFromZero);
                        }
                        else
                        {
                            resPaymentSum = Math.Round(paymentShares[payment] * order.ResultSum,
                                2, MidpointRounding.AwayFromZero);
                        }

                        if (paymentItems.Sum(x => x.Sum) + resPaymentSum > order.ResultSum)
                        {
                            itemSum = order.ResultSum - paymentItems.Sum(x => x.Sum);
                        }
                        else
                        {
                            itemSum = resPaymentSum;
                        }
                    }

                    // Only the payment type id, kind and the recomputed sum are carried into the
                    // per-order payment item.
                    paymentItems.Add(new PaymentItem
                    {
                        Guid = payment.Guid,
                        Kind = payment.Kind,
                        Sum = itemSum,
                    });
                    PluginContext.Log.Info(
                        $"Payment info - Type: {payment.Kind} Sum: {itemSum}");
                }
                // Prepayments already on the order are logged for comparison but are not
                // subtracted from the amounts computed above.
                PluginContext.Log.Info(
                    $"Order ResultSum: {order.ResultSum}  Surcharges: {surchargesNew.Sum(x => x.Sum)} Payments: {paymentItems.Sum(x => x.Sum)} PrePayments: {order.Payments.Where(x => x.IsPrepay).Sum(x => x.Sum)}");
                // Each order is paid independently. A failed order is recorded as false, and the
                // loop still goes on to the remaining orders.
                output.Add(Helpers.PayOrder(order.Id, credentials, paymentItems, surchargesNew));
                PluginContext.Log.Info($"============================");
            }

            return output;
        }

        /// <summary>
        /// Метод нужен для проверки подключения
        /// </summary>
        [JsonRpcMethod("")]
        public bool Ping(string message)
        {
            try
            {
                // Returns true only when the message contains "testConnection" as a case-sensitive
                // substring, so any longer text around it is accepted. Null or other text returns
                // false.
                if (message != null)
                {
                    if (message.Contains("testConnection"))
                    {
                        return true;
                    }
                    else
                    {
                        PluginContext.Log.Error("PongMethode - message incorrect");
                        return false;
                    }
                }
                else
                {
                    PluginContext.Log.Error("PongMethode - Empty message");
                    return false;
                }
            }
            catch (Exception e)
            {
                // Any exception is logged and reported as false, so this method never raises an
                // RPC error.
                PluginContext.Log.Error($"Ошибка PongMethode{e}");
                return false;
            }
        }
    }
}
