/*
 * Implements the front API payment processor for the Jalrevex payment type. Only a few methods
 * act: CollectData validates the order and guest, OnPaymentAdded forces the payment to the order's
 * full total, and OnPaymentDeleting logs. Pay, return and cancel, and their silent forms, do
 * nothing, and CanPaySilently reports false. The order is sent to Jalrevex after closing by
 * NotificationsHandler. CollectData depends on JalrevexPlugin.CurrentScreen, which
 * NotificationsHandler keeps current.
 */
using Get.Front.Jalrevex.ApiClient.Dtos;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using System;
using System.Globalization;
using System.Text.Json;

namespace Get.Front.Jalrevex
{
    public class PaymentProcessor : IPaymentProcessor
    {
        /// <summary>
        /// Throws PaymentActionFailedException at the first failed check. The current screen must
        /// be the order pay screen, the guest data must be present, the parsed balance must not be
        /// negative, and the order's ResultSum must not exceed that balance. For example, a balance
        /// of "800.00" against a sum of 950 fails the last check.
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            var currentOrder = PluginContext.Operations.GetOrderById(orderId);
            var guestInfo = currentOrder.TryGetOrderExternalDataByKey(JalrevexPlugin.JalrevexGuestExternalDataKey);
            if (JalrevexPlugin.CurrentScreen is not IOrderPayScreen)
                throw new PaymentActionFailedException("Использование типа оплаты " + PaymentSystemKey + " возможно только на экране кассы, предоплаты не поддерживаются!");

            if (string.IsNullOrEmpty(guestInfo))
                throw new PaymentActionFailedException($"Для использования типа оплаты " + PaymentSystemKey + ", добавьте гостя на экране редактирования заказа!");

            var person = JsonSerializer.Deserialize<PersonResponse>(guestInfo);
            // Uses the same parsing as NotificationsHandler: "." is the decimal point and
            // NumberStyles.Any is allowed. Malformed text throws a parse exception instead of a
            // PaymentActionFailedException.
            var guestBalance = decimal.Parse(person.LimitKredita, System.Globalization.NumberStyles.Any, new System.Globalization.NumberFormatInfo { NumberDecimalSeparator = "." });
            if (guestBalance < decimal.Zero)
                throw new PaymentActionFailedException($"Баланс гостя {person} отрицателен {person.LimitKredita}, добавление типа оплаты невозможно!");

            if (currentOrder.ResultSum > guestBalance)
                throw new PaymentActionFailedException($"Сумма оплаты заказа {currentOrder.ResultSum} больше доступного баланса гостя {person.LimitKredita}, оплата заказа доступна только на полную сумму!");
        }

        /// <summary>
        /// No funds are moved here. The transfer to Jalrevex happens only after the order closes.
        /// </summary>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) { }
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) { }
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) { }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Resets the new payment item to the order's whole ResultSum, whatever sum was
            // entered, because only full-sum payment is supported.
            operationService.ChangePaymentItemSum(order.ResultSum, order.ResultSum, order.ResultSum, paymentItem, order, operationService.GetDefaultCredentials());
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager) { }
        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context) { }
        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context) { }
        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context) { }
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context) => false;

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            PluginLogger.Info(nameof(OnPaymentDeleting), $"Payment item was removed from order {order.Number}");
        }

        /// <summary>
        /// This key selects the active payment type in OnNavigatingToPaymentScreen and appears in
        /// the CollectData error messages.
        /// </summary>
        public string PaymentSystemKey { get; } = "Jalrevex";
        public string PaymentSystemName { get; } = "Jalrevex api";
    }
}
