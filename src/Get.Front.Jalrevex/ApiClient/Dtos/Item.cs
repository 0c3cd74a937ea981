/*
 * Turns one order line into the line item serialized inside a closed-order request. The first
 * constructor handles product, compound and service lines. It computes a unit price that includes
 * non-deleted modifiers, a line total and a discount amount for the whole line, then rounds all
 * three to two places. The second constructor builds one synthetic line named from settings, which
 * carries an order-level increase.
 */
using Get.Front.Jalrevex.Properties;
using Resto.Front.Api.Data.Orders;
using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace Get.Front.Jalrevex.ApiClient.Dtos
{
    public class Item
    {
        [JsonPropertyName("Name")]
        public string Name { get; set; }

        [JsonPropertyName("Amount")]
        public decimal Amount { get; set; }

        [JsonPropertyName("Price")]
        public decimal Price { get; set; }

        [JsonPropertyName("DiscountPrice")]
        public decimal DiscountPrice { get; set; }

        [JsonPropertyName("Total")]
        public decimal Total { get; set; }

        [JsonPropertyName("Tax")]
        public Tax Tax { get; set; }

        [JsonPropertyName("Comment")]
        public string Comment { get; set; }

        public Item(IOrderRootItem orderItem)
        {
            switch (orderItem)
            {
                case IOrderProductItem product:
                    Name = product.Product.Name;
                    Amount = product.Amount;
                    
                    // Only the modifier sum is divided by Amount, spreading modifiers across
                    // units. Example: price 100, Amount 2, one modifier at 10 × 2 gives 100 + 20 /
                    // 2 = 110.
                    Price = product.Price + product.AssignedModifiers.Where(m => !m.Deleted).Sum(m => m.Price * m.Amount) / product.Amount;
                    Total = product.ResultSum + product.AssignedModifiers.Where(m => !m.Deleted).Sum(m => m.ResultSum);
                    // The discount covers the whole line. Continuing the example, if the product's
                    // ResultSum is 180 and the modifier's is 20, Total is 200 and DiscountPrice is
                    // 110 × 2 − 200 = 20.
                    DiscountPrice = Price * product.Amount - Total;

                    // A negative value means the result exceeds the list price, as with a
                    // surcharge. The line is then sent at list price with no discount.
                    if (DiscountPrice < 0)
                    {
                        Total = Price * product.Amount;
                        DiscountPrice = 0;
                    }
                    Comment = product.Comment?.Comment;
                    // Tax is emitted only when the product has a tax category, otherwise it is
                    // null.
                    Tax = product.Product?.TaxCategory != null ? new Tax(product.Product?.TaxCategory) : null;
                    break;

                case IOrderCompoundItem compoundItem:
                    Name = compoundItem.PrimaryComponent.Product.Name;
                    Amount = compoundItem.Amount;
                    Price = compoundItem.PrimaryComponent.Price + compoundItem.CommonModifiers.Where(m => !m.Deleted).Sum(m => m.Price * m.Amount) / compoundItem.Amount;
                     Total = compoundItem.PrimaryComponent.ResultSum + compoundItem.CommonModifiers.Where(m => !m.Deleted).Sum(m => m.ResultSum);
                    DiscountPrice = Price * compoundItem.Amount - Total;

                    if (DiscountPrice < 0)
                    {
                        Total = Price * compoundItem.Amount;
                        DiscountPrice = 0;
                    }
                    Comment = compoundItem.Comment?.Comment;
                    Tax = compoundItem.PrimaryComponent.Product?.TaxCategory != null ? new Tax(compoundItem.PrimaryComponent.Product?.TaxCategory) : null;
                    break;

                case IOrderServiceItem serviceItem:
                    Name = serviceItem.Service.Name;
                    // A service line always counts as one unit at its own price, and its modifiers
                    // are not considered.
                    Amount = 1;
                    Price = serviceItem.Price;
                    Total = serviceItem.ResultSum;
                    DiscountPrice = Price - Total;

                    if (DiscountPrice < 0)
                    {
                        Total = Price;
                        DiscountPrice = 0;
                    }
                    Comment = string.Empty;
                    Tax = serviceItem.Service?.TaxCategory != null ? new Tax(serviceItem.Service?.TaxCategory) : null;
                    break;
            }

            // All three amounts are rounded to two places with midpoint values going away from
            // zero.
            Price = Math.Round(Price, 2, MidpointRounding.AwayFromZero);
            DiscountPrice = Math.Round(DiscountPrice, 2, MidpointRounding.AwayFromZero);
            Total = Math.Round(Total, 2, MidpointRounding.AwayFromZero);

            // A negative rounded discount is cleared and Price is re-derived from Total. For
            // example, Total 200 over Amount 2 gives 100.
            if (DiscountPrice < 0)
            {
                DiscountPrice = 0;
                Price = Math.Round(Total /  Amount, 2, MidpointRounding.AwayFromZero);
            }

        }

        public Item(decimal price)
        {
            Name = Settings.Default.IncreaseProductName;
            Amount = 1;
            // Math.Round without a mode rounds midpoints to even, unlike the away-from-zero
            // rounding in the other constructor.
            Price = Math.Round(price, 2);
            Total = Math.Round(Price, 2);
            DiscountPrice = 0m;
            Comment = null;
            Tax = null;
        }
    }
}
