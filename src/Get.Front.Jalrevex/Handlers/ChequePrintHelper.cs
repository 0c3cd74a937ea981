/*
 * Adds the linked guest's details and a signature line after the footer of a printed bill cheque.
 * BillChequePrinted reads the guest JSON that the check-in flow stored on the order and passes the
 * deserialized guest to GetChequeBody, which builds the cheque markup as an XElement.
 */
using Get.Front.Jalrevex.ApiClient.Dtos;
using Resto.Front.Api;
using Resto.Front.Api.Data.Cheques;
using System;
using System.Text.Json;
using System.Xml.Linq;

namespace Get.Front.Jalrevex
{
    // Помощник по чекам
    public class ChequePrintHelper
    {
        // Действие при печати чека
        public static BillCheque BillChequePrinted(Guid orderId)
        {
            try
            {

                BillCheque billCheque = new BillCheque();
                var order = PluginContext.Operations.GetOrderById(orderId);
                
                var currentGuestData = PluginContext.Operations.TryGetOrderExternalDataByKey(order, JalrevexPlugin.JalrevexGuestExternalDataKey);
                // With no guest linked, an empty BillCheque is returned, so the cheque prints
                // without additions.
                if (string.IsNullOrEmpty(currentGuestData))
                {
                    return billCheque;
                }

                var chequeData = JsonSerializer.Deserialize<PersonResponse>(currentGuestData);
                var body = GetChequeBody(chequeData);
                billCheque.AfterFooter = body;

                return billCheque;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Got exception in BillChequePrinted", ex);
                // On any failure, such as malformed guest JSON, the error is logged and null is
                // returned instead of a BillCheque.
                return null;
            }
        }

        // Формирование тела чека при печати пречека
        public static XElement GetChequeBody(PersonResponse chequeData)
        {
            // The doc element holds an np element, a room line only when ResourceName is
            // non-empty, the guest's ToString text only when non-empty, and then a blank signature
            // line labelled with the word for signature. An empty field drops only its own line;
            // the np elements stay.
            XElement xDoc = new XElement("doc");
            xDoc.Add(new XElement("np"));
            if (!string.IsNullOrEmpty(chequeData.ResourceName))
            {
                xDoc.Add(new XElement("center", $@"Номер комнаты {chequeData.ResourceName}"));
            }
            xDoc.Add(new XElement("np"));
            if (!string.IsNullOrEmpty(chequeData.ToString()))
            {
                xDoc.Add(new XElement("center", chequeData.ToString()));
            }
            xDoc.Add(new XElement("np"));
            xDoc.Add(new XElement("center", "__________________"));
            xDoc.Add(new XElement("center", "Подпись"));
            xDoc.Add(new XElement("np"));
            return xDoc;
        }
    }
}
