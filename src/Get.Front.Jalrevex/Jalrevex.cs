/*
 * Entry point of the plugin. It registers the payment processor as a payment system, checks that
 * an active payment type exists for it, and only then wires up the order screen button, the
 * notifications handler and the bill cheque hook. Each registration goes into one static
 * CompositeDisposable, which Dispose releases. Without a payment type, or on a licence or other
 * startup error, the user sees an error message and none of the handlers are created.
 */
using Get.Front.Jalrevex.ApiClient;
using Get.Front.Jalrevex.ApiClient.Dtos;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Exceptions;
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Text.Json;
using Get.Front.Jalrevex.Properties;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using Resto.Front.Api.Data.Cheques;

namespace Get.Front.Jalrevex
{
    [PluginLicenseModuleId(21016318)]
    public class JalrevexPlugin : IFrontPlugin
    {
        /// <summary>
        /// Key under which the linked guest's JSON is stored on an order; ButtonsHandler writes and
        /// deletes it, and ChequePrintHelper reads it.
        /// </summary>
        public const string JalrevexGuestExternalDataKey = "JalrevexGuestInfo";

        public const string OrderPayedByJalrevexPaymentTypeKey = "OrderPayedByJalrevexPaymentType";
        
        private static readonly CompositeDisposable Subscribers = new();

        /// <summary>
        /// Declared before JalrevexPaymentType because static initializers run in textual order,
        /// and the payment type lookup needs this processor's PaymentSystemKey.
        /// </summary>
        public static PaymentProcessor JalrevexPaymentProcessor { get; } = new();

        /// <summary>
        /// Resolved once, when the class is first used and so before the constructor registers the
        /// payment system. It holds the first active payment type for the processor's key, or null
        /// when none is configured.
        /// </summary>
        public static IPaymentType JalrevexPaymentType { get; } =
            PluginContext.Operations.GetActivePaymentTypes(JalrevexPaymentProcessor.PaymentSystemKey)
                .FirstOrDefault();

        public static IScreen CurrentScreen { get; set; }
        
        public JalrevexPlugin()
        {
            try
            {
                var registration =
                    PluginContext.Operations.RegisterPaymentSystem(JalrevexPaymentProcessor,
                        paymentSystemHasInternalPaymentScreen: false);
                Subscribers.Add(registration);

                // When no payment type is found, the plugin asks the host to shut down and
                // returns, so only the payment system registration is in Subscribers.
                if (!ValidatePaymentType())
                {
                    PluginContext.Operations.AddErrorMessage(
                        $"Не настроен тип оплаты Jalrevex, настройте тип оплаты в iiko office и повторите попытку!", nameof(JalrevexPlugin));
                    PluginLogger.Info(nameof(JalrevexPlugin),
                        $"The Jalrevex payment type is not configured, set up the payment type in iiko office and try again!");
                    PluginContext.Shutdown();
                    return;
                }

                Subscribers.Add(new ButtonsHandler());
                Subscribers.Add(new NotificationsHandler());
                Subscribers.Add(PluginContext.Notifications.BillChequePrinting.Subscribe(ChequePrintHelper.BillChequePrinted));
                PluginContext.Operations.AddNotificationMessage("Плагин успешно запущен!", nameof(JalrevexPlugin));
            }
            catch (LicenseRestrictionException)
            {
                // The id in these messages repeats the value of the PluginLicenseModuleId
                // attribute, so the two must change together.
                PluginContext.Log.Error($"Licence for plugin mismatch, expected id: {21016318}");
                PluginContext.Operations.AddErrorMessage(
                    $"Для плагина {nameof(JalrevexPlugin)} нет лицензии с id: {21016318}. Пожалуйста обратитесь в службу технической поддержки!",
                    nameof(JalrevexPlugin));
            }
            catch (Exception e)
            {
                PluginContext.Operations.AddErrorMessage(
                    $"Непредвиденная ошибка при запуске {nameof(JalrevexPlugin)}. Пожалуйста обратитесь в службу технической поддержки!",
                    nameof(JalrevexPlugin));
                PluginContext.Log.Error($"Got {e.GetType().Name} in {nameof(JalrevexPlugin)}", e);
            }
        }
        
        private bool ValidatePaymentType()
        {
            return JalrevexPaymentType != null;
        }
        
        public void Dispose()
        {
            Subscribers?.Dispose();
        }
    }
}
