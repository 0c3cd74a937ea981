using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Get.Front.Jalrevex.Properties;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Host;
using Xunit;

namespace Get.Front.Jalrevex.Tests
{
    // API failures: the plug-in reads its settings once, at its first request, so each case is a run of its own
    // (an application domain of its own) that starts with the settings of the case.
    public class ApiFailureTests
    {
        [Theory]
        [InlineData("wrong token", "error: Ошибка при отправке запроса. Проверьте интернет соединение и  правильность введенных данных в конфигурационном файле плагина!",
            "Code:500 Message:Не удалось получить успешный ответ от сервера Jalrevex!\nStatus code:Unauthorized")]
        [InlineData("unreachable", "error: Ошибка при отправке запроса. Проверьте интернет соединение!",
            "Code:500 Message:")]
        [InlineData("malformed", "error: Ошибка при отправке запроса. Проверьте правильность формата адреса сервера в конфигурационном файле плагина!", "Invalid URI")]
        public void EachFailureReachesTheCashier(string failure, string checkInMessage, string sendMessage)
        {
            var baseUrl = failure switch
            {
                "wrong token" => Front.BaseUrl,
                "unreachable" => Front.FreeBaseUrl(),
                _ => "demo2.jalrevex.ru iikoapi"
            };
            var domain = AppDomain.CreateDomain(failure, null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // FreshRun derives from MarshalByRefObject, so this is a proxy: CheckInAndSend
                // runs inside the new domain and only its List<string> result crosses back.
                var run = (FreshRun)domain.CreateInstanceAndUnwrap(typeof(FreshRun).Assembly.FullName, typeof(FreshRun).FullName);
                // Only the "wrong token" case gets a wrong token, so in the other two cases the
                // failure comes from the URL alone.
                var messages = run.CheckInAndSend(baseUrl, failure == "wrong token" ? "other-token" : Front.Token);

                Assert.Equal(checkInMessage, messages[0]);
                // StartsWith lets the send error carry further text after the expected code and
                // message.
                Assert.StartsWith($"error: Заказ №1 не удалось отправить на сервер Jalrevex{Environment.NewLine}{sendMessage}", messages.Last());
            }
            finally
            {
                // Unloading in finally also runs when an assertion throws, so a failed case does
                // not leave its domain loaded.
                AppDomain.Unload(domain);
            }
        }
    }

    /// <summary>A run of the plug-in's handlers in a fresh application domain, with the host's stand-in.</summary>
    public class FreshRun : MarshalByRefObject
    {
        public List<string> CheckInAndSend(string baseUrl, string hotelToken)
        {
            var host = new FrontHost("Ресторан");
            host.PaymentTypes.Add(new PaymentType { Name = "Jalrevex", PaymentSystemKey = "Jalrevex", IsActive = true });
            Settings.Default.BaseUrl = baseUrl;
            Settings.Default.HotelToken = hotelToken;
            var order = host.CreateOrder();
            order.Items.Add(new ProductItem { Product = new Product { Name = "Кофе" }, Price = 150, ResultSum = 150 });
            using (new ButtonsHandler())
            {
                // The answers are the check-in action, room search (both first in their choosers)
                // and room A101; the search fails with this case's settings, so the guest is
                // stored by hand below.
                host.ViewManager.Answers.Enqueue(0);
                host.ViewManager.Answers.Enqueue(0);
                host.ViewManager.Answers.Enqueue(new StringInputDialogResult("A101"));
                host.PressOrderEditScreenButton("Jalrevex", order);
            }
            // The guest was checked in before the plug-in started with these settings.
            host.AddOrderExternalData(JalrevexPlugin.JalrevexGuestExternalDataKey, "{\"OrderID\":\"A-1\",\"LimitKredita\":\"500\"}", true, order, null);
            using (new NotificationsHandler())
            {
                host.GoToPaymentScreen(order);
                host.CloseOrder(order);
                // Polls up to 500 times 20 ms, about 10 s, for the send error; Last() relies on
                // the check-in error already being among the messages.
                for (var wait = 0; wait < 500 && !host.Messages.Last().StartsWith("error: Заказ"); wait++)
                    Thread.Sleep(20);
            }
            return host.Messages.ToList();
        }
    }
}
