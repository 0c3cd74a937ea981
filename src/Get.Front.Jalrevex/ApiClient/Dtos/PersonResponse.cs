using System.Text.Json.Serialization;

namespace Get.Front.Jalrevex.ApiClient.Dtos
{
    /// <summary>
    /// Guest record from the persons request. Every field, the credit limit included, arrives as a
    /// string and is kept unparsed.
    /// </summary>
    public class PersonResponse
    {
        /// <summary>
        /// Фамилия
        /// </summary>
        [JsonPropertyName("Lastname")]
        public string Lastname { get; set; }

        /// <summary>
        /// Имя
        /// </summary>
        [JsonPropertyName("Firstname")]
        public string Firstname { get; set; }

        /// <summary>
        /// Отчество
        /// </summary>
        [JsonPropertyName("Surname")]
        public string Surname { get; set; }

        /// <summary>
        /// Код карточки сотрудника
        /// </summary>
        [JsonPropertyName("GuestCardID")]
        public string GuestCardID { get; set; }

        /// <summary>
        /// Имя помещения
        /// </summary>
        [JsonPropertyName("ResourceName")]
        public string ResourceName { get; set; }

        /// <summary>
        /// Название подразделения
        /// </summary>
        [JsonPropertyName("ResourceTypeName")]
        public string ResourceTypeName { get; set; }

        /// <summary>
        /// Код подразделения
        /// </summary>
        [JsonPropertyName("ResourceTypeShortName")]
        public string ResourceTypeShortName { get; set; }

        /// <summary>
        /// Код заказа
        /// </summary>
        [JsonPropertyName("OrderID")]
        public string OrderID { get; set; }

        /// <summary>
        /// Лимит кредита
        /// </summary>
        [JsonPropertyName("LimitKredita")]
        public string LimitKredita { get; set; }

        public override string ToString()
        {
            // String.Join treats a null part as empty, so a missing Surname leaves a trailing
            // space.
            return string.Join(" ", Lastname, Firstname, Surname);
        }
    }
}
