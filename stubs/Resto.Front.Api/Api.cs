// Stand-in of the host program's plug-in API (Resto.Front.Api). It is not the real API: it holds
// only the types and members that the plug-in calls, written from those calls. InMemoryFront.cs
// beside it is a small in-memory front that implements them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;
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

namespace Resto.Front.Api
{
    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static ILog Log { get; set; }
        public static IIntegrationService Integration { get; set; }
    }

    public interface IFrontPlugin : IDisposable { }

    public interface IReceiptPrinter { }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface IIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }

    public interface ITerminalSettings
    {
        CultureInfo Culture { get; }
        bool IsMainTerminal { get; }
    }

    /// <summary>A notification whose handlers return a block that the host adds to the cheque.</summary>
    public interface IChequePrintingNotification<TCheque>
    {
        IDisposable Subscribe(Func<Guid, TCheque> handler);
    }

    public interface IPaymentProcessor
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
    }

    public interface IOperationService
    {
        ITerminalSettings GetHostTerminalSettings();
        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor);
        string GetPaymentSystemKey(IPaymentType paymentType);
        void AddErrorMessage(string message, string source);
        void AddWarningMessage(string message, string source);
        void AddNotificationMessage(string message, string source);
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback);
        IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback);
        (Guid buttonId, IDisposable subscription) AddButtonToPaymentScreen(string caption, bool isChecked, bool isEnabled, Action<(IOrder order, IOperationService os, IViewManager vm, (Guid buttonId, string caption, bool isChecked, string iconGeometry) state)> callback);
        ICredentials AuthenticateByPin(string pin);
        IReadOnlyList<IPaymentType> GetPaymentTypes();
        IPaymentType TryGetPaymentTypeById(Guid id);
        IReadOnlyList<IDiscountType> GetDiscountTypes();
        IDiscountType TryGetDiscountTypeById(Guid id);
        IReadOnlyList<IProduct> GetAllProducts();
        IReadOnlyList<IUser> GetUsers();
        IReadOnlyList<ITerminalsGroup> GetTerminalsGroups();
        IReadOnlyList<IRestaurantSection> GetTerminalsGroupRestaurantSections(ITerminalsGroup terminalsGroup);
        bool IsAllCafeSessionsClosed();
        IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool includeClosed);
        IOrder GetOrderById(Guid id);
        IOrder TryGetOrderById(Guid id);
        ISplitRequiredInfo NeedToSplitOrderBeforePayment(IOrder order);
        IReadOnlyList<IOrder> SplitOrderBetweenCashRegisters(ICredentials credentials, IOrder order);
        bool CheckCanEditOrder(ICredentials credentials, IOrder order);
        void CancelBill(ICredentials credentials, IOrder order);
        IEditSession CreateEditSession();
        void SubmitChanges(ICredentials credentials, IEditSession session);
        void ChangePaymentItemSum(decimal sum, decimal? cashlessSum, decimal? surchargeSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        void PayOrder(ICredentials credentials, IOrder order);
    }

    public interface INotificationService
    {
        IObservable<(IOrder order, IOperationService os, IViewManager vm)> BeforeDoCheque { get; }
        IChequePrintingNotification<BillCheque> BillChequePrinting { get; }
        IChequePrintingNotification<CashCheque> CashChequePrinting { get; }
        IObservable<(IReceiptPrinter printer, IViewManager vm)> CafeSessionOpening { get; }
        IObservable<(IReceiptPrinter printer, IViewManager vm)> CafeSessionClosing { get; }
        IObservable<EntityChangedEventArgs<IDeliveryOrder>> DeliveryOrderChanged { get; }
        IObservable<(IOrder order, IPointOfSale pos, IOperationService os, IViewManager vm, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen { get; }
        /// <summary>Raised by SplitOrderBetweenCashRegisters with the original order and its parts.</summary>
        IObservable<(IOrder original, IReadOnlyList<IOrder> parts)> OrderSplitBetweenCashRegisters { get; }
    }
}

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) { ModuleId = moduleId; }
        public int ModuleId { get; }
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class UsedImplicitlyAttribute : Attribute { }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        IInputDialogResult ShowExtendedInputDialog(string title, string hint, ExtendedInputDialogSettings settings);
        void ShowOkPopup(string title, string message);
        bool ShowOkCancelPopup(string title, string message);
        void ShowErrorPopup(string message);
    }
}

namespace Resto.Front.Api.Data.View
{
    public class ExtendedInputDialogSettings
    {
        public bool EnablePhone { get; set; }
        public string TabTitlePhone { get; set; }
        public bool EnableNumericString { get; set; }
        public string TabTitleNumericString { get; set; }
        public bool EnableBarcode { get; set; }
        public string TabTitleBarcode { get; set; }
    }

    public interface IInputDialogResult { }

    public class PhoneInputDialogResult : IInputDialogResult
    {
        public PhoneInputDialogResult(string phoneNumber) { PhoneNumber = phoneNumber; }
        public string PhoneNumber { get; }
    }

    public class StringInputDialogResult : IInputDialogResult
    {
        public StringInputDialogResult(string result) { Result = result; }
        public string Result { get; }
    }

    public class BarcodeInputDialogResult : IInputDialogResult
    {
        public BarcodeInputDialogResult(string barcode) { Barcode = barcode; }
        public string Barcode { get; }
    }
}

namespace Resto.Front.Api.OperationContexts
{
    public interface INavigatingToPaymentScreenOperationContext { }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials { }

    public interface IUser
    {
        Guid Id { get; }
        string Name { get; }
        string CellPhone { get; }
        string Code { get; }
    }
}

namespace Resto.Front.Api.Data.Common
{
    public class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity) { Entity = entity; }
        public T Entity { get; }
    }
}

namespace Resto.Front.Api.Data.Kitchen
{
    public interface IKitchenOrder
    {
        Guid Id { get; }
        int Number { get; }
    }
}

namespace Resto.Front.Api.Data.Cheques
{
    public class BillCheque
    {
        public XElement BeforeFooter { get; set; }
        public XElement AfterFooter { get; set; }
    }

    public class CashCheque
    {
        public XElement AfterCheque { get; set; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public enum OrderServiceTypes { DINE_IN, DELIVERY_BY_COURIER, DELIVERY_PICKUP }

    public interface IOrderType
    {
        string Name { get; }
        OrderServiceTypes OrderServiceType { get; }
    }

    public interface IPointOfSale { }

    public interface ITerminalsGroup
    {
        Guid Id { get; }
    }

    public interface IRestaurantSection
    {
        Guid Id { get; }
        string Name { get; }
        IReadOnlyList<ITable> Tables { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public enum PaymentTypeKind { Cash, Card, Credit, External }

    public enum PaymentStatus { Added, Processed }

    public interface IPaymentDataContext { }

    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
        PaymentTypeKind Kind { get; }
    }

    public interface IPaymentItem : IPaymentItemStub
    {
        IPaymentType Type { get; }
        decimal Sum { get; }
        bool IsPrepay { get; }
        PaymentStatus Status { get; }
    }
}

namespace Resto.Front.Api.Data.Brd
{
    public enum DeliveryStatus { Unconfirmed, New, OnWay, Delivered, Closed, Cancelled }

    public interface IDeliveryOrder : IOrder
    {
        string Phone { get; }
        DeliveryStatus DeliveryStatus { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus { New, Bill, Closed, Deleted }

    public enum CheckSplitRequiredResult { NotRequired, NeedToSplitBetweenCashRegisters }

    public enum ProductType { Dish, Goods, Modifier, Service }

    public interface ISplitRequiredInfo
    {
        CheckSplitRequiredResult CheckSplitRequiredResult { get; }
    }

    public interface ITable
    {
        Guid Id { get; }
        int Number { get; }
    }

    public interface IProductCategory
    {
        string Name { get; }
    }

    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
        ProductType Type { get; }
        string MeasuringUnitName { get; }
        decimal Price { get; }
        IProductCategory Category { get; }
        decimal FoodValueCaloricity { get; }
        decimal FoodValueCarbohydrate { get; }
        decimal FoodValueProtein { get; }
        decimal FoodValueFat { get; }
        string Description { get; }
        string DescriptionForeign { get; }
        string ForeignName { get; }
    }

    public interface IDiscountType
    {
        Guid Id { get; }
        string Name { get; }
        bool IsActive { get; }
        bool DiscountByFlexibleSum { get; }
    }

    public interface IDiscountItem
    {
        IDiscountType DiscountType { get; }
        decimal DiscountSum { get; }
    }

    public interface IOrderRootItem
    {
        Guid Id { get; }
        bool Deleted { get; }
    }

    public interface IOrderModifierItem
    {
        Guid Id { get; }
        IProduct Product { get; }
        decimal Price { get; }
        decimal ResultSum { get; }
        bool Deleted { get; }
    }

    public interface IOrderProductItem : IOrderRootItem
    {
        IProduct Product { get; }
        decimal Amount { get; }
        decimal Price { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderCompoundItemComponent
    {
        Guid Id { get; }
        IProduct Product { get; }
        decimal Price { get; }
        decimal ResultSum { get; }
    }

    public interface IOrderCompoundItem : IOrderRootItem
    {
        decimal Amount { get; }
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
    }

    public interface IOrder : IOrderStub
    {
        int Number { get; }
        OrderStatus Status { get; }
        bool IsBanquetOrder { get; }
        DateTime OpenTime { get; }
        decimal FullSum { get; }
        decimal ResultSum { get; }
        IUser Waiter { get; }
        IOrderType OrderType { get; }
        IReadOnlyList<ITable> Tables { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        IReadOnlyList<IDiscountItem> Discounts { get; }
        IReadOnlyList<IDiscountItem> AppliedDiscounts { get; }
    }
}

namespace Resto.Front.Api.Editors.Stubs
{
    public interface IOrderStub
    {
        Guid Id { get; }
    }

    public interface IPaymentItemStub
    {
        Guid Id { get; }
    }
}

namespace Resto.Front.Api.Editors
{
    public interface IEditSession
    {
        IPaymentItemStub AddPaymentItem(decimal sum, object additionalData, IPaymentType paymentType, IOrderStub order);
        void ChangePaymentItemSum(decimal sum, decimal? cashlessSum, decimal? surchargeSum, IPaymentItemStub paymentItem, IOrderStub orderStub);
        void DeletePaymentItem(IPaymentItemStub paymentItem, IOrderStub order);
        void AddFlexibleSumDiscount(decimal sum, IDiscountType discountType, IOrderStub order);
        void DeleteDiscount(IDiscountItem discountItem, IOrderStub order);
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message) : base(message) { }
    }

    public class PaymentActionCancelledException : Exception { }

    public class PaymentTypeConfigurationException : Exception
    {
        public PaymentTypeConfigurationException(Guid paymentTypeId, string message) : base(message) { PaymentTypeId = paymentTypeId; }
        public Guid PaymentTypeId { get; }
    }

    public class EntityAlreadyInUseException : Exception { }
}
