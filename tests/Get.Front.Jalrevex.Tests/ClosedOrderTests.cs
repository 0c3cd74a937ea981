using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;
using Resto.Front.Api.Host;
using Xunit;

namespace Get.Front.Jalrevex.Tests
{
    // The closed order reported to the Jalrevex stand-in server, and the guest printed on the bill.
    public class ClosedOrderTests : FrontTest
    {
        /// <summary>
        /// Single throws on none or several matches, so first-item names must be unique across the
        /// whole run.
        /// </summary>
        private static JsonElement ReceivedWith(string firstItemName) =>
            Front.Server.Received.Single(order => order.GetProperty("Items")[0].GetProperty("Name").GetString() == firstItemName);

        /// <summary>The values of the named properties, numbers without trailing zeros.</summary>
        private static string Json(JsonElement element, params string[] names) =>
            string.Join(" ", names.Select(name => element.GetProperty(name)).Select(value =>
                value.ValueKind == JsonValueKind.Number ? value.GetDecimal().ToString("0.####", CultureInfo.InvariantCulture) : value.ToString()));

        [Fact]
        public void AClosedOrderIsReportedOnceWithItsItemsDiscountAndTaxes()
        {
            // Expected soup line: price (300×2+50)/2 = 325, total 540+45 = 585, discount 650−585 =
            // 65; the set gives 220/198/22 and delivery 100/90/10.
            var soup = Front.Product("Борщ", 300, 2);
            soup.Product = new Product { Name = "Борщ", TaxCategory = new TaxCategory { Name = "НДС 20%", VatPercent = 20, IsCalculated = true } };
            soup.Modifiers.Add(new ModifierItem { Price = 50, ResultSum = 45 });
            soup.ResultSum = 540;
            var set = new CompoundItem { Product = new Product { Name = "Сет" }, Price = 200, ResultSum = 180 };
            set.Modifiers.Add(new ModifierItem { Price = 20, ResultSum = 18 });
            var delivery = new ServiceItem { Service = new Product { Name = "Доставка" }, Price = 100, ResultSum = 90 };
            // The deleted service item is left out: only three lines are sent, totalling
            // 585+198+90 = 873 against 650+220+100 = 970. Its 97 discount is 10 percent.
            var order = Front.Order(Front.Ivanov, soup, set, delivery, new ServiceItem { Service = new Product { Name = "Удалено" }, Price = 5, Deleted = true });
            order.AppliedDiscounts.Add(new Discount { DiscountSum = 97 });
            var withoutGuest = Front.Order(null, Front.Product("Чай", 80));
            Host.GoToPaymentScreen(order);

            // An order without a guest is not reported, so no log line names its item.
            Host.CloseOrder(withoutGuest);
            Assert.DoesNotContain(Host.LogLines, line => line.Contains("\"Name\":\"Борщ\"") || line.Contains("\"Name\":\"Чай\""));
            Host.CloseOrder(order);
            Front.WaitFor(() => Messages.Contains($"notification: Заказ №{order.Number} был успешно отправлен на сервер Jalrevex"));
            // Closing the same order again sends nothing more, as the single log line below shows.
            Host.CloseOrder(order);

            var sent = ReceivedWith("Борщ");
            // DepartCode carries the host terminals group name given to the host in Front.
            Assert.Equal("A-1 Бар у бассейна 873 970 10 1", Json(sent, "OrderID", "DepartCode", "Amount", "AmountWithoutDiscount", "Discount", "Count"));
            Assert.Equal(new[]
            {
                "Борщ 2 325 585 65 НДС 20% 20 True",
                "Сет 1 220 198 22",
                "Доставка 1 100 90 10"
            }, sent.GetProperty("Items").EnumerateArray().Select(item => (Json(item, "Name", "Amount", "Price", "Total", "DiscountPrice") + " " +
                (item.GetProperty("Tax").ValueKind == JsonValueKind.Null ? "" : Json(item.GetProperty("Tax"), "Name", "Percent", "Calculated"))).Trim()));
            Assert.Single(Host.LogLines, line => line.Contains("\"Name\":\"Борщ\""));
        }

        [Fact]
        public void ASurchargeIsSentAsALineOfItsOwn()
        {
            var order = Front.Order(Front.Ivanov, Front.Product("Омлет", 100));
            // A negative discount of -15 is a surcharge: the order sums to 100+15 = 115 with no
            // discount, and the 15 goes out as a separate "Надбавка" line.
            order.AppliedDiscounts.Add(new Discount { DiscountSum = -15 });
            Host.GoToPaymentScreen(order);

            Host.CloseOrder(order);
            Front.WaitFor(() => Messages.Count > 0);

            var sent = ReceivedWith("Омлет");
            Assert.Equal("115 115 0", Json(sent, "Amount", "AmountWithoutDiscount", "Discount"));
            Assert.Equal("Надбавка 1 15 15 0", Json(sent.GetProperty("Items")[1], "Name", "Amount", "Price", "Total", "DiscountPrice"));
        }

        [Fact]
        public void AnOrderOfFreeItemsIsSentWithNoDiscount()
        {
            // With every sum zero the discount comes out 0 and the order is still sent and
            // confirmed.
            var order = Front.Order(Front.Ivanov, Front.Product("Вода", 0));
            Host.GoToPaymentScreen(order);

            Host.CloseOrder(order);
            Front.WaitFor(() => Messages.Count > 0);

            Assert.Equal($"notification: Заказ №{order.Number} был успешно отправлен на сервер Jalrevex", Messages.Single());
            Assert.Equal("0 0 0", Json(ReceivedWith("Вода"), "Amount", "AmountWithoutDiscount", "Discount"));
        }

        [Fact]
        public void AnOrderTheServerRejectsShowsItsCodeAndText()
        {
            // Z-9 is not among the server's guests, so the server answers success 0 with code 404,
            // and both appear in the error shown.
            var order = Front.Order(Front.Guest("Сидоров Олег Ильич", "303", "CARD-3", "Z-9", "800"), Front.Product("Салат", 200));
            Host.GoToPaymentScreen(order);

            Host.CloseOrder(order);
            Front.WaitFor(() => Messages.Count > 0);

            Assert.Equal($"error: Заказ №{order.Number} не удалось отправить на сервер Jalrevex{Environment.NewLine}Code:404 Message:Заказ Z-9 не найден", Messages.Single());
        }

        [Fact]
        public void TheBillOfAnOrderWithAGuestCarriesTheRoomTheGuestAndASignatureLine()
        {
            var withGuest = Front.Order(Front.Ivanov);
            var withoutGuest = Front.Order(null);

            // PrintBill returns one answer per subscribed handler; FrontTest subscribes one, hence
            // Single. An order without a guest gets a null AfterFooter.
            var markup = Assert.Single(Host.PrintBill(withGuest)).AfterFooter;
            var empty = Assert.Single(Host.PrintBill(withoutGuest));

            Assert.Equal(new[] { "Номер комнаты A101", "Иванов Иван Иванович", "__________________", "Подпись" },
                markup.Elements("center").Select(line => line.Value));
            Assert.Null(empty.AfterFooter);
        }
    }
}
