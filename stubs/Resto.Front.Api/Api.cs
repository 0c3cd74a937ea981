// Stand-in of the iikoFront plug-in API (Resto.Front.Api), which no registry serves: only the types and
// members that the Get.Front.Jalrevex plug-in calls, written from its calls. Host.cs holds the in-memory host.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable { }

    public static class PluginContext
    {
        public static IOperationService Operations { get; internal set; }
        public static INotificationService Notifications { get; internal set; }
        public static ILog Log { get; internal set; }

        public static void Shutdown()
        {
            if (Operations is Host.FrontHost host)
                host.ShutdownRequested = true;
        }
    }

    public interface ILog
    {
        void Info(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface IOperationService
    {
        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor, bool paymentSystemHasInternalPaymentScreen);
        IEnumerable<IPaymentType> GetActivePaymentTypes(string paymentSystemKey);
        IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder, IOperationService, IViewManager)> callback, string iconGeometry);
        void AddNotificationMessage(string message, string source);
        void AddWarningMessage(string message, string source);
        void AddErrorMessage(string message, string source, TimeSpan? timeout = null);
        IOrder GetOrderById(Guid orderId);
        IEnumerable<IOrder> GetOrders(bool includeDeleted, bool includeClosed);
        ITerminal GetHostTerminal();
        ITerminalsGroup GetHostTerminalsGroup();
        ICredentials GetDefaultCredentials();
        string TryGetOrderExternalDataByKey(IOrder order, string key);
        void AddOrderExternalData(string key, string value, bool useUnsafeUpdate, IOrder order, ICredentials credentials);
        void DeleteOrderExternalData(string key, IOrder order, ICredentials credentials);
        void ChangePaymentItemSum(decimal sum, decimal chequeSum, decimal orderSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        IEditSession CreateEditSession();
        void SubmitChanges(IEditSession editSession, ICredentials credentials);
    }

    public interface IEditSession
    {
        IPaymentItem AddPaymentItem(decimal sum, object additionalData, IPaymentType paymentType, IOrder order, IOrderGuestItemStub orderGuest);
        void ChangePaymentItemSum(decimal sum, decimal chequeSum, decimal orderSum, IPaymentItem paymentItem, IOrder order);
    }

    public interface INotificationService
    {
        IObservable<IScreen> ScreenChanged { get; }
        IObservable<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)> NavigatingToPaymentScreen { get; }
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        IObservable<(IOrder, IReadOnlyCollection<IPaymentItem>, IOperationService, IViewManager)> BeforeDoCheque { get; }
        RequestHandlers<Guid, BillCheque> BillChequePrinting { get; }
    }

    /// <summary>Handlers that answer a host's request: each subscribed handler is asked in turn.</summary>
    public sealed class RequestHandlers<TRequest, TResponse>
    {
        private readonly List<Func<TRequest, TResponse>> handlers = new List<Func<TRequest, TResponse>>();

        public IDisposable Subscribe(Func<TRequest, TResponse> handler)
        {
            handlers.Add(handler);
            return System.Reactive.Disposables.Disposable.Create(() => handlers.Remove(handler));
        }

        internal List<TResponse> Request(TRequest request) => handlers.ConvertAll(handler => handler(request));
    }
}

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) => ModuleId = moduleId;
        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class LicenseRestrictionException : Exception
    {
        public LicenseRestrictionException(string message) : base(message) { }
    }

    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message) : base(message) { }
    }
}

namespace Resto.Front.Api.Extensions
{
    public static class OrderExtensions
    {
        public static string TryGetOrderExternalDataByKey(this IOrder order, string key) =>
            PluginContext.Operations.TryGetOrderExternalDataByKey(order, key);
    }
}

namespace Resto.Front.Api.Data.Cheques
{
    public class BillCheque
    {
        public XElement AfterFooter { get; set; }
    }
}

namespace Resto.Front.Api.Data.Common
{
    public enum EntityEventType { Created, Updated }

    public class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(EntityEventType eventType, T entity)
        {
            EventType = eventType;
            Entity = entity;
        }

        public EntityEventType EventType { get; }
        public T Entity { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus { New, Closed }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        Guid LastChangedTerminalId { get; }
        decimal FullSum { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
        IReadOnlyList<IDiscountItem> AppliedDiscounts { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
    }

    public interface IDiscountItem
    {
        decimal DiscountSum { get; }
    }

    public interface IProduct
    {
        string Name { get; }
        Taxes.ITaxCategory TaxCategory { get; }
    }

    public interface IOrderItemComment
    {
        string Comment { get; }
    }

    public interface IOrderModifierItem
    {
        decimal Price { get; }
        decimal Amount { get; }
        decimal ResultSum { get; }
        bool Deleted { get; }
    }

    public interface IOrderRootItem
    {
        bool Deleted { get; }
    }

    public interface IOrderProductItem : IOrderRootItem
    {
        IProduct Product { get; }
        decimal Price { get; }
        decimal Amount { get; }
        decimal ResultSum { get; }
        IOrderItemComment Comment { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderCompoundItemComponent
    {
        IProduct Product { get; }
        decimal Price { get; }
        decimal ResultSum { get; }
    }

    public interface IOrderCompoundItem : IOrderRootItem
    {
        IOrderCompoundItemComponent PrimaryComponent { get; }
        decimal Amount { get; }
        IOrderItemComment Comment { get; }
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
    }

    public interface IOrderServiceItem : IOrderRootItem
    {
        IProduct Service { get; }
        decimal Price { get; }
        decimal ResultSum { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IPointOfSale { }

    public interface ITerminal
    {
        Guid Id { get; }
    }

    public interface ITerminalsGroup
    {
        string Name { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public interface IPaymentType { }

    public interface IPaymentItem
    {
        IPaymentType Type { get; }
    }

    public interface IPaymentDataContext { }

    public interface IPaymentProcessor
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
    }
}

namespace Resto.Front.Api.Data.Screens
{
    public interface IScreen { }

    public interface IOrderPayScreen : IScreen { }
}

namespace Resto.Front.Api.Data.Security
{
    public interface IUser { }

    public interface ICredentials { }
}

namespace Resto.Front.Api.Data.Taxes
{
    public interface ITaxCategory
    {
        string Name { get; }
        decimal VatPercent { get; }
        bool IsCalculated { get; }
    }
}

namespace Resto.Front.Api.Data.View
{
    public enum NumericInputMode { Text }

    public class ExtendedInputDialogSettings
    {
        public bool EnableCardSlider { get; set; }
        public NumericInputMode NumericInputMode { get; set; }
        public string TabTitleNumericString { get; set; }
    }

    public interface IInputDialogResult { }

    public class StringInputDialogResult : IInputDialogResult
    {
        public StringInputDialogResult(string result) => Result = result;
        public string Result { get; }
    }

    public class CardInputDialogResult : IInputDialogResult
    {
        public CardInputDialogResult(string track2) => Track2 = track2;
        public string Track2 { get; }
    }
}

namespace Resto.Front.Api.Editors.Stubs
{
    public interface IOrderGuestItemStub { }
}

namespace Resto.Front.Api.OperationContexts
{
    public interface INavigatingToPaymentScreenOperationContext { }
}

namespace Resto.Front.Api.UI
{
    public interface IReceiptPrinter { }

    public interface IViewManager
    {
        int ShowChooserPopup(string title, IReadOnlyList<string> items);
        IInputDialogResult ShowExtendedKeyboardDialog(string title, string initialText, bool allowEmptyInput);
        IInputDialogResult ShowExtendedInputDialog(string title, string message, ExtendedInputDialogSettings settings);
        void ShowErrorPopup(string message);
    }
}
