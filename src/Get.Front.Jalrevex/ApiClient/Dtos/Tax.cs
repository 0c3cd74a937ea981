/*
 * Copies a tax category's name, VAT percent and calculated flag as strings into the JSON tax entry
 * attached to an Item.
 */
using Resto.Front.Api.Data.Taxes;
using System.Text.Json.Serialization;

namespace Get.Front.Jalrevex.ApiClient.Dtos
{
    public class Tax
    {
        [JsonPropertyName("Name")]
        public string Name { get; set; }

        [JsonPropertyName("Percent")]
        public string Percent { get; set; }

        [JsonPropertyName("Calculated")]
        public string Calculated { get; set; }

        public Tax(ITaxCategory taxCategory)
        {
            Name = taxCategory.Name;
            Percent = taxCategory.VatPercent.ToString();
            Calculated = taxCategory.IsCalculated.ToString();
        }
    }
}
