/*
 * Turns the OLAP rows of one order into an IntermediateData summary and prints that summary as a
 * guest bill. OlapResultToIntermediateData copies order-level values from the first row, adds up
 * VAT across all rows, and hands each row to ModifyOrder, which files it as a dish item or a
 * standalone modifier. PrintHistory builds print markup from the summary, looking up product
 * names, prices and discount type names through PluginContext.Operations. It sends the result to
 * the receipt printer, or shows a notification when no printer is found.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;
using LormeDor.Plugins.Front.JoinLeader.DTOs;
using LormeDor.Plugins.Front.JoinLeader.Properties;
using LormeDor.Plugins.Front.JoinLeader.WPFs.ViewOrderHistory.DTOs;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Print;

namespace LormeDor.Plugins.Front.JoinLeader
{

    public static class HistoryHelper
    {
        /// <summary>
        /// Maps OrderResult to IntermediateData
        /// This method assigns values to fields that do not change when applied to a single order
        /// </summary>
        public static IntermediateData OlapResultToIntermediateData(List<OrderResult> apiResponse)
        {
            // Set unique orderData
            var orderData = new IntermediateData
            {
                UniqOrderId = apiResponse[0].UniqOrderId,
                DeliveryCustomerPhone = apiResponse[0].DeliveryCustomerPhone,
                DeliveryCustomerName = apiResponse[0].DeliveryCustomerName,
                PrechequeTime = apiResponse[0].PrechequeTime,
                OrderNumber = apiResponse[0].OrderNum,
                DeliveryAdress = (string.IsNullOrEmpty(apiResponse[0].Address) ? apiResponse[0].Address : "Empty") == "" ? "Empty" : apiResponse[0].Address,
                Cashier = apiResponse[0].Cashier,
                CashRegisterName = apiResponse[0].CashRegisterName,
                DiscountSum = apiResponse[0].DiscountSum,
                DishDiscountSumInt = apiResponse[0].DishDiscountSumInt,
                IsDelivery = apiResponse[0].IsDelivery,
                OrderDiscounts = apiResponse[0].OrderDiscounts
            };


            // Occurs for each service in the order
            foreach (var product in apiResponse)
            {
                // The order-level fields above come from apiResponse[0] alone, so the list must
                // hold at least one row, and every row is taken to belong to that order. VAT, by
                // contrast, is summed over all rows.
                orderData.VATSum += product.VATSum;
                // order is passed by ref, and ModifyOrder fills its Items and Modifiers lists.
                HistoryHelper.ModifyOrder(product, ref orderData);
            }

            // DeliveryAdress becomes "Empty" when Address is "", stays null when Address is null,
            // and otherwise equals Address. For "", the inner test yields "", which equals "" and
            // so gives "Empty". For null, it yields null, which is not "", so the null Address is
            // kept.
            return orderData;
        }

        /// <summary>
        /// Adds a single OrderResult service to the IntermediateData instance.
        /// </summary>
        private static void ModifyOrder(OrderResult product, ref IntermediateData order)
        {
            // DishType is upper-cased first, so matching ignores case. Rows with any other
            // DishType, and modifiers whose SoldWithDish is set, match no case and are left out of
            // the summary. A null DishType throws on ToUpper and is rethrown.
            try
            {
                // Needed to process all possible types of services in the order
                switch (product.DishType.ToUpper())
                {
                    // Checks if there is a service of type DISH in this iteration, then maps it.
                    case "DISH":
                        // Lists are created on first use, so Items stays null for an order with no
                        // dish rows, and PrintHistory checks for that.
                        if (order.Items == null)
                        {
                            order.Items = new List<Item>();
                        }
                        
                        // Each DISH row becomes its own Item, so two rows with the same DishId are
                        // not merged.
                        order.Items.Add(new Item()
                        {
                            DishId = product.DishId,
                            DishName = product.DishName,
                            DishAmountInt = product.DishAmountInt,
                            DishSize = product.Size
                        });
                        break;


                    // Checks if there is a service of type MODIFIER not sold with a dish in this iteration, then maps it.
                    case "MODIFIER" when product.SoldWithDish == null:
                        if (order.Modifiers == null)
                        {
                            order.Modifiers = new List<Modifier>();
                        }

                        // The row's DishId is kept as ModifierId, and PrintHistory later looks it
                        // up as a product.
                        order.Modifiers.Add(new Modifier()
                        {
                            ModifierId = product.DishId,
                            ModifierName = product.DishName,
                            ModifierAmountInt = product.DishAmountInt,
                            ModifierSize = product.Size
                        });
                        break;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// Printing information about the order.
        /// </summary>
        /// <param name="orderInfo"></param>
        public static void PrintHistory(IntermediateData orderInfo)
        {
            try
            {
                // The printer is fetched first but only checked at the end, so the whole document
                // is built even when no printer exists.
                var chequePrinter = PluginContext.Operations.TryGetReceiptChequePrinter(false);

                // Root of the markup passed to Operations.Print. Each element added below becomes
                // one part of the bill, in the order added.
                var checkPrint = new XElement("doc");
                // The same line element is added several times. LINQ to XML adds a copy whenever
                // the element already has a parent, so each separator is its own node.
                var line = new XElement("line");

                checkPrint.Add(line);
                checkPrint.Add(new XElement("left", $"{Resources.CashRegister}: {orderInfo.CashRegisterName}"));
                checkPrint.Add(new XElement("center", Resources.GuestBill ?? ""));
                checkPrint.Add(new XElement("pair", new XAttribute("left", $"{Resources.Date}:"), new XAttribute("right", $"{orderInfo.PrechequeTime}")));
                checkPrint.Add(new XElement("pair", new XAttribute("left", $"{Resources.Cashier}: {orderInfo.Cashier}"),new XAttribute("right", $"{Resources.Order} {orderInfo.OrderNumber}")));
                checkPrint.Add(new XElement("left", $"{Resources.Customer}: "));
                checkPrint.Add(new XElement("left", orderInfo.DeliveryCustomerPhone ?? ""));
                checkPrint.Add(new XElement("left", orderInfo.DeliveryCustomerName ?? ""));
                checkPrint.Add(new XElement("left", $"{Resources.Address}: {orderInfo.DeliveryAdress}"));
                checkPrint.Add(line);
                checkPrint.Add(
                    new XElement("pair",
                        new XAttribute("left", $"{Resources.NameProduct} "),
                        new XAttribute("right", $"{Resources.QtyAmout ?? ""}")));

                checkPrint.Add(line);
                
                if (orderInfo.Items != null)
                {
                    foreach (var item in orderInfo.Items)
                    {
                        // Name and price come from the front's product catalog, not from the
                        // report. Items whose id is not found are skipped without a line.
                        var tmp = PluginContext.Operations.TryGetProductById(item.DishId);
                        if (tmp != null)
                        {
                            checkPrint.Add(
                                new XElement("pair",
                                    new XAttribute("left", $"{tmp.Name ?? ""}"),
                                    new XAttribute("right", $"{Convert.ToInt32(item.DishAmountInt)}   {tmp.Price}")));
                        }
                    }
                }


                if (orderInfo.Modifiers != null)
                {
                    foreach (var item in orderInfo.Modifiers)
                    {
                        // Modifiers print after all dishes and are looked up and skipped the same
                        // way.
                        var tmp = PluginContext.Operations.TryGetProductById(item.ModifierId);
                        if (tmp != null)
                        {
                            checkPrint.Add(
                                new XElement("pair",
                                    new XAttribute("left", $"{tmp.Name ?? ""}"),
                                    new XAttribute("right", $"{Convert.ToInt32(item.ModifierAmountInt)}   {tmp.Price}")));
                        }
                    }
                }


                // To be displayed only if the American locale is set
                if (CultureInfo.CurrentCulture.Name == "en-US")
                {
                    checkPrint.Add(
                    new XElement("pair",
                        new XAttribute("left", "Sales tax:"),
                        new XAttribute("right", $"{orderInfo.VATSum}")));
                }


                checkPrint.Add(line);

                // The full amount adds the discount back: with DishDiscountSumInt 90 and
                // DiscountSum 10, it prints 100.
                checkPrint.Add(new XElement("pair",
                        new XAttribute("left", $"{Resources.FullAmount}:"),
                        new XAttribute("right", $"{Convert.ToDecimal(orderInfo.DishDiscountSumInt + orderInfo.DiscountSum)}")
                    )
                );

                // The text of OrderDiscounts is treated as raw JSON, and empty text skips the
                // discount lines.
                if (string.IsNullOrEmpty(orderInfo.OrderDiscounts.ToString()) == false)
                {
                    var list = new List<Guid>();
                    //the data returned by API contains a list, or one GUID given as its plain text
                    if (!orderInfo.OrderDiscounts.ToString().TrimStart().StartsWith("["))
                    {
                        // Surrounding quotes are trimmed so that a single JSON string value parses
                        // as a Guid. A malformed value throws and ends printing through the catch
                        // below.
                        list.Add(Guid.Parse(orderInfo.OrderDiscounts.ToString().Trim('"')));
                    }
                    else
                    {
                        list.AddRange(JsonConvert.DeserializeObject<List<Guid>>(orderInfo.OrderDiscounts
                            .ToString()));
                    }

                    //output each discount name in the list
                    foreach (var value in list)
                    {
                        // Discount ids the front does not know are skipped without a line.
                        var tmp1 = PluginContext.Operations.TryGetDiscountTypeById(value);
                        if (tmp1 != null)
                        {
                            checkPrint.Add(new XElement("left",
                                $"{Resources.Discount}: {tmp1.Name}"));
                        }
                    }
                }

    

                // The total is the discounted sum alone, printed after the full amount and the
                // discount names.
                checkPrint.Add(new XElement("pair",
                        new XAttribute("left", $"{Resources.TotalSum}: "),
                        new XAttribute("right", $"{orderInfo.DishDiscountSumInt}")));

                checkPrint.Add(line);

                if (chequePrinter != null)
                {
                    PluginContext.Operations.Print(chequePrinter, checkPrint);
                    PluginContext.Log.Info("Cheque successfully printed!");
                }
                else
                {
                    PluginContext.Operations.AddNotificationMessage("Cheque printing error, printer not found",
                        "MashreqPayment plugin");
                    PluginContext.Log.Warn("Cheque printing error, printer not found");
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Error printing check for payment info: ", e);
                // After logging, the exception goes on to the caller, so nothing is printed when
                // building the bill fails.
                throw e;
            }
        }
    }
}
