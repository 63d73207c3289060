/*
 * Sets up a loyalty and bonus-payment plugin for the front terminal. The constructor runs setup
 * once: it registers a payment system, adds menu, order-screen and payment-screen buttons,
 * attaches observers, and opens JSON-backed caches. Disposable registrations go into one
 * CompositeDisposable that Dispose releases. The static caches and the websocket client are shared
 * state that the button handlers and other classes read. UnlinkGuestFromOrder and
 * AddGuestOnOrderEditScreen remove or add bonus payments on orders through the host operation
 * service. They keep PaymentStorage in step with those payments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reactive.Disposables;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using System.Windows.Threading;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.UI;
using LormeDor.Plugins.Front.JoinLeader.DTOs;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using LormeDor.Plugins.Front.JoinLeader.Observers;
using Props = LormeDor.Plugins.Front.JoinLeader.Properties;
using LormeDor.Plugins.Front.JoinLeader.ProcessingRequests;
using LormeDor.Plugins.Front.JoinLeader.ProcessingRequests.RPCMethods;
using Get.Common.Cache;
using LormeDor.Plugins.Front.JoinLeader.SendingRequests;
using LormeDor.Plugins.Front.JoinLeader.WPFs.FindClient;
using LormeDor.Plugins.Front.JoinLeader.WPFs.PointsWindow;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Editors;

namespace LormeDor.Plugins.Front.JoinLeader
{
    /// <summary>
    /// The host creates this class through its constructor and calls Dispose on unload, so every
    /// disposable registration made during setup is paired with a release there.
    /// </summary>
    [PluginLicenseModuleId(74048618)]
    public class JoinLeaderPlugin : IFrontPlugin
    {
        /// <summary>
        /// Registered with the host as a payment system; its SystemKey is how the handlers below
        /// recognise bonus payment types.
        /// </summary>
        private PaymentProcessor _paymentSystem;
        private static readonly object[] services = new object[] { new RPCMethods() };
        public static DateTime _guestsComingTime = new DateTime(0);
        /// <summary>
        /// Stays Guid.Empty until setup reaches the payment-screen button, so an early stop or an
        /// exception before that leaves it empty.
        /// </summary>
        public static Guid PaymentScreenButtonId = Guid.Empty;
        /// <summary>
        /// These four caches are static and stay null until the constructor creates them, after the
        /// buttons and observers are registered.
        /// </summary>
        public static SerializableCache<Guid, ProductWithCookingPlaceType> ProductCookingPlaceTypes { get; set; }
        public static SerializableCache<Guid, CookingPlaceType> CookingPlaceTypes { get; set; }
        /// <summary>
        /// Entries link an original order to its split parts; the whole cache is cleared when a
        /// cafe session closes.
        /// </summary>
        public static SerializableCache<Guid, SplittedOrder> SplittedOrders { get; set; }
        /// <summary>
        /// Keyed by order id; holds the client and balance chosen for that order, so re-adding a
        /// guest replaces the earlier entry.
        /// </summary>
        public static SerializableCache<Guid, ClientOrderPaymentItem> PaymentStorage { get; set; }
        /// <summary>
        /// Set by StartWs or StartWsHand and handed to SetTables and SetHalls; stays null when the
        /// websocket is disabled.
        /// </summary>
        private static WebSocketClient _webSocket;
        private bool _needShutDown;
        /// <summary>
        /// A field initializer runs before the constructor body, so the storage path is read as
        /// soon as the plugin is constructed.
        /// </summary>
        private String _pluginDataStorageDirectoryPath = PluginContext.Integration.GetDataStorageDirectoryPath();
        private readonly CompositeDisposable _subscriptions;
        public JoinLeaderPlugin()
        {
            // Set first so every resource string used below comes out in the terminal's culture.
            Props.Resources.Culture = PluginContext.Operations.GetHostTerminalSettings().Culture;

            _subscriptions = new CompositeDisposable();

            // This runs outside the try block, so an exception here leaves the constructor instead
            // of being logged.
            var setPayments = new SetPayments();
            setPayments.SetPaymentsMethod();
            try
            {
                _paymentSystem = new PaymentProcessor();
                // The registration's disposable is kept so that Dispose unregisters the payment
                // system.
                _subscriptions.Add(PluginContext.Operations.RegisterPaymentSystem(_paymentSystem));
                // An empty server address marks the plugin for shutdown; setup stops there.
                if (string.IsNullOrEmpty(Props.AppSettings.Default.Url))
                {
                    PluginContext.Operations.AddErrorMessage(Props.Resources.WrongAdress, "JoinLeader Plugin");
                    _needShutDown = true;
                }
                // Dispose releases the subscriptions collected so far; no websocket client exists
                // yet to disconnect.
                if (_needShutDown)
                {
                    Dispose();
                    return;
                }

                var authInJoinLeader = new AuthInJoinLeader();
                PluginContext.Operations.AddButtonToPluginsMenu(Props.Resources.JoinLeaderAuthorization, authInJoinLeader.AuthJoinLeader);
                PluginContext.Operations.AddButtonToPluginsMenu(Props.Resources.UpdateCookingPlaceTypes, UpdateCookingPlaceTypesButton);
                // The restart button, session observer and client are created only when the
                // websocket setting is on.
                if (Props.AppSettings.Default.EnebleWS)
                {
                    PluginContext.Operations.AddButtonToPluginsMenu(Props.Resources.RestartWebSocketClient, StartWsHand);
                    _subscriptions.Add(new CafeSessionsObserver());
                    StartWs();
                }
                // The printing observer is attached when any one of the three print settings is
                // on.
                if (Props.AppSettings.Default.EneblePrintQrBill || Props.AppSettings.Default.EnablePrintQrCash || Props.AppSettings.Default.EnablePrintPaymentsBill)
                    _subscriptions.Add(new PrintingObserver());
                _subscriptions.Add(PluginContext.Operations.AddButtonToOrderEditScreen("JoinLeader", AddGuestOnOrderEditScreen));

                // The payment-screen call returns a tuple; only its first item, the button id, is
                // kept.
                PaymentScreenButtonId = PluginContext.Operations.AddButtonToPaymentScreen(Props.Resources.UnlinkGuest, false, true, UnlinkGuestFromOrder).Item1;

                _subscriptions.Add(new DeliveryObserver());
                _subscriptions.Add(new ClosedOrderObserver());
                // Each cache is saved under the plugin's data storage directory in its own JSON
                // file without indentation.
                ProductCookingPlaceTypes = new SerializableCache<Guid, ProductWithCookingPlaceType>(_pluginDataStorageDirectoryPath + "\\productsCache.json", Formatting.None);
                CookingPlaceTypes = new SerializableCache<Guid, CookingPlaceType>(_pluginDataStorageDirectoryPath + "\\cookingPlaceTypesCache.json", Formatting.None);
                // Reference loops are ignored for this cache, so the serializer skips
                // self-referencing objects instead of throwing while writing it.
                SplittedOrders = new SerializableCache<Guid, SplittedOrder>(_pluginDataStorageDirectoryPath + "\\splittedOrders.json", Formatting.None, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });
                SplittedOrders.OnLog += SplittedOrders_OnLog;
                PaymentStorage = new SerializableCache<Guid, ClientOrderPaymentItem>(_pluginDataStorageDirectoryPath + "\\paymentStorage.json", Formatting.None);

                _subscriptions.Add(PluginContext.Notifications.CafeSessionClosing.Subscribe(obj =>
                {
                    JoinLeaderPlugin.SplittedOrders.Clear();
                }));
                _subscriptions.Add(new PaymentsOrdersObserver());
                // Runs after the caches exist, because it writes into ProductCookingPlaceTypes and
                // CookingPlaceTypes.
                UpdateCookingPlaceTypes();
                PluginContext.Operations.AddNotificationMessage("Plugin started", "JoinLeader Plugin");
            }
            catch (Exception ex)
            {
                // Errors are only logged; registrations added before the failure stay active until
                // Dispose.
                PluginContext.Log.Error($"Error in WebSocket logic {ex}");
            }
        }

        /// <summary>
        /// Forwards status messages from the split-orders cache to the plugin log.
        /// </summary>
        private void SplittedOrders_OnLog(string status)
        {
            PluginContext.Log.Info("Cache lib log: " + status);
        }

        /// <summary>
        /// Removes this plugin's bonus payments either from one order or from every part of a split
        /// order, and drops the matching PaymentStorage entries.
        /// </summary>
        public void UnlinkGuestFromOrder((IOrder order, IOperationService operationService, IViewManager ViewManager, (Guid id, String url, bool OnlyQR, String PaymentId) Data) obj)
        {
            // Finds the split record that lists this order as one of its parts; null means the
            // order was not split.
            SplittedOrder currentSplittedOrder = SplittedOrders?.Items?.FirstOrDefault(s => s.SplittedOrdersInfos != null && s.SplittedOrdersInfos.Count > 0 && s.SplittedOrdersInfos.Any(o => o.SplittedOrderId == obj.order.Id));
            // Only the ids of payment types whose payment system key equals
            // PaymentProcessor.SystemKey count as bonus payments.
            var pluginPaymentTypes = PluginContext.Operations.GetPaymentTypes().Where(p => PluginContext.Operations.GetPaymentSystemKey(p) == PaymentProcessor.SystemKey).Select(x => x.Id).ToList();
            if (currentSplittedOrder == null)
            {
                var currentOrder = obj.operationService.GetOrderById(obj.order.Id);
                if (obj.order.Payments != null && obj.order.Payments.Count() > 0)
                {
                    // Iterates the payments of the order passed in, deleting each bonus payment
                    // and leaving other payment types in place.
                    foreach (var payment in obj.order.Payments.Where(p => pluginPaymentTypes.Any(a => a == p.Type.Id)))
                    {
                        // The order is read again before each deletion, so every call receives the
                        // order as it stands after the previous deletion.
                        currentOrder = obj.operationService.GetOrderById(currentOrder.Id);
                        obj.operationService.DeletePaymentItem(payment, currentOrder, PluginContext.Operations.AuthenticateByPin("SERVICE_PIN_PLACEHOLDER"));

                    }

                }
                PaymentStorage.Delete(obj.order.Id);
            }

            else
            {
                // For a split order, the original order's entry is removed first and then each
                // part's entry inside the loop.
                PaymentStorage.Delete(currentSplittedOrder.OriginalOrder.Id);
                foreach (var splittedOrderInfo in currentSplittedOrder.SplittedOrdersInfos)
                {
                    var currentOrder = obj.operationService.GetOrderById(splittedOrderInfo.SplittedOrderId);
                    // Each part's own bonus payments are deleted from it.
                    if (currentOrder.Payments != null && currentOrder.Payments.Count() > 0)
                    {
                        foreach (var payment in currentOrder.Payments.Where(p => pluginPaymentTypes.Any(a => a == p.Type.Id)))
                        {
                            // The order is re-read by its part id for the same reason as in the
                            // unsplit branch.
                            currentOrder = obj.operationService.GetOrderById(splittedOrderInfo.SplittedOrderId);
                            obj.operationService.DeletePaymentItem(payment, currentOrder, PluginContext.Operations.AuthenticateByPin("SERVICE_PIN_PLACEHOLDER"));

                        }

                    }

                    PaymentStorage.Delete(splittedOrderInfo.SplittedOrderId);
                    // Clears the part's recorded payment amounts; the split record itself stays in
                    // SplittedOrders.
                    splittedOrderInfo.Payments = new Dictionary<Guid, decimal>();
                }
            }
        }

        /// <summary>
        /// Lets the cashier pick a client and bonus amount, stores that choice for the order and
        /// adds a matching bonus payment item.
        /// </summary>
        public void AddGuestOnOrderEditScreen((IOrder order, IOperationService operationService, IViewManager ViewManager) obj)
        {
            try
            {
                var order = obj.order;
                // Returns the chosen client, or null when none is chosen, in which case nothing is
                // changed.
                var result = FindClientDialog.ShowPopup((order, obj.ViewManager));
                if (result == null)
                {
                    PluginContext.Operations.AddErrorMessage(Props.Resources.ClientNotFound, "JoinLeader");
                    PluginContext.Log.Info("Failed to find client!");
                    return;
                }
                // Shows the chosen client's balance; a null result also stops the flow before any
                // payment is touched.
                var balanceResult = ShowBalanceWPF.ShowPopup((order, obj.ViewManager), result);
                if (result == null || balanceResult == null)
                {
                    PluginContext.Operations.AddErrorMessage(Props.Resources.ClientNotFound, "JoinLeader");
                    PluginContext.Log.Info("Failed to get client balance!");
                    return;
                }

                var pluginPaymentTypes = PluginContext.Operations.GetPaymentTypes().Where(p => PluginContext.Operations.GetPaymentSystemKey(p) == PaymentProcessor.SystemKey).ToList();
                // When the order already has a stored client, its bonus payments with status Added
                // are deleted, and the order is then re-read before the new payment is added.
                if (PaymentStorage.Contains(order.Id))
                {
                    if (order.Payments != null && order.Payments.Where(x => pluginPaymentTypes.Any(y => y.Id == x.Type.Id)).Count() > 0)
                    {
                        foreach (var payment in order.Payments.Where(x => x.Status == PaymentStatus.Added && pluginPaymentTypes.Any(y => y.Id == x.Type.Id)))
                        {
                            obj.operationService.DeletePaymentItem(payment, obj.operationService.GetOrderById(order.Id), PluginContext.Operations.AuthenticateByPin("SERVICE_PIN_PLACEHOLDER"));
                        }
                        order = obj.operationService.GetOrderById(order.Id);
                    }
                }

                var clientOrderPaymentItem = new ClientOrderPaymentItem
                {
                    Id = order.Id,
                    ClientInfo = result,
                    BalanceClient = balanceResult
                };
                // Replaces any earlier entry for this order with the new client and balance.
                PaymentStorage.AddOrUpdate(order.Id, clientOrderPaymentItem);
                PluginContext.Log.Info($"AddGuestOnOrderEditScreen: {balanceResult.ClientId}");

                var session = obj.operationService.CreateEditSession();
                // First throws when no payment type belongs to this plugin; the catch below then
                // shows the payment-add error.
                var currentPaymentFirst = pluginPaymentTypes.First();
                // The item is created for PayedBonus and its sums are then set to that same value;
                // for example a PayedBonus of 150 gives a payment item of 150.
                var currentPaymentItem = session.AddPaymentItem(balanceResult.PayedBonus, null, currentPaymentFirst, order);
                session.ChangePaymentItemSum(balanceResult.PayedBonus, balanceResult.PayedBonus, balanceResult.PayedBonus, currentPaymentItem, order);

                // The added payment and the sum change take effect on the order only when the edit
                // session is submitted here.
                obj.operationService.SubmitChanges(PluginContext.Operations.AuthenticateByPin("SERVICE_PIN_PLACEHOLDER"), session);
                PluginContext.Log.Info($"AddGuestOnOrderEditScreen completed");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error in AddGuestOnOrderEditScreen: {ex}");
                PluginContext.Operations.AddErrorMessage(Props.Resources.ErrorPaymentAdd, "JoinLeader");
            }
        }

        /// <summary>
        /// Reloads products with their cooking place types and the cooking place types themselves
        /// into the two local caches.
        /// </summary>
        public static void UpdateCookingPlaceTypes()
        {
            try
            {
                PluginContext.Log.Info("Getting CookingPlaceTypes from iikoRMS...");
                var productsCook = ApiServer.GetProductsWithCookingPlaceType();
                var cookingPlaceTypes = ApiServer.GetCookingPlaceTypes();
                // If either list is missing, the exception sends control to the catch, and the
                // existing cache entries are kept unchanged.
                if (productsCook == null || cookingPlaceTypes == null)
                {
                    throw new Exception("CookingPlaceTypes not loaded! Using old cache if it exist...");
                }
                PluginContext.Log.Info("Getting CookingPlaceTypes from iikoRMS completed!");
                PluginContext.Log.Info("Push CookingPlaceTypes to local cache...");
                // AddOrUpdate only adds or replaces entries, so cached items absent from the new
                // lists remain; an entry with a null Id throws, but the entries already written
                // stay.
                foreach (var product in productsCook)
                {
                    ProductCookingPlaceTypes.AddOrUpdate(product.Id.Value, product);
                }
                foreach (var cookType in cookingPlaceTypes)
                {
                    CookingPlaceTypes.AddOrUpdate(cookType.Id.Value, cookType);
                }
                PluginContext.Log.Info("All collected CookingPlaceTypes are pushed to local cache!");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Error while getting CookingPlaceTypes: " + ex);
            }

        }
        /// <summary>
        /// Menu button handler; the view manager and printer arguments are not used.
        /// </summary>
        public static void UpdateCookingPlaceTypesButton((IViewManager, IReceiptPrinter) obj)
        {
            UpdateCookingPlaceTypes();
        }
        /// <summary>
        /// Метод для переподключения к веб сокету если фронт был неактивен некоторое время и разорвал соединение
        /// Нужен для того что бы не делать forceUpdate всего плагина
        /// </summary>
        public static void StartWsHand((IViewManager, IReceiptPrinter) obj)
        {
            // The current client is disconnected before the instance is fetched again and stored
            // in _webSocket.
            WebSocketClient.GetInstance().Disconnect();
            _webSocket = WebSocketClient.GetInstance();
            PluginContext.Log.Info("Переподключение к вебсокету...");
        }

        public static void StartWs()
        {
            _webSocket = WebSocketClient.GetInstance();
        }
        /// <summary>
        /// Pushes users, tables, products, halls, active tables and orders in this fixed order; the
        /// tables and halls steps receive the stored websocket client, which is null if StartWs has
        /// not run.
        /// </summary>
        public static void SetInfo((IViewManager, IReceiptPrinter) obj)
        {
            var setUsers = new SetUsers();
            setUsers.SetUsersMethod();
            var setTables = new SetTables(_webSocket);
            setTables.SetTablesMethod();
            var setAllProducts = new SetAllProducts();
            setAllProducts.SetAllProductsMethod();
            var setHalls = new SetHalls(_webSocket);
            setHalls.SetHallsMethod();
            var setActiveTables = new SetActiveTables();
            setActiveTables.SetActiveTablesMethod();
            var setOrder = new SetOrder();
            setOrder.SetOrderMethod();
        }

        public void Dispose()
        {
            // Releases every registration collected in _subscriptions, including the payment
            // system, observers, order-screen button and session subscription; the constructor
            // also calls this when setup stops early.
            _subscriptions.Dispose();
            // The client exists only when the websocket is enabled and setup reached it, so
            // disconnecting is skipped otherwise.
            if (Props.AppSettings.Default.EnebleWS){
                _webSocket?.Disconnect();
            }
            PluginContext.Log.Info("JoinLeader Plugin stopped");
        }
    }
}
