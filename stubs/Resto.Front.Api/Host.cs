// Stand-in of the iikoFront host: a plain in-memory host that keeps orders, payment types, the messages shown
// to the cashier and the log, and raises the host's notifications when its methods are called as a cashier
// would act (press a button, go to the payment screen, close an order, print a bill). It rebuilds no POS and
// has no licence server: RegisterPaymentSystem never grants a licence.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.Taxes;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.Host
{
    /// <summary>The host, which is also its own terminal (of the terminal group it is given) and default credentials.</summary>
    public class FrontHost : IOperationService, INotificationService, ILog, ITerminal, ITerminalsGroup, ICredentials
    {
        private readonly List<string> messages = new List<string>();
        private readonly List<string> log = new List<string>();
        private readonly List<Order> orders = new List<Order>();
        private readonly Subject<IScreen> screenChanged = new Subject<IScreen>();
        private readonly Subject<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)> navigatingToPaymentScreen =
            new Subject<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)>();
        private readonly Subject<EntityChangedEventArgs<IOrder>> orderChanged = new Subject<EntityChangedEventArgs<IOrder>>();
        private readonly Subject<(IOrder, IReadOnlyCollection<IPaymentItem>, IOperationService, IViewManager)> beforeDoCheque =
            new Subject<(IOrder, IReadOnlyCollection<IPaymentItem>, IOperationService, IViewManager)>();

        public FrontHost(string terminalsGroupName)
        {
            Name = terminalsGroupName;
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Log = this;
        }

        /// <summary>The payment types set up for the restaurant, as iiko Office would.</summary>
        public List<PaymentType> PaymentTypes { get; } = new List<PaymentType>();
        public Dictionary<string, Action<(IOrder, IOperationService, IViewManager)>> Buttons { get; } =
            new Dictionary<string, Action<(IOrder, IOperationService, IViewManager)>>();
        public ViewManager ViewManager { get; } = new ViewManager();
        public bool ShutdownRequested { get; internal set; }
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; }

        /// <summary>Each message shown to the cashier, as "notification: ...", "warning: ..." or "error: ...".</summary>
        public IReadOnlyList<string> Messages { get { lock (messages) return messages.ToArray(); } }
        public IReadOnlyList<string> LogLines { get { lock (log) return log.ToArray(); } }

        public IObservable<IScreen> ScreenChanged => screenChanged;
        public IObservable<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)> NavigatingToPaymentScreen => navigatingToPaymentScreen;
        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => orderChanged;
        public IObservable<(IOrder, IReadOnlyCollection<IPaymentItem>, IOperationService, IViewManager)> BeforeDoCheque => beforeDoCheque;
        public RequestHandlers<Guid, BillCheque> BillChequePrinting { get; } = new RequestHandlers<Guid, BillCheque>();

        public Order CreateOrder()
        {
            var order = new Order(orders.Count + 1, Id);
            orders.Add(order);
            orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(EntityEventType.Created, order));
            return order;
        }

        /// <summary>The cashier presses a plug-in's button on the edit screen of the order.</summary>
        public void PressOrderEditScreenButton(string caption, Order order)
        {
            screenChanged.OnNext(new OrderEditScreen());
            Buttons[caption]((order, this, ViewManager));
        }

        public void GoToPaymentScreen(Order order)
        {
            navigatingToPaymentScreen.OnNext((order, null, this, ViewManager, null));
            screenChanged.OnNext(new OrderPayScreen());
        }

        /// <summary>The cashier closes the order: its cheque is printed, then the order is closed on this terminal.</summary>
        public void CloseOrder(Order order)
        {
            beforeDoCheque.OnNext((order, order.Payments, this, ViewManager));
            order.Status = OrderStatus.Closed;
            Changed(order);
        }

        public IReadOnlyList<BillCheque> PrintBill(Order order) => BillChequePrinting.Request(order.Id);

        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor, bool paymentSystemHasInternalPaymentScreen) =>
            throw new LicenseRestrictionException("No licence for the plug-in: this host has no licence server.");

        public IEnumerable<IPaymentType> GetActivePaymentTypes(string paymentSystemKey) =>
            PaymentTypes.Where(type => type.IsActive && type.PaymentSystemKey == paymentSystemKey);

        /// <summary>
        /// This stub ignores iconGeometry and draws nothing: it only stores the callback in
        /// Buttons, where PressOrderEditScreenButton finds it. iikoFront adds a visible button with
        /// that icon.
        /// </summary>
        public IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder, IOperationService, IViewManager)> callback, string iconGeometry)
        {
            Buttons.Add(caption, callback);
            return Disposable.Create(() => Buttons.Remove(caption));
        }

        public void AddNotificationMessage(string message, string source) => Show("notification", message);
        public void AddWarningMessage(string message, string source) => Show("warning", message);
        /// <summary>
        /// This stub ignores the timeout and source and only records the text in Messages, while
        /// iikoFront shows the message on the cashier's screen.
        /// </summary>
        public void AddErrorMessage(string message, string source, TimeSpan? timeout = null) => Show("error", message);

        private void Show(string kind, string message)
        {
            lock (messages) messages.Add($"{kind}: {message}");
        }

        public void Info(string message) => Write("INFO " + message);
        public void Error(string message) => Write("ERROR " + message);
        public void Error(string message, Exception exception) => Write($"ERROR {message} {exception}");

        private void Write(string line)
        {
            lock (log) log.Add(line);
        }

        public IOrder GetOrderById(Guid orderId) => orders.Single(order => order.Id == orderId);

        /// <summary>
        /// This stub ignores includeDeleted and filters only on closed status, while iikoFront
        /// leaves deleted orders out unless includeDeleted is true.
        /// </summary>
        public IEnumerable<IOrder> GetOrders(bool includeDeleted, bool includeClosed) =>
            orders.Where(order => includeClosed || order.Status != OrderStatus.Closed);

        public ITerminal GetHostTerminal() => this;
        public ITerminalsGroup GetHostTerminalsGroup() => this;
        public ICredentials GetDefaultCredentials() => this;

        public string TryGetOrderExternalDataByKey(IOrder order, string key) =>
            Find(order).ExternalData.TryGetValue(key, out var value) ? value : null;

        public void AddOrderExternalData(string key, string value, bool useUnsafeUpdate, IOrder order, ICredentials credentials)
        {
            Find(order).ExternalData[key] = value;
            Changed(order);
        }

        public void DeleteOrderExternalData(string key, IOrder order, ICredentials credentials)
        {
            Find(order).ExternalData.Remove(key);
            Changed(order);
        }

        public void ChangePaymentItemSum(decimal sum, decimal chequeSum, decimal orderSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials)
        {
            ((PaymentItem)paymentItem).Sum = sum;
            Changed(order);
        }

        public IEditSession CreateEditSession() => new EditSession();

        public void SubmitChanges(IEditSession editSession, ICredentials credentials)
        {
            var session = (EditSession)editSession;
            session.Changes.ForEach(change => change.Apply(Find(change.Order)));
            session.Changes.Select(change => change.Order.Id).Distinct().ToList().ForEach(id => Changed(GetOrderById(id)));
        }

        private Order Find(IOrder order) => (Order)GetOrderById(order.Id);

        private void Changed(IOrder order)
        {
            Find(order).LastChangedTerminalId = Id;
            orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(EntityEventType.Updated, order));
        }
    }

    public class EditSession : IEditSession
    {
        internal List<(IOrder Order, Action<Order> Apply)> Changes { get; } = new List<(IOrder, Action<Order>)>();

        public IPaymentItem AddPaymentItem(decimal sum, object additionalData, IPaymentType paymentType, IOrder order, IOrderGuestItemStub orderGuest)
        {
            var item = new PaymentItem(paymentType, sum);
            Changes.Add((order, target => target.Payments.Add(item)));
            return item;
        }

        public void ChangePaymentItemSum(decimal sum, decimal chequeSum, decimal orderSum, IPaymentItem paymentItem, IOrder order) =>
            Changes.Add((order, target => ((PaymentItem)paymentItem).Sum = sum));
    }

    /// <summary>Answers each popup and dialog from the answers queued by the caller, and records what it showed.</summary>
    public class ViewManager : IViewManager
    {
        public Queue<object> Answers { get; } = new Queue<object>();
        public List<string> Shown { get; } = new List<string>();

        /// <summary>
        /// iikoFront shows this popup on the terminal and waits for the cashier's choice. This stub
        /// shows nothing: it records the title and items in Shown and returns the next queued
        /// answer cast to int. An int must be queued in Answers for each popup, and an empty queue
        /// makes Dequeue throw InvalidOperationException.
        /// </summary>
        public int ShowChooserPopup(string title, IReadOnlyList<string> items)
        {
            Shown.Add($"{title}: {string.Join(" | ", items)}");
            return (int)Answers.Dequeue();
        }

        public IInputDialogResult ShowExtendedKeyboardDialog(string title, string initialText, bool allowEmptyInput)
        {
            Shown.Add(title);
            return (IInputDialogResult)Answers.Dequeue();
        }

        /// <summary>
        /// iikoFront shows this dialog to the cashier. This stub records only the message, not the
        /// title, and reads only EnableCardSlider from the settings. A queued card answer gives
        /// null when the slider is off.
        /// </summary>
        public IInputDialogResult ShowExtendedInputDialog(string title, string message, ExtendedInputDialogSettings settings)
        {
            Shown.Add(message);
            var answer = (IInputDialogResult)Answers.Dequeue();
            return answer is CardInputDialogResult && !settings.EnableCardSlider ? null : answer;
        }

        public void ShowErrorPopup(string message) => Shown.Add(message);
    }

    public class OrderEditScreen : IScreen { }

    public class OrderPayScreen : IOrderPayScreen { }

    public class PaymentType : IPaymentType
    {
        public string Name { get; set; }
        public string PaymentSystemKey { get; set; }
        public bool IsActive { get; set; }
    }

    public class PaymentItem : IPaymentItem
    {
        public PaymentItem(IPaymentType type, decimal sum)
        {
            Type = type;
            Sum = sum;
        }

        public IPaymentType Type { get; }
        public decimal Sum { get; set; }
    }

    public class Order : IOrder
    {
        internal Order(int number, Guid terminalId)
        {
            Number = number;
            LastChangedTerminalId = terminalId;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; }
        public OrderStatus Status { get; internal set; }
        public Guid LastChangedTerminalId { get; internal set; }
        public List<IOrderRootItem> Items { get; } = new List<IOrderRootItem>();
        public List<IDiscountItem> AppliedDiscounts { get; } = new List<IDiscountItem>();
        public List<PaymentItem> Payments { get; } = new List<PaymentItem>();
        internal Dictionary<string, string> ExternalData { get; } = new Dictionary<string, string>();

        /// <summary>The sum of the items at their prices, before discounts and surcharges.</summary>
        public decimal FullSum => Items.Where(item => !item.Deleted).Sum(item => ((OrderItem)item).FullSum);

        /// <summary>The full sum less the discounts (a surcharge is a discount of a negative sum).</summary>
        public decimal ResultSum => FullSum - AppliedDiscounts.Sum(discount => discount.DiscountSum);

        IReadOnlyList<IOrderRootItem> IOrder.Items => Items;
        IReadOnlyList<IDiscountItem> IOrder.AppliedDiscounts => AppliedDiscounts;
        IReadOnlyList<IPaymentItem> IOrder.Payments => Payments;
    }

    public class Discount : IDiscountItem
    {
        public decimal DiscountSum { get; set; }
    }

    public class Product : IProduct
    {
        public string Name { get; set; }
        public ITaxCategory TaxCategory { get; set; }
    }

    public class TaxCategory : ITaxCategory
    {
        public string Name { get; set; }
        public decimal VatPercent { get; set; }
        public bool IsCalculated { get; set; }
    }

    public class ItemComment : IOrderItemComment
    {
        public string Comment { get; set; }
    }

    public class ModifierItem : IOrderModifierItem
    {
        public decimal Price { get; set; }
        public decimal Amount { get; set; } = 1;
        public decimal ResultSum { get; set; }
        public bool Deleted { get; set; }
    }

    /// <summary>A root item of an order: its full sum is its price times its amount with its modifiers.</summary>
    public abstract class OrderItem : IOrderRootItem
    {
        public bool Deleted { get; set; }
        public decimal Price { get; set; }
        public decimal Amount { get; set; } = 1;
        public decimal ResultSum { get; set; }
        public IOrderItemComment Comment { get; set; }
        public List<IOrderModifierItem> Modifiers { get; } = new List<IOrderModifierItem>();
        internal decimal FullSum => Price * Amount + Modifiers.Where(m => !m.Deleted).Sum(m => m.Price * m.Amount);
    }

    public class ProductItem : OrderItem, IOrderProductItem
    {
        public IProduct Product { get; set; }
        IReadOnlyList<IOrderModifierItem> IOrderProductItem.AssignedModifiers => Modifiers;
    }

    public class CompoundItem : OrderItem, IOrderCompoundItem, IOrderCompoundItemComponent
    {
        public IProduct Product { get; set; }
        IOrderCompoundItemComponent IOrderCompoundItem.PrimaryComponent => this;
        IReadOnlyList<IOrderModifierItem> IOrderCompoundItem.CommonModifiers => Modifiers;
    }

    public class ServiceItem : OrderItem, IOrderServiceItem
    {
        public IProduct Service { get; set; }
    }
}
