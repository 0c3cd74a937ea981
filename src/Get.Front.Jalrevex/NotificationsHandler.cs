/*
 * Connects the plugin to front-office notifications for orders paid through the Jalrevex payment
 * type. The constructor records which orders are already closed and then subscribes to four event
 * streams. The handlers do three jobs: they track the current screen for the payment processor,
 * they add a full-sum Jalrevex payment when the payment screen opens, and they mark the order
 * before the cheque is printed. Once an order closes on this terminal, it is sent to the Jalrevex
 * server. All subscriptions share one CompositeDisposable, and Dispose releases them together.
 */
using Get.Front.Jalrevex.ApiClient;
using Get.Front.Jalrevex.ApiClient.Dtos;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Text.Json;

namespace Get.Front.Jalrevex
{
    public class NotificationsHandler : IDisposable
    {
        private readonly CompositeDisposable _subscribers;
        /// <summary>
        /// Holds only the id of the order most recently passed to OnOrderClosed. A second call for
        /// that same id returns before anything is sent.
        /// </summary>
        private Guid _currentProcessedClosedOrderId;
        /// <summary>
        /// Seeded with orders that are already closed when the handler is built. The OrderChanged
        /// chain skips any id in this list, and its Do step adds each order that passes. Later
        /// update events for an already sent order are therefore filtered out.
        /// </summary>
        private List<Guid> _closedOrdersIds;
        public NotificationsHandler()
        {
            // Keeps only the orders the API returns with Closed status, so orders closed before
            // the plugin started are never sent.
            _closedOrdersIds = PluginContext.Operations.GetOrders(false, true).Where(i => i.Status == OrderStatus.Closed).Select(o => o.Id).ToList();
            _subscribers = new CompositeDisposable();
            // Stores every screen change in JalrevexPlugin.CurrentScreen, which
            // PaymentProcessor.CollectData reads to allow payment only on the order pay screen.
            _subscribers.Add(PluginContext.Notifications.ScreenChanged.Subscribe(screen => JalrevexPlugin.CurrentScreen = screen));
            _subscribers.Add(PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(OnNavigatingToPaymentScreen));
            // The filters run in order. An event passes only if it is an update, the order has not
            // been seen yet, it was last changed on this terminal, it carries guest data, it has a
            // Jalrevex payment, and it is closed. The terminal check means only the terminal that
            // closed the order sends it.
            _subscribers.Add(PluginContext.Notifications.OrderChanged.Where(e => e.EventType == Resto.Front.Api.Data.Common.EntityEventType.Updated)
                .Select(e => e.Entity)
                .Where(o => !_closedOrdersIds.Contains(o.Id))
                .Where(o => o.LastChangedTerminalId.Equals(PluginContext.Operations.GetHostTerminal().Id))
                .Where(o => !string.IsNullOrEmpty(o.TryGetOrderExternalDataByKey(JalrevexPlugin.JalrevexGuestExternalDataKey)))
                .Where(o => o.Payments.Any(p => p.Type.Equals(JalrevexPlugin.JalrevexPaymentType)))
                .Where(o => o.Status == OrderStatus.Closed)
                .Do(o => _closedOrdersIds.Add(o.Id))
                .Subscribe(OnOrderClosed));
            _subscribers.Add(PluginContext.Notifications.BeforeDoCheque.Subscribe(OnBeforeDoCheque));
        }

        /// <summary>
        /// Runs before the cheque is printed. If the order's payments include a Jalrevex item, it
        /// stores "True" under OrderPayedByJalrevexPaymentTypeKey in the order's external data.
        /// SingleOrDefault throws if two Jalrevex items are present, so the else branch is reached
        /// only when there are none.
        /// </summary>
        private void OnBeforeDoCheque((IOrder Order, IReadOnlyCollection<IPaymentItem> Payments, IOperationService OperationService, IViewManager ViewManager) context)
        {
            var order = context.Order;
            var jalrevexPaymentItem = context.Payments.SingleOrDefault(p => p.Type.Equals(JalrevexPlugin.JalrevexPaymentType));
            if (jalrevexPaymentItem is not null)
            {
                context.OperationService.AddOrderExternalData(
                    JalrevexPlugin.OrderPayedByJalrevexPaymentTypeKey,
                    true.ToString(), 
                    true, 
                    order,
                    PluginContext.Operations.GetDefaultCredentials());
            }
            else
            {
                PluginLogger.Info("OnBeforeDoCheque", $"Order id: {order.Id} number: {order.Number} have not single jalrevex payment type or don't have any order jalrevex payment items!");
            }
        }

        /// <summary>
        /// Parses the guest JSON stored on the order and posts the order with the guest's OrderID.
        /// A Success value of 1 shows a notification, and any other value shows the server's error
        /// code and text. Because the method is async void, every exception is caught here,
        /// including from deserialization or the network call.
        /// </summary>
        private async void OnOrderClosed(IOrder order)
        {
            try
            {
                if (_currentProcessedClosedOrderId == order.Id)
                    return;

                _currentProcessedClosedOrderId = order.Id;
                var person = JsonSerializer.Deserialize<PersonResponse>(order.TryGetOrderExternalDataByKey(JalrevexPlugin.JalrevexGuestExternalDataKey));
                var response = await ApiClient.ApiClient.Instance.SendClosedOrderAsync(order, person.OrderID);
                if (response.Success == 1)
                {
                    PluginContext.Operations.AddNotificationMessage($"Заказ №{order.Number} был успешно отправлен на сервер Jalrevex",
                        $"{nameof(JalrevexPlugin)}");
                    PluginLogger.Info("OnOrderClosed",
                        $"Order {order.Number} {order.Id} was successfully send in Jalrevex!");
                }
                else
                {
                    PluginContext.Operations.AddErrorMessage($"Заказ №{order.Number} не удалось отправить на сервер Jalrevex" + Environment.NewLine +
                        $"Code:{response.ErrorCode} Message:{response.ErrorText}",
                        $"{nameof(JalrevexPlugin)}");
                    PluginLogger.Info("OnOrderClosed", $"Order {order.Number} {order.Id} not sent send in Jalrevex, because get not successful response!");
                }
            }
            catch (Exception e)
            {
                PluginLogger.Error(nameof(NotificationsHandler), "Got exception in OnOrderClosed", e);
                PluginContext.Operations.AddErrorMessage($"Заказ №{order.Number} не удалось отправить на сервер Jalrevex" + Environment.NewLine + e.Message,
                    $"{nameof(JalrevexPlugin)}");
            }
        }

        /// <summary>
        /// Adds a Jalrevex payment for the order's full ResultSum when the guest's credit limit
        /// covers it. For example, a LimitKredita of "1500.50" and a sum of 1200 adds a payment of
        /// 1200, while "1000.00" against 1200 shows an error popup instead.
        /// </summary>
        private void OnNavigatingToPaymentScreen(
            (
                IOrder Order,
                Resto.Front.Api.Data.Organization.IPointOfSale,
                IOperationService OperationService,
                Resto.Front.Api.UI.IViewManager ViewManager,
                Resto.Front.Api.OperationContexts.INavigatingToPaymentScreenOperationContext
                ) tuple)
        {
            try
            {
                // Looks up the first active payment type registered under the processor's
                // PaymentSystemKey.
                var paymentType = tuple.OperationService.GetActivePaymentTypes(JalrevexPlugin.JalrevexPaymentProcessor.PaymentSystemKey).FirstOrDefault();
                // Returns early if a Jalrevex payment is already present, so reopening the payment
                // screen does not add a second payment item.
                if (tuple.Order.Payments.Any(p => p.Type.Equals(JalrevexPlugin.JalrevexPaymentType)))
                {
                    PluginLogger.Info("OnNavigatingToPaymentScreen", "The payment type has already been added");
                    return;
                }

                var guestInfo = tuple.Order.TryGetOrderExternalDataByKey(JalrevexPlugin.JalrevexGuestExternalDataKey);
                if (string.IsNullOrEmpty(guestInfo))
                {
                    PluginLogger.Info("OnNavigatingToPaymentScreen", $"Can't find external data in order {tuple.Order.Number}, he was skiped!");
                    return;
                }

                var person = JsonSerializer.Deserialize<PersonResponse>(guestInfo);
                // The NumberFormatInfo uses "." as the decimal point and "," as the default group
                // separator, so "1,200.50" parses to 1200.50. Invalid or null text throws, and the
                // catch below logs it.
                var guestBalance = decimal.Parse(person.LimitKredita, System.Globalization.NumberStyles.Any, new System.Globalization.NumberFormatInfo { NumberDecimalSeparator = "." });
                if (guestBalance >= tuple.Order.ResultSum)
                {
                    // The payment is added and its sum set within one edit session, and the
                    // changes take effect only when SubmitChanges runs with the default
                    // credentials.
                    var session = tuple.OperationService.CreateEditSession();
                    var paymentItem = session.AddPaymentItem(tuple.Order.ResultSum, null, paymentType, tuple.Order, (IOrderGuestItemStub)null);
                    
                    session.ChangePaymentItemSum(tuple.Order.ResultSum, tuple.Order.ResultSum, tuple.Order.ResultSum, paymentItem, tuple.Order);
                    tuple.OperationService.SubmitChanges(session, tuple.OperationService.GetDefaultCredentials());
                }
                else
                {
                    tuple.ViewManager.ShowErrorPopup($"Баланс гостя {person} {person.LimitKredita} руб. меньше общей суммы заказа {tuple.Order.ResultSum} руб." + Environment.NewLine + "Добавление оплаты невозможно!");
                }
            }
            catch (Exception e)
            {
                PluginLogger.Error(nameof(NotificationsHandler), "Got exception in OnNavigatingToPaymentScreen", e);
            }
        }

        public void Dispose()
        {
            // Disposing the composite unsubscribes every handler the constructor added.
            _subscribers?.Dispose();
        }
    }
}
