/*
 * Presses the plug-in's order edit button with the cashier's popup answers queued, then checks the
 * guest saved on the order under the plug-in's key and the messages shown. The guests are Front's:
 * Ivanov in room A101 with CARD-1 (A-1), and Petrov and Petrova sharing room 202, Petrova with the
 * card ";777=123?" (A-3). Each test sees only the messages raised since it began.
 */
using System;
using System.Text.Json;
using Get.Front.Jalrevex.ApiClient.Dtos;
using Get.Front.Jalrevex.Properties;
using Resto.Front.Api.Data.View;
using Xunit;

namespace Get.Front.Jalrevex.Tests
{
    // The "Jalrevex" button on the order edit screen, with the guests of the Jalrevex stand-in server.
    public class ButtonsTests : FrontTest
    {
        /// <summary>
        /// Chooser answers are item indexes, so CheckIn and ByRoom are both 0 as the first items of
        /// two different popups, and -1 answers a chooser with no choice.
        /// </summary>
        private const int CheckIn = 0, ByRoom = 0, ByCard = 1, Cancel = -1;

        [Fact]
        public void CheckInByRoomSavesTheGuestAndShowsTheBalance()
        {
            var order = Front.Order(null);

            // The room is typed as "a101" yet matches Ivanov's "A101", so the search does not
            // depend on letter case.
            PressJalrevex(order, CheckIn, ByRoom, new StringInputDialogResult("a101"));

            Assert.Equal(new[] { $"notification: Гость Иванов Иван Иванович был успешно добавлен к заказу №{order.Number}{Environment.NewLine}Баланс гостя 5000.50 руб." },
                Messages);
            var guest = JsonSerializer.Deserialize<PersonResponse>(GuestOf(order));
            Assert.Equal(("A101", "A-1", "5000.50"), (guest.ResourceName, guest.OrderID, guest.LimitKredita));
        }

        [Fact]
        public void CheckInByRoomOfSeveralGuestsSavesTheChosenOneAndWarnsOfANegativeBalance()
        {
            var order = Front.Order(null);

            // Room 202 has two guests, so a chooser follows and the answer 1 takes the second,
            // Petrova (A-3), whose balance of -150.00 turns the message into a warning.
            PressJalrevex(order, CheckIn, ByRoom, new StringInputDialogResult("202"), 1);

            Assert.Contains("Выберите гостя: Петров Пётр Петрович | Петрова Анна Сергеевна", Host.ViewManager.Shown);
            Assert.Equal("A-3", JsonSerializer.Deserialize<PersonResponse>(GuestOf(order)).OrderID);
            Assert.StartsWith($"warning: Гость Петрова Анна Сергеевна был успешно добавлен к заказу №{order.Number}", Assert.Single(Messages));
        }

        [Fact]
        public void CheckInByRoomWithNoGuestOrNoChoiceLeavesTheOrderAsItWas()
        {
            var order = Front.Order(null);

            // Four ways out: an unknown room, no guest chosen, no search mode chosen and no action
            // chosen; only the unknown room raises a message.
            PressJalrevex(order, CheckIn, ByRoom, new StringInputDialogResult("999"));
            PressJalrevex(order, CheckIn, ByRoom, new StringInputDialogResult("202"), Cancel);
            PressJalrevex(order, CheckIn, Cancel);
            PressJalrevex(order, Cancel);

            Assert.Null(GuestOf(order));
            Assert.Equal(new[] { "error: Не удалось найти гостей по введенному номеру комнаты 999" }, Messages);
        }

        [Fact]
        public void CheckInByCardTakesATypedOrASwipedCard()
        {
            var typed = Front.Order(null);
            var swiped = Front.Order(null);
            var unknown = Front.Order(null);

            PressJalrevex(typed, CheckIn, ByCard, new StringInputDialogResult("card-1"));
            // The swiped track is matched as it stands against Petrova's stored card ID, and the
            // typed "card-1" matches CARD-1 whatever the case.
            PressJalrevex(swiped, CheckIn, ByCard, new CardInputDialogResult(";777=123?"));
            PressJalrevex(unknown, CheckIn, ByCard, new StringInputDialogResult("CARD-404"));

            Assert.Equal("A-1", JsonSerializer.Deserialize<PersonResponse>(GuestOf(typed)).OrderID);
            Assert.Equal("A-3", JsonSerializer.Deserialize<PersonResponse>(GuestOf(swiped)).OrderID);
            Assert.Null(GuestOf(unknown));
            // The third message, after the two check-in notifications.
            Assert.Equal("error: Не удалось найти гостей по введенному номеру карты CARD-404", Messages[2]);
        }

        [Fact]
        public void SearchByCardIsOfferedOnlyWhileTheSettingIsOn()
        {
            var order = Front.Order(null);
            // Settings.Default is shared by every test of the run, so finally turns the setting
            // back on even when the press fails.
            Settings.Default.EnableSearchByGuestCard = false;
            try
            {
                PressJalrevex(order, CheckIn, Cancel);
            }
            finally
            {
                Settings.Default.EnableSearchByGuestCard = true;
            }

            // With card search off the search chooser lists only the room search; it is the last
            // popup shown, as Cancel closes it.
            Assert.Equal("Выберите действие: Поиск по номеру комнаты", Host.ViewManager.Shown[Host.ViewManager.Shown.Count - 1]);
        }

        [Fact]
        public void UnbindingRemovesTheGuestFromTheOrder()
        {
            var order = Front.Order(Front.Petrov);

            // With a guest already bound, the first action offered is unbinding, so the single
            // answer 0 unbinds.
            PressJalrevex(order, 0);

            Assert.Contains("Выберите действие: Отвязать гостя", Host.ViewManager.Shown);
            Assert.Null(GuestOf(order));
            Assert.Equal(new[] { $"notification: Гость Петров Пётр Петрович был успешно отвязан от заказа № {order.Number}" }, Messages);
        }
    }
}
