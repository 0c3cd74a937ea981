using System.Text.Json.Serialization;

namespace Get.Front.Jalrevex.ApiClient.Dtos
{
    /// <summary>
    /// Reply to the order POST. ApiClient also builds one locally on any failure, with Success 0
    /// and ErrorCode "500".
    /// </summary>
    public class SendOrderResponse
    {
        /// <summary>
        /// The Success value that marks an accepted order; any other value is treated as a failure.
        /// </summary>
        public const int SuccessStatusCode = 1;

        /// <summary>
        /// Признак успешного выполнения
        /// </summary>
        [JsonPropertyName("success")]
        public int Success { get; set; }

        /// <summary>
        /// Код ошибки
        /// </summary>
        [JsonPropertyName("error_code")]
        public string ErrorCode { get; set; }

        /// <summary>
        /// Текст ошибки
        /// </summary>
        [JsonPropertyName("error_text")]
        public string ErrorText { get; set; }
    }
}
