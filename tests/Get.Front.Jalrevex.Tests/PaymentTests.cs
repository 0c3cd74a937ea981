using System.Linq;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Host;
using Xunit;

namespace Get.Front.Jalrevex.Tests
{
    // The Jalrevex payment on the way to the payment screen, its rules, and the mark before the cheque.
    public class PaymentTests : FrontTest
    {
        [Fact]
        public void GoingToPayAddsTheWholeOrderAsOneJalrevexPayment()
        {
            var order = Front.Order(Front.Petrov, Front.Product("Стейк", 450, 2));

            Host.GoToPaymentScreen(order);
            // A second visit to the payment screen must not add a second payment, and the sum is
            // 450 × 2 = 900.
            Host.GoToPaymentScreen(order);

            var payment = Assert.Single(order.Payments);
            Assert.Same(Front.Jalrevex, payment.Type);
            Assert.Equal(900m, payment.Sum);
        }

        [Fact]
        public void GoingToPayWithAShortBalanceOrWithoutAGuestAddsNothing()
        {
            // 450 × 3 = 1350 exceeds Petrov's balance of 1000, while the order without a guest is
            // refused silently, so only one message is expected.
            var shortBalance = Front.Order(Front.Petrov, Front.Product("Стейк", 450, 3));
            var withoutGuest = Front.Order(null, Front.Product("Стейк", 450));
            // Only the messages shown by the two calls below are compared.
            var shown = Host.ViewManager.Shown.Count;

            Host.GoToPaymentScreen(shortBalance);
            Host.GoToPaymentScreen(withoutGuest);

            Assert.Empty(shortBalance.Payments);
            Assert.Empty(withoutGuest.Payments);
            // Newlines are normalised so the expectation holds on any platform.
            Assert.Equal(new[] { "Баланс гостя Петров Пётр Петрович 1000 руб. меньше общей суммы заказа 1350 руб.\nДобавление оплаты невозможно!" },
                Host.ViewManager.Shown.Skip(shown).Select(m => m.Replace(System.Environment.NewLine, "\n")));
        }

        [Fact]
        public void CollectDataRefusesEachCaseWithItsOwnMessage()
        {
            var processor = JalrevexPlugin.JalrevexPaymentProcessor;
            string Refusal(Order order) =>
                Assert.Throws<PaymentActionFailedException>(() => processor.CollectData(order.Id, default, null, null, Host.ViewManager, null)).Message;
            var covered = Front.Order(Front.Ivanov, Front.Product("Суп", 300));
            var withoutGuest = Front.Order(null, Front.Product("Суп", 300));
            var negative = Front.Order(Front.Petrova, Front.Product("Суп", 300));
            var overBalance = Front.Order(Front.Petrov, Front.Product("Суп", 300, 4));

            PressJalrevex(covered, -1); // the cashier is on the order edit screen
            Assert.Contains("возможно только на экране кассы", Refusal(covered));
            // Opening the payment screen gets past the screen check, so the missing guest is what
            // refuses.
            Host.GoToPaymentScreen(withoutGuest);
            Assert.Contains("добавьте гостя", Refusal(withoutGuest));
            Assert.Contains("Баланс гостя Петрова Анна Сергеевна отрицателен -150.00", Refusal(negative));
            // 300 × 4 = 1200 against Petrov's 1000.
            Assert.Contains("Сумма оплаты заказа 1200 больше доступного баланса гостя 1000", Refusal(overBalance));
            // With the payment screen now open, the covered order must pass without throwing.
            processor.CollectData(covered.Id, default, null, null, Host.ViewManager, null);
        }

        [Fact]
        public void AnAddedPaymentGetsTheOrderSum()
        {
            var order = Front.Order(Front.Ivanov, Front.Product("Суп", 300), Front.Product("Чай", 80));
            var session = Host.CreateEditSession();
            // The 100 is deliberate: OnPaymentAdded must replace it with 300 + 80 = 380.
            var payment = session.AddPaymentItem(100, null, Front.Jalrevex, order, null);
            Host.SubmitChanges(session, null);

            JalrevexPlugin.JalrevexPaymentProcessor.OnPaymentAdded(order, payment, null, Host, null, Host.ViewManager, null);

            Assert.Equal(380m, Assert.Single(order.Payments).Sum);
        }

        [Fact]
        public void BeforeTheChequeOnlyAnOrderPaidByJalrevexIsMarked()
        {
            var byJalrevex = Front.Order(Front.Ivanov, Front.Product("Суп", 300));
            var byCash = Front.Order(Front.Ivanov, Front.Product("Суп", 300));
            Host.GoToPaymentScreen(byJalrevex);
            var session = Host.CreateEditSession();
            session.AddPaymentItem(300, null, Front.Cash, byCash, null);
            Host.SubmitChanges(session, null);

            Host.CloseOrder(byJalrevex);
            Host.CloseOrder(byCash);

            Assert.Equal("True", Host.TryGetOrderExternalDataByKey(byJalrevex, JalrevexPlugin.OrderPayedByJalrevexPaymentTypeKey));
            Assert.Null(Host.TryGetOrderExternalDataByKey(byCash, JalrevexPlugin.OrderPayedByJalrevexPaymentTypeKey));
            // The sending message arrives later, so it is awaited rather than asserted at once.
            Front.WaitFor(() => Messages.Any(m => m.Contains($"Заказ №{byJalrevex.Number} был успешно отправлен")));
        }
    }
}
