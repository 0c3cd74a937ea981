/*
 * Adds a button to the order edit screen that either links a guest from the Jalrevex API to the
 * order or removes that link. The callback offers one action, chosen by whether the order already
 * holds guest data under JalrevexGuestExternalDataKey. Check-in searches by room number, or by
 * card number when the setting allows. Both searches fetch all persons from ApiClient and filter
 * them locally. The chosen guest is stored on the order as serialized JSON. The unbind action
 * deletes that JSON, and ChequePrintHelper reads it when a bill cheque prints.
 */
using Get.Front.Jalrevex.ApiClient.Dtos;
using Get.Front.Jalrevex.ApiClient;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Extensions;
using System.Text.Json;
using System.Threading.Tasks;
using Get.Front.Jalrevex.Properties;

namespace Get.Front.Jalrevex
{
    public class ButtonsHandler : IDisposable
    {
        /// <summary>
        /// Holds the button registration so that Dispose releases it.
        /// </summary>
        private readonly CompositeDisposable _subscribers = new CompositeDisposable();

        public ButtonsHandler()
        {
            // The callback receives the order, an operation service and a view manager as one
            // tuple, which is passed on unchanged to the check-in methods.
            _subscribers.Add(PluginContext.Operations.AddButtonToOrderEditScreen(
                "Jalrevex",
                OrderEditScreenButtonCallback,
                "M 0 0 V -20 H 12 V -16 H 4 V -12 H 12 V -8 H 4 V -4 H 12 V 0 H 0"));
        }

        private void OrderEditScreenButtonCallback((IOrder, IOperationService, IViewManager) tuple)
        {
            try
            {
                // The work runs on a pool thread, and Wait blocks the callback until the whole
                // dialog flow has finished, including the awaited API calls. Any failure inside
                // arrives as an AggregateException, which the catch below logs instead of letting
                // it reach the host.
                Task.Run(async () =>
                {
                    var (order, operationService, viewManager) = tuple;
                    // An empty or missing value means no guest is linked yet, so exactly one
                    // action is offered: check-in when empty, unbind otherwise.
                    var currentGuestData = order.TryGetOrderExternalDataByKey(JalrevexPlugin.JalrevexGuestExternalDataKey);
                    var actionTypes = new List<string>();
                    if (string.IsNullOrEmpty(currentGuestData))
                    {
                        actionTypes.Add("Чекин гостя");
                    }
                    else
                    {
                        actionTypes.Add("Отвязать гостя");
                    }

                    var selectedActionIndex = viewManager.ShowChooserPopup(
                        "Выберите действие",
                        actionTypes);
                    // -1 means the chooser was closed without a choice.
                    if (selectedActionIndex == -1)
                    {
                        return;
                    }
                    // The cases compare against the same literals added to actionTypes, so
                    // renaming an action label means changing both places.
                    switch (actionTypes[selectedActionIndex])
                    {
                        case "Чекин гостя":
                            await GuestCheckin(tuple);
                            break;
                        case "Отвязать гостя":
                            // The stored JSON is deserialized only to name the guest in the log
                            // and notification. If it is not valid PersonResponse JSON,
                            // Deserialize throws before the delete, the outer catch logs it, and
                            // the link stays on the order.
                            var jalrevexPerson = JsonSerializer.Deserialize<PersonResponse>(currentGuestData);
                            operationService.DeleteOrderExternalData(JalrevexPlugin.JalrevexGuestExternalDataKey, order, operationService.GetDefaultCredentials());
                            PluginLogger.Info(nameof(OrderEditScreenButtonCallback),
                                $"Guest {jalrevexPerson} was unbounded from order {order.Number}");
                            PluginContext.Operations.AddNotificationMessage(
                                $"Гость {jalrevexPerson} был успешно отвязан от заказа № {order.Number}",
                                nameof(JalrevexPlugin));
                            break;
                    }
                }).Wait();
            }
            catch (Exception e)
            {
                PluginLogger.Error(nameof(ButtonsHandler), "Got exception in OrderEditScreenButtonCallback", e);
            }
        }

        private async Task GuestCheckin((IOrder, IOperationService, IViewManager) tuple)
        {
            // Room search is always the first entry, and card search is appended only when
            // EnableSearchByGuestCard is set, so the chosen index always maps to an entry present
            // in the list.
            var functions = new List<string>
            {
                "Поиск по номеру комнаты"
            };
            if (Settings.Default.EnableSearchByGuestCard)
                functions.Add("Поиск по номеру карты");

            var selectedActionIndex = tuple.Item3.ShowChooserPopup(
                "Выберите действие",
                functions);
            if (selectedActionIndex == -1)
            {
                return;
            }

            switch (functions[selectedActionIndex])
            {
                case "Поиск по номеру комнаты":
                    await CheckinByResourceName(tuple);
                    break;
                case "Поиск по номеру карты":
                    await CheckinByCardId(tuple);
                    break;
            }
        }
        
        /// <summary>
        /// Takes a card number typed as text or swiped on a reader and links the first person whose
        /// GuestCardID matches it case-insensitively. A null dialog result means cancel; if no
        /// person matches, an error message names the input and nothing is stored.
        /// </summary>
        private static async Task CheckinByCardId((IOrder, IOperationService, IViewManager) tuple)
        {
            var settings = new ExtendedInputDialogSettings
            {
                EnableCardSlider = true,
                NumericInputMode = NumericInputMode.Text,
                TabTitleNumericString = "Ввод номера карты"
            };

            var inputResult = tuple.Item3.ShowExtendedInputDialog("JalrevexPlugin", "Введите или отсканируйте номер карты",
                settings);

            var cardId = string.Empty;

            // For a swipe, only the Track2 data is used as the card id. Any other result type
            // leaves cardId empty, and the search then runs with the empty string.
            switch (inputResult)
            {
                case null:
                    return;
                case StringInputDialogResult stringInput:
                    cardId = stringInput.Result;
                    break;
                case CardInputDialogResult cardInput:
                    cardId = cardInput.Track2;
                    break;
            }
            
            PluginLogger.Info(nameof(CheckinByCardId), $"Current inputted card id is {cardId}");
            // All persons are fetched on every search; if several share a card id, only the first
            // in the returned order is used.
            var personData = (await ApiClient.ApiClient.Instance.GetPersonsAsync()).FirstOrDefault(p =>
                string.Equals(p.GuestCardID, cardId, StringComparison.InvariantCultureIgnoreCase));
            if (personData == null)
            {
                tuple.Item2.AddErrorMessage("Не удалось найти гостей по введенному номеру карты " + cardId, "JalrevexPlugin");
                return;
            }
            ShowPopUpGuestBalance(tuple.Item1.Number, personData);
            // This JSON is read back later by the unbind action and by ChequePrintHelper, so the
            // shape of PersonResponse must stay compatible with both.
            tuple.Item2.AddOrderExternalData(JalrevexPlugin.JalrevexGuestExternalDataKey,
                JsonSerializer.Serialize(personData),
                useUnsafeUpdate: true, tuple.Item1, tuple.Item2.GetDefaultCredentials());
        }

        /// <summary>
        /// Links a guest whose ResourceName matches the typed room number case-insensitively. No
        /// match gives an error, exactly one match is linked directly, and several matches are
        /// offered in a chooser by their ToString text.
        /// </summary>
        private static async Task CheckinByResourceName((IOrder, IOperationService, IViewManager) tuple)
        {
            // allowEmptyInput lets an empty string through; it then matches only persons whose
            // ResourceName is an empty string.
            var input = tuple.Item3.ShowExtendedKeyboardDialog(
                "Введите номер комнаты",
                "",
                allowEmptyInput: true);

            if (input == null)
            {
                return;
            }

            var inputResourceName = ((StringInputDialogResult)input).Result;

            PluginLogger.Info(nameof(CheckinByCardId), $"Current inputted resource name is {inputResourceName}");
            var personDataList = (await ApiClient.ApiClient.Instance.GetPersonsAsync()).Where(p =>
                string.Equals(p.ResourceName, inputResourceName, StringComparison.InvariantCultureIgnoreCase)).ToList();

            switch (personDataList.Count)
            {
                case 0:
                    tuple.Item2.AddErrorMessage("Не удалось найти гостей по введенному номеру комнаты " + inputResourceName, "JalrevexPlugin");
                    return;
                case 1:
                    {
                        ShowPopUpGuestBalance(tuple.Item1.Number, personDataList.First());
                        tuple.Item2.AddOrderExternalData(JalrevexPlugin.JalrevexGuestExternalDataKey,
                            JsonSerializer.Serialize(personDataList.First()),
                            useUnsafeUpdate: true, tuple.Item1, tuple.Item2.GetDefaultCredentials());
                        break;
                    }
                default:
                    {
                        // The chooser lists the names in personDataList order, so the returned
                        // index maps straight back into that list; a negative index means cancel.
                        var names = personDataList.Select(p => p.ToString()).ToList();
                        var chosenGuestIndex = tuple.Item3.ShowChooserPopup("Выберите гостя", names);
                        if (chosenGuestIndex < 0)
                        {
                            return;
                        }
                        ShowPopUpGuestBalance(tuple.Item1.Number, personDataList[chosenGuestIndex]);
                        tuple.Item2.AddOrderExternalData(JalrevexPlugin.JalrevexGuestExternalDataKey,
                            JsonSerializer.Serialize(personDataList[chosenGuestIndex]),
                            useUnsafeUpdate: true, tuple.Item1, tuple.Item2.GetDefaultCredentials());
                        break;
                    }
            }
        }

        /// <summary>
        /// Logs the link and shows the guest's LimitKredita as a balance in roubles. The value is
        /// checked as text and never parsed: a value starting with a minus sign, such as "-1500",
        /// raises a warning, while "1500" gives a plain notification.
        /// </summary>
        private static void ShowPopUpGuestBalance(int orderNumber, PersonResponse guest)
        {
            PluginLogger.Info(nameof(ShowPopUpGuestBalance),
                $"Guest {guest} was added to order {orderNumber}{Environment.NewLine}Current balance {guest.LimitKredita}");

            if (guest.LimitKredita.StartsWith("-", StringComparison.InvariantCultureIgnoreCase))
            {
                PluginContext.Operations.AddWarningMessage(
                    $"Гость {guest} был успешно добавлен к заказу №{orderNumber}" +
                    Environment.NewLine +
                    "Баланс гостя " + guest.LimitKredita + " руб."
                    , nameof(JalrevexPlugin));
            }
            else
            { 
                PluginContext.Operations.AddNotificationMessage(
                    $"Гость {guest} был успешно добавлен к заказу №{orderNumber}" +
                    Environment.NewLine +
                    "Баланс гостя " + guest.LimitKredita + " руб."
                    , nameof(JalrevexPlugin));
            }
            
        }

        /// <summary>
        /// Releases the button registration held in _subscribers.
        /// </summary>
        public void Dispose()
        {
            _subscribers?.Dispose();
        }
    }
}
