using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Disposables;
using System.Text.Json;
using System.Threading;
using Get.Front.Jalrevex.Properties;
using Jalrevex.Server;
using Resto.Front.Api;
using Resto.Front.Api.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Get.Front.Jalrevex.Tests
{
    /// <summary>
    /// One stand-in host for the whole run, as the plug-in reads its payment type once, and one Jalrevex
    /// stand-in server that the plug-in's settings point at before its first request.
    /// </summary>
    internal static class Front
    {
        public const string Token = "hotel-token";
        /// <summary>
        /// Static field initializers run in textual order before the static constructor body, so
        /// BaseUrl, the payment types and the guests exist when it runs.
        /// </summary>
        public static readonly string BaseUrl = FreeBaseUrl();
        public static readonly FrontHost Host;
        public static readonly PaymentType Jalrevex = new PaymentType { Name = "Jalrevex", PaymentSystemKey = "Jalrevex", IsActive = true };
        public static readonly PaymentType Cash = new PaymentType { Name = "Наличные", PaymentSystemKey = "Cash", IsActive = true };
        public static readonly IDictionary<string, string> Ivanov = Guest("Иванов Иван Иванович", "A101", "CARD-1", "A-1", "5000.50");
        public static readonly IDictionary<string, string> Petrov = Guest("Петров Пётр Петрович", "202", "CARD-2", "A-2", "1000");
        public static readonly IDictionary<string, string> Petrova = Guest("Петрова Анна Сергеевна", "202", ";777=123?", "A-3", "-150.00");
        public static readonly JalrevexServer Server;

        static Front()
        {
            Host = new FrontHost("Бар у бассейна");
            // An inactive payment type with the same key sits beside the active one.
            Host.PaymentTypes.Add(new PaymentType { Name = "Jalrevex (старый)", PaymentSystemKey = "Jalrevex", IsActive = false });
            Host.PaymentTypes.Add(Jalrevex);
            Host.PaymentTypes.Add(Cash);
            // The settings are set before the server starts and before any test runs.
            Settings.Default.BaseUrl = BaseUrl;
            Settings.Default.HotelToken = Token;
            Server = new JalrevexServer(BaseUrl, Token, new[] { Ivanov, Petrov, Petrova });
        }

        public static IDictionary<string, string> Guest(string fullName, string room, string card, string orderId, string limit)
        {
            // fullName needs three space-separated words; "Иванов Иван Иванович" gives Lastname,
            // Firstname and Surname, and fewer words throw IndexOutOfRangeException.
            var names = fullName.Split(' ');
            return new Dictionary<string, string>
            {
                ["Lastname"] = names[0], ["Firstname"] = names[1], ["Surname"] = names[2], ["GuestCardID"] = card,
                ["ResourceName"] = room, ["ResourceTypeName"] = "Номер", ["ResourceTypeShortName"] = "N",
                ["OrderID"] = orderId, ["LimitKredita"] = limit
            };
        }

        public static string FreeBaseUrl()
        {
            // Port 0 lets the system pick a free port. The listener is stopped at once, so nothing
            // listens on the returned URL until a server takes it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return $"http://127.0.0.1:{port}/iikoapi";
        }

        /// <summary>An order of the host with the given items and, when one is given, the guest checked in.</summary>
        public static Order Order(IDictionary<string, string> guest, params OrderItem[] items)
        {
            var order = Host.CreateOrder();
            order.Items.AddRange(items);
            if (guest != null)
                Host.AddOrderExternalData(JalrevexPlugin.JalrevexGuestExternalDataKey, JsonSerializer.Serialize(guest), true, order, null);
            return order;
        }

        public static ProductItem Product(string name, decimal price, decimal amount = 1) =>
            new ProductItem { Product = new Product { Name = name }, Price = price, Amount = amount, ResultSum = price * amount };

        public static void WaitFor(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            // Polls every 20 ms for up to 10 seconds, and the final assertion fails the test if
            // the condition never held.
            while (!condition() && clock.Elapsed < TimeSpan.FromSeconds(10))
                Thread.Sleep(20);
            Assert.True(condition());
        }
    }

    /// <summary>A test behind the licence check: the plug-in's handlers set up as the plug-in sets them up.</summary>
    public abstract class FrontTest : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so this count marks where the current test's
        /// messages begin.
        /// </summary>
        private readonly int seenMessages = Front.Host.Messages.Count;
        private readonly CompositeDisposable handlers;

        protected FrontTest()
        {
            // The handlers are disposed in Dispose, so the next test's instance does not subscribe
            // them a second time.
            handlers = new CompositeDisposable(new ButtonsHandler(), new NotificationsHandler(),
                PluginContext.Notifications.BillChequePrinting.Subscribe(ChequePrintHelper.BillChequePrinted));
        }

        protected static FrontHost Host => Front.Host;

        /// <summary>The messages shown to the cashier since the test began.</summary>
        protected List<string> Messages => Host.Messages.Skip(seenMessages).ToList();

        /// <summary>Presses the plug-in's button on the order, the cashier answering the popups in turn.</summary>
        protected static void PressJalrevex(Order order, params object[] answers)
        {
            foreach (var answer in answers)
                Host.ViewManager.Answers.Enqueue(answer);
            Host.PressOrderEditScreenButton("Jalrevex", order);
            // Every queued answer must be used by a popup, so a test that queues more answers than
            // popups shown fails here.
            Assert.Empty(Host.ViewManager.Answers);
        }

        protected static string GuestOf(Order order) =>
            Host.TryGetOrderExternalDataByKey(order, JalrevexPlugin.JalrevexGuestExternalDataKey);

        public void Dispose() => handlers.Dispose();
    }
}
