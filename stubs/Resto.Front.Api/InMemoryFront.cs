// Stand-in of the host front program: a small in-memory front, not the real one. It holds orders,
// payment and discount types, products, users, halls and tables; applies edit sessions on submit;
// records buttons, messages, popups and the log (also written to the console); raises each
// notification when a caller asks; answers dialogs from answers a caller queued. Its licence check
// refuses every module.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.InMemory
{
    public class InMemoryFront : IOperationService, INotificationService, ILog, IIntegrationService, IViewManager, ITerminalSettings,
        IReceiptPrinter, IUser, IPointOfSale, IPaymentDataContext, INavigatingToPaymentScreenOperationContext
    {
        public InMemoryFront(string dataDirectory) { DataDirectory = dataDirectory; }

        /// <summary>The licence check of the host: this stand-in grants no module.</summary>
        public static bool IsLicenseGranted(int moduleId) => false;

        public InMemoryFront Install()
        {
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Log = this;
            PluginContext.Integration = this;
            return this;
        }

        public string DataDirectory { get; set; }
        public CultureInfo Culture { get; set; } = CultureInfo.InvariantCulture;
        public bool IsMainTerminal { get; set; } = true;
        public bool CafeSessionOpen { get; set; }
        public List<Order> Orders { get; } = new List<Order>();
        public List<PaymentType> PaymentTypes { get; } = new List<PaymentType>();
        public List<DiscountType> DiscountTypes { get; } = new List<DiscountType>();
        public List<Product> Products { get; } = new List<Product>();
        public List<User> Users { get; } = new List<User>();
        public List<RestaurantSection> Sections { get; } = new List<RestaurantSection>();
        public Dictionary<string, IPaymentProcessor> PaymentSystems { get; } = new Dictionary<string, IPaymentProcessor>();
        public Dictionary<string, Action<(IViewManager, IReceiptPrinter)>> PluginMenuButtons { get; } = new Dictionary<string, Action<(IViewManager, IReceiptPrinter)>>();
        public Dictionary<string, Action<(IOrder, IOperationService, IViewManager)>> OrderEditButtons { get; } = new Dictionary<string, Action<(IOrder, IOperationService, IViewManager)>>();
        public Dictionary<string, Action<(IOrder, IOperationService, IViewManager, (Guid, string, bool, string))>> PaymentScreenButtons { get; } = new Dictionary<string, Action<(IOrder, IOperationService, IViewManager, (Guid, string, bool, string))>>();
        public List<string> Messages { get; } = new List<string>();
        public List<string> Popups { get; } = new List<string>();
        public List<string> LogLines { get; } = new List<string>();
        /// <summary>Answers for the dialogs, taken in order: an IInputDialogResult or null, or a bool.</summary>
        public Queue<object> DialogAnswers { get; } = new Queue<object>();

        // Buttons, notifications and screens that a caller can press or raise.
        public void PressPluginMenuButton(string caption) => PluginMenuButtons[caption]((this, this));
        public void PressOrderEditButton(string caption, Guid orderId) => OrderEditButtons[caption]((GetOrderById(orderId), this, this));
        public void PressPaymentScreenButton(string caption, Guid orderId) => PaymentScreenButtons[caption]((GetOrderById(orderId), this, this, (Guid.Empty, caption, false, null)));

        public void PrintBill(Guid orderId) => ((Order)GetOrderById(orderId)).Status = OrderStatus.Bill;

        public void OpenCafeSession() { CafeSessionOpen = true; cafeSessionOpening.OnNext((this, this)); }

        public void CloseCafeSession() { cafeSessionClosing.OnNext((this, this)); CafeSessionOpen = false; }

        public IReadOnlyList<BillCheque> PrintBillCheque(Guid orderId) => billChequePrinting.Raise(orderId);

        public IReadOnlyList<CashCheque> PrintCashCheque(Guid orderId) => cashChequePrinting.Raise(orderId);

        public void ChangeDeliveryOrder(Order order) => deliveryOrderChanged.OnNext(new EntityChangedEventArgs<IDeliveryOrder>(order));

        public void NavigateToPaymentScreen(Guid orderId) => navigatingToPaymentScreen.OnNext((GetOrderById(orderId), this, this, this, this));

        /// <summary>The cashier adds a payment of a type bound to a payment system on the payment screen.</summary>
        public PaymentItem AddPaymentOnPaymentScreen(Guid orderId, Guid paymentTypeId)
        {
            var type = PaymentTypes.First(p => p.Id == paymentTypeId);
            var processor = PaymentSystems[type.PaymentSystemKey];
            processor.CollectData(orderId, paymentTypeId, this, this, this, this);
            var item = new PaymentItem { Type = type };
            ((Order)GetOrderById(orderId)).PaymentList.Add(item);
            processor.OnPaymentAdded(GetOrderById(orderId), item, this, this, this, this, this);
            return item;
        }

        public bool AnyNotificationSubscribed =>
            beforeDoCheque.HasObservers || cafeSessionOpening.HasObservers || cafeSessionClosing.HasObservers ||
            deliveryOrderChanged.HasObservers || navigatingToPaymentScreen.HasObservers || orderSplit.HasObservers ||
            billChequePrinting.Handlers.Count > 0 || cashChequePrinting.Handlers.Count > 0;

        // INotificationService
        private readonly Subject<(IOrder, IOperationService, IViewManager)> beforeDoCheque = new Subject<(IOrder, IOperationService, IViewManager)>();
        private readonly Subject<(IReceiptPrinter, IViewManager)> cafeSessionOpening = new Subject<(IReceiptPrinter, IViewManager)>();
        private readonly Subject<(IReceiptPrinter, IViewManager)> cafeSessionClosing = new Subject<(IReceiptPrinter, IViewManager)>();
        private readonly Subject<EntityChangedEventArgs<IDeliveryOrder>> deliveryOrderChanged = new Subject<EntityChangedEventArgs<IDeliveryOrder>>();
        private readonly Subject<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)> navigatingToPaymentScreen = new Subject<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)>();
        private readonly Subject<(IOrder, IReadOnlyList<IOrder>)> orderSplit = new Subject<(IOrder, IReadOnlyList<IOrder>)>();
        private readonly ChequePrinting<BillCheque> billChequePrinting = new ChequePrinting<BillCheque>();
        private readonly ChequePrinting<CashCheque> cashChequePrinting = new ChequePrinting<CashCheque>();

        public IObservable<(IOrder order, IOperationService os, IViewManager vm)> BeforeDoCheque => beforeDoCheque;
        public IChequePrintingNotification<BillCheque> BillChequePrinting => billChequePrinting;
        public IChequePrintingNotification<CashCheque> CashChequePrinting => cashChequePrinting;
        public IObservable<(IReceiptPrinter printer, IViewManager vm)> CafeSessionOpening => cafeSessionOpening;
        public IObservable<(IReceiptPrinter printer, IViewManager vm)> CafeSessionClosing => cafeSessionClosing;
        public IObservable<EntityChangedEventArgs<IDeliveryOrder>> DeliveryOrderChanged => deliveryOrderChanged;
        public IObservable<(IOrder order, IPointOfSale pos, IOperationService os, IViewManager vm, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen => navigatingToPaymentScreen;
        public IObservable<(IOrder original, IReadOnlyList<IOrder> parts)> OrderSplitBetweenCashRegisters => orderSplit;

        private class ChequePrinting<T> : IChequePrintingNotification<T>
        {
            public readonly List<Func<Guid, T>> Handlers = new List<Func<Guid, T>>();

            public IDisposable Subscribe(Func<Guid, T> handler)
            {
                Handlers.Add(handler);
                return Disposable.Create(() => Handlers.Remove(handler));
            }

            public IReadOnlyList<T> Raise(Guid orderId) => Handlers.ToList().Select(h => h(orderId)).ToList();
        }

        // ILog
        private void Write(string level, string message)
        {
            var line = $"{level} {message}";
            lock (LogLines) LogLines.Add(line);
            Console.WriteLine(line);
        }

        public void Info(string message) => Write("INFO", message);
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);
        public void Error(string message, Exception exception) => Write("ERROR", $"{message} {exception}");

        // IIntegrationService
        public string GetDataStorageDirectoryPath() => DataDirectory;

        // IViewManager
        public IInputDialogResult ShowExtendedInputDialog(string title, string hint, ExtendedInputDialogSettings settings) =>
            DialogAnswers.Count > 0 ? DialogAnswers.Dequeue() as IInputDialogResult : null;
        /// <summary>
        /// The title and message are only appended to Popups, as one "title: message" string, and
        /// the call returns at once; the host front shows the popup on screen to the cashier.
        /// </summary>
        public void ShowOkPopup(string title, string message) => Popups.Add($"{title}: {message}");
        public bool ShowOkCancelPopup(string title, string message) { Popups.Add($"{title}: {message}"); return DialogAnswers.Count > 0 && (bool)DialogAnswers.Dequeue(); }
        public void ShowErrorPopup(string message) => Popups.Add(message);

        // IUser: the cashier of this front.
        Guid IUser.Id => Guid.Empty;
        string IUser.Name => "Cashier";
        string IUser.CellPhone => null;
        string IUser.Code => null;

        // IOperationService
        public ITerminalSettings GetHostTerminalSettings() => this;

        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor)
        {
            PaymentSystems.Add(paymentProcessor.PaymentSystemKey, paymentProcessor);
            return Disposable.Create(() => PaymentSystems.Remove(paymentProcessor.PaymentSystemKey));
        }

        public string GetPaymentSystemKey(IPaymentType paymentType) => PaymentTypes.FirstOrDefault(p => p.Id == paymentType.Id)?.PaymentSystemKey;

        /// <summary>
        /// The source argument is ignored, and the text is only added to Messages with a kind
        /// prefix; the host front shows such messages to the user.
        /// </summary>
        public void AddErrorMessage(string message, string source) => Messages.Add($"Error: {message}");
        public void AddWarningMessage(string message, string source) => Messages.Add($"Warning: {message}");
        public void AddNotificationMessage(string message, string source) => Messages.Add($"Notification: {message}");

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback)
        {
            PluginMenuButtons[caption] = x => callback(x);
            return Disposable.Create(() => PluginMenuButtons.Remove(caption));
        }

        public IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback)
        {
            OrderEditButtons[caption] = x => callback(x);
            return Disposable.Create(() => OrderEditButtons.Remove(caption));
        }

        public (Guid buttonId, IDisposable subscription) AddButtonToPaymentScreen(string caption, bool isChecked, bool isEnabled, Action<(IOrder order, IOperationService os, IViewManager vm, (Guid buttonId, string caption, bool isChecked, string iconGeometry) state)> callback)
        {
            PaymentScreenButtons[caption] = x => callback(x);
            return (Guid.NewGuid(), Disposable.Create(() => PaymentScreenButtons.Remove(caption)));
        }

        /// <summary>
        /// Any PIN, even an empty or wrong one, gives credentials in this stub, and the credentials
        /// carry no user; the host front checks the PIN against its users before it grants
        /// credentials.
        /// </summary>
        public ICredentials AuthenticateByPin(string pin) => new Credentials();

        private class Credentials : ICredentials { }

        public IReadOnlyList<IPaymentType> GetPaymentTypes() => PaymentTypes;
        public IPaymentType TryGetPaymentTypeById(Guid id) => PaymentTypes.FirstOrDefault(p => p.Id == id);
        public IReadOnlyList<IDiscountType> GetDiscountTypes() => DiscountTypes;
        public IDiscountType TryGetDiscountTypeById(Guid id) => DiscountTypes.FirstOrDefault(d => d.Id == id);
        public IReadOnlyList<IProduct> GetAllProducts() => Products;
        public IReadOnlyList<IUser> GetUsers() => Users;
        /// <summary>
        /// This stub always gives a single terminals group with an empty id, whatever the caller
        /// has set up, and the sections asked for below come from Sections for any group passed in;
        /// the host front gives the groups of its own configuration.
        /// </summary>
        public IReadOnlyList<ITerminalsGroup> GetTerminalsGroups() => new[] { new TerminalsGroup() };
        public IReadOnlyList<IRestaurantSection> GetTerminalsGroupRestaurantSections(ITerminalsGroup terminalsGroup) => Sections;
        public bool IsAllCafeSessionsClosed() => !CafeSessionOpen;

        public IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool includeClosed) =>
            Orders.Where(o => (includeDeleted || o.Status != OrderStatus.Deleted) && (includeClosed || o.Status != OrderStatus.Closed)).ToList();

        public IOrder GetOrderById(Guid id) => TryGetOrderById(id) ?? throw new KeyNotFoundException($"Order {id} not found");
        public IOrder TryGetOrderById(Guid id) => Orders.FirstOrDefault(o => o.Id == id);

        /// <summary>An order needs splitting when its products belong to more than one cash register.</summary>
        public ISplitRequiredInfo NeedToSplitOrderBeforePayment(IOrder order) =>
            new SplitRequiredInfo(((Order)order).ItemList.OfType<OrderProductItem>().Select(i => ((Product)i.Product).CashRegister).Distinct().Count() > 1
                ? CheckSplitRequiredResult.NeedToSplitBetweenCashRegisters : CheckSplitRequiredResult.NotRequired);

        private class SplitRequiredInfo : ISplitRequiredInfo
        {
            public SplitRequiredInfo(CheckSplitRequiredResult result) { CheckSplitRequiredResult = result; }
            public CheckSplitRequiredResult CheckSplitRequiredResult { get; }
        }

        /// <summary>Each product line of the original goes into a part of its own; the original is marked deleted.</summary>
        public IReadOnlyList<IOrder> SplitOrderBetweenCashRegisters(ICredentials credentials, IOrder order)
        {
            var original = (Order)order;
            var parts = new List<IOrder>();
            foreach (var item in original.ItemList)
            {
                var part = new Order { Number = Orders.Count + 1, Waiter = original.Waiter, OrderType = original.OrderType };
                part.ItemList.Add(item);
                part.TableList.AddRange(original.TableList);
                Orders.Add(part);
                parts.Add(part);
            }
            original.Status = OrderStatus.Deleted;
            orderSplit.OnNext((original, parts));
            return parts;
        }

        public bool CheckCanEditOrder(ICredentials credentials, IOrder order) => order.Status < OrderStatus.Closed;

        public void CancelBill(ICredentials credentials, IOrder order)
        {
            if (order.Status != OrderStatus.Bill) throw new InvalidOperationException("The order has no bill");
            ((Order)order).Status = OrderStatus.New;
        }

        public IEditSession CreateEditSession() => new EditSession();

        public void SubmitChanges(ICredentials credentials, IEditSession session)
        {
            foreach (var change in ((EditSession)session).Changes) change(this);
        }

        public void ChangePaymentItemSum(decimal sum, decimal? cashlessSum, decimal? surchargeSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials) =>
            FindPayment(order, paymentItem).Sum = sum;

        public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials) =>
            ((Order)GetOrderById(order.Id)).PaymentList.Remove(FindPayment(order, paymentItem));

        private PaymentItem FindPayment(IOrderStub order, IPaymentItemStub paymentItem) =>
            ((Order)GetOrderById(order.Id)).PaymentList.First(p => p.Id == paymentItem.Id);

        /// <summary>Raises BeforeDoCheque, then closes the order; a handler that throws stops the payment.</summary>
        public void PayOrder(ICredentials credentials, IOrder order)
        {
            var current = (Order)GetOrderById(order.Id);
            if (current.Status >= OrderStatus.Closed) throw new InvalidOperationException("The order is closed");
            if (current.PaymentList.Sum(p => p.Sum) != current.ResultSum) throw new InvalidOperationException("Payments do not cover the order");
            beforeDoCheque.OnNext((current, this, this));
            current.Status = OrderStatus.Closed;
        }

        private class EditSession : IEditSession
        {
            public readonly List<Action<InMemoryFront>> Changes = new List<Action<InMemoryFront>>();

            public IPaymentItemStub AddPaymentItem(decimal sum, object additionalData, IPaymentType paymentType, IOrderStub order)
            {
                var item = new PaymentItem { Sum = sum, Type = (PaymentType)paymentType };
                Changes.Add(f => ((Order)f.GetOrderById(order.Id)).PaymentList.Add(item));
                return item;
            }

            public void ChangePaymentItemSum(decimal sum, decimal? cashlessSum, decimal? surchargeSum, IPaymentItemStub paymentItem, IOrderStub orderStub) =>
                Changes.Add(f => f.FindPayment(orderStub, paymentItem).Sum = sum);

            public void DeletePaymentItem(IPaymentItemStub paymentItem, IOrderStub order) =>
                Changes.Add(f => ((Order)f.GetOrderById(order.Id)).PaymentList.Remove(f.FindPayment(order, paymentItem)));

            public void AddFlexibleSumDiscount(decimal sum, IDiscountType discountType, IOrderStub order) =>
                Changes.Add(f => ((Order)f.GetOrderById(order.Id)).DiscountList.Add(new DiscountItem { DiscountType = discountType, DiscountSum = sum }));

            public void DeleteDiscount(IDiscountItem discountItem, IOrderStub order) =>
                Changes.Add(f => ((Order)f.GetOrderById(order.Id)).DiscountList.Remove((DiscountItem)discountItem));
        }
    }

    public class Order : IDeliveryOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public bool IsBanquetOrder { get; set; }
        public DateTime OpenTime { get; set; } = DateTime.Now;
        public IUser Waiter { get; set; }
        public IOrderType OrderType { get; set; }
        public string Phone { get; set; }
        public DeliveryStatus DeliveryStatus { get; set; }
        public List<OrderProductItem> ItemList { get; } = new List<OrderProductItem>();
        /// <summary>Compound items: listed after the product items, left out of the sums.</summary>
        public List<OrderCompoundItem> CompoundItemList { get; } = new List<OrderCompoundItem>();
        public List<PaymentItem> PaymentList { get; } = new List<PaymentItem>();
        public List<DiscountItem> DiscountList { get; } = new List<DiscountItem>();
        public List<Table> TableList { get; } = new List<Table>();
        public decimal FullSum => ItemList.Where(i => !i.Deleted).Sum(i => i.ResultSum);
        /// <summary>Flexible-sum discounts here are surcharges: they add their sum to the order.</summary>
        public decimal ResultSum => FullSum + DiscountList.Sum(d => d.DiscountSum);
        // Each read gives a copy, as the real front gives snapshots, so callers may edit while they enumerate.
        public IReadOnlyList<ITable> Tables => TableList.ToList();
        public IReadOnlyList<IOrderRootItem> Items => ItemList.Cast<IOrderRootItem>().Concat(CompoundItemList).ToList();
        public IReadOnlyList<IPaymentItem> Payments => PaymentList.ToList();
        public IReadOnlyList<IDiscountItem> Discounts => DiscountList.ToList();
        public IReadOnlyList<IDiscountItem> AppliedDiscounts => DiscountList.ToList();
    }

    public class OrderProductItem : IOrderProductItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public bool Deleted { get; set; }
        public IProduct Product { get; set; }
        public decimal Amount { get; set; }
        public decimal Price { get; set; }
        public decimal ResultSum => Price * Amount;
        public IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; set; } = new IOrderModifierItem[0];
    }

    public class OrderCompoundItem : IOrderCompoundItem, IOrderCompoundItemComponent
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public bool Deleted { get; set; }
        public decimal Amount { get; set; }
        public IProduct Product { get; set; }
        public decimal Price { get; set; }
        public decimal ResultSum => Price * Amount;
        /// <summary>The item is its own primary component.</summary>
        public IOrderCompoundItemComponent PrimaryComponent => this;
        public IReadOnlyList<IOrderModifierItem> CommonModifiers { get; set; } = new IOrderModifierItem[0];
    }

    public class PaymentItem : IPaymentItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public IPaymentType Type { get; set; }
        public decimal Sum { get; set; }
        public bool IsPrepay { get; set; }
        public PaymentStatus Status { get; set; }
    }

    public class PaymentType : IPaymentType
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public PaymentTypeKind Kind { get; set; }
        /// <summary>The payment system this type is bound to, if any.</summary>
        public string PaymentSystemKey { get; set; }
    }

    public class DiscountType : IDiscountType
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public bool IsActive { get; set; } = true;
        public bool DiscountByFlexibleSum { get; set; } = true;
    }

    public class DiscountItem : IDiscountItem
    {
        public IDiscountType DiscountType { get; set; }
        public decimal DiscountSum { get; set; }
    }

    public class Product : IProduct, IProductCategory
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public ProductType Type { get; set; }
        public string MeasuringUnitName { get; set; } = "pcs";
        public decimal Price { get; set; }
        public IProductCategory Category => this;
        string IProductCategory.Name => CategoryName;
        public string CategoryName { get; set; } = "Menu";
        /// <summary>The cash register that sells this product.</summary>
        public string CashRegister { get; set; } = "Main";
        public decimal FoodValueCaloricity { get; set; }
        public decimal FoodValueCarbohydrate { get; set; }
        public decimal FoodValueProtein { get; set; }
        public decimal FoodValueFat { get; set; }
        public string Description { get; set; }
        public string DescriptionForeign { get; set; }
        public string ForeignName { get; set; }
    }

    public class User : IUser
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string CellPhone { get; set; }
        public string Code { get; set; }
    }

    public class Table : ITable
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
    }

    public class RestaurantSection : IRestaurantSection
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public List<Table> TableList { get; } = new List<Table>();
        public IReadOnlyList<ITable> Tables => TableList;
    }

    public class TerminalsGroup : ITerminalsGroup
    {
        public Guid Id { get; } = Guid.Empty;
    }

    public class OrderType : IOrderType
    {
        public string Name { get; set; }
        public OrderServiceTypes OrderServiceType { get; set; }
    }
}
