/*
 * Builds the request body for a closed order. It lists every non-deleted order line as an Item and
 * fills order totals rounded to two places. Discount is the applied discount sum as a percentage
 * of the pre-discount line sum from GetOrderItemsSum. If the order's result exceeds its full sum,
 * the difference is sent as an extra increase line and the discount is zeroed.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Get.Front.Jalrevex.ApiClient.Dtos
{
    public class SendOrderRequest
    {
        /// <summary>
        /// Код заказа
        /// </summary>
        [JsonPropertyName("OrderID")]
        public string OrderID { get; set; }

        /// <summary>
        /// Код подразделения
        /// </summary>
        [JsonPropertyName("DepartCode")]
        public string DepartCode { get; set; }

        /// <summary>
        /// Дата и время формирования заказа
        /// </summary>
        [JsonPropertyName("InvoiceDate")]
        public string InvoiceDate { get; set; }

        /// <summary>
        /// Дата и время формирования услуги
        /// </summary>
        [JsonPropertyName("ServiceDate")]
        public string ServiceDate { get; set; }

        /// <summary>
        /// Количество
        /// </summary>
        [JsonPropertyName("Count")]
        public string Count { get; set; }

        /// <summary>
        /// Сумма скидки
        /// </summary>
        [JsonPropertyName("Discount")]
        public decimal Discount { get; set; }

        /// <summary>
        /// Сумма заказа
        /// </summary>
        [JsonPropertyName("Amount")]
        public decimal Amount { get; set; }
        /// <summary>
        /// 	Цена
        /// </summary>
        [JsonPropertyName("Price")]
        public decimal Price { get; set; }
        /// <summary>
        /// Сумма без скидки
        /// </summary>
        [JsonPropertyName("AmountWithoutDiscount")]
        public decimal AmountWithoutDiscount { get; set; }

        /// <summary>
        /// Комментарии
        /// </summary>
        [JsonPropertyName("Comments")]
        public string Comments { get; set; } = "1";

        /// <summary>
        /// Признак НДС
        /// </summary>
        [JsonPropertyName("NDS")]
        public string NDS { get; set; } = "0";

        /// <summary>
        /// Сумма НДС
        /// </summary>
        [JsonPropertyName("NdsAmount")]
        public string NdsAmount { get; set; } = "0";
        /// <summary>
        /// Список позиций
        /// </summary>
        [JsonPropertyName("Items")]
        public List<Item> Items { get; set; }

        public SendOrderRequest(IOrder order, string guestOrderId)
        {
            OrderID = guestOrderId;
            // The department code is the name of the host terminal group.
            DepartCode = PluginContext.Operations.GetHostTerminalsGroup().Name;
            InvoiceDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            ServiceDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Deleted lines are skipped here and again in the discount base below, so both use the
            // same set of lines.
            Items = order.Items.Where(i => !i.Deleted).Select(i => new Item(i)).ToList();
            AmountWithoutDiscount = Math.Round(order.FullSum, 2, MidpointRounding.AwayFromZero);
            Amount = Math.Round(order.ResultSum, 2, MidpointRounding.AwayFromZero);
            Price = Amount;
            Count = "1";
            var itemsSum = Math.Round(EnumerableOrderRootItemsExtensions.GetOrderItemsSum(order.Items.Where(i => !i.Deleted)), 2);
            // The discount is a percentage, not an amount. Example: a line sum of 1000 with 150 in
            // applied discounts gives 150 / 1000 × 100 = 15.00. A zero line sum yields 0 to avoid
            // dividing by zero.
            Discount = itemsSum == 0 ? 0m : Math.Round(Math.Round(order.AppliedDiscounts.Sum(d => d.DiscountSum), 2) / itemsSum * 100, 2, MidpointRounding.AwayFromZero);

            // A result above the full sum marks an increase. With FullSum 500 and ResultSum 550,
            // the body reports 550 with no discount and gains an extra Item priced 50.
            if (order.ResultSum > order.FullSum)
            {
                AmountWithoutDiscount = Amount;
                Discount = 0m;
                Items.Add(new Item(order.ResultSum - order.FullSum));
            }

            // A negative discount percentage is zeroed, and Price and AmountWithoutDiscount both
            // fall back to Amount.
            if (Discount < 0)
            {
                Discount = 0;
                Price = Amount;
                AmountWithoutDiscount = Amount;
            }
        }
    }
}
