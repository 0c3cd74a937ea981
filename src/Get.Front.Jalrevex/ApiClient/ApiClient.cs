/*
 * Sends order and guest data between the front plugin and a remote HTTP server through one shared
 * HttpClient. Its base address comes from plugin settings, and every request carries a
 * "Hotel-Token" header. SendClosedOrderAsync posts a SendOrderRequest built from a closed order,
 * and GetPersonsAsync fetches the list of persons. Both log the URL, body and response, raise
 * ApiResponseException on a non-success status, and pass any failure to HandleApiRequestException,
 * which logs it and shows an error on the front. The order call then returns a failed response
 * object, while the persons call rethrows.
 */
using Get.Front.Jalrevex.ApiClient.Dtos;
using Get.Front.Jalrevex.Properties;
using Resto.Front.Api;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using System.Threading.Tasks;

namespace Get.Front.Jalrevex.ApiClient
{
    public class ApiClient : IDisposable
    {
        /// <summary>
        /// Lazily created shared instance, assigned once by Instance and reused by every later
        /// call.
        /// </summary>
        private static ApiClient _instance;
        private readonly HttpClient _client;
        private readonly HttpClientHandler _clientHandler;

        /// <summary>
        /// Private, so instances come only through Instance. A malformed BaseUrl setting makes new
        /// Uri throw UriFormatException, which is logged, shown to the user and rethrown to the
        /// caller of Instance.
        /// </summary>
        private ApiClient()
        {
            try
            {
                _clientHandler = new HttpClientHandler();
                _client = new HttpClient(_clientHandler)
                {
                    BaseAddress = new Uri(Settings.Default.BaseUrl)
                };
                // Set on DefaultRequestHeaders so every request sent through _client carries the
                // token without per-request setup.
                _client.DefaultRequestHeaders.Add("Hotel-Token", Settings.Default.HotelToken);
            }
            catch (UriFormatException ex)
            {
                PluginLogger.Error(nameof(ApiClient), "Got UriFormatException exception in ApiClient", ex);
                PluginContext.Operations.AddErrorMessage("Ошибка при отправке запроса. Проверьте правильность формата адреса сервера в конфигурационном файле плагина!", nameof(ApiClient), null);
                throw;
            }
        }

        public static ApiClient Instance
        {
            get
            {
                // If the constructor throws, the assignment never happens and _instance stays
                // null, so the next access tries again.
                return _instance ?? (_instance = new ApiClient());
            }
        }

        /// <summary>
        /// Builds the persons endpoint URL with a single Data query parameter holding the current
        /// local time in yyyy-MM-dd HH:mm:ss form.
        /// </summary>
        private Uri ConstructUriWithQueryParameters()
        {
            // Параметры запроса
            var queryParams = new Dictionary<string, string>
            {
                { "Data", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") }
            };

            var uriBuilder = new UriBuilder($"{_client.BaseAddress}/persons");
            // Pairs are joined as key=value separated by '&'; with the one entry above this yields
            // Data=<timestamp>.
            uriBuilder.Query = string.Join("&", queryParams.Select(kvp => $"{kvp.Key}={kvp.Value}"));
            return uriBuilder.Uri;
        }

        /// <summary>
        /// Отправка информации о заказе на сервер Jalrevex
        /// </summary>
        /// <param name="order"></param>
        /// <param name="guestOrderId"></param>
        /// <returns></returns>
        /// <exception cref="ApiResponseException"></exception>
        public async Task<SendOrderResponse> SendClosedOrderAsync(Resto.Front.Api.Data.Orders.IOrder order, string guestOrderId)
        {
            // Any exception from serializing, sending or parsing lands in the catch below, so
            // callers read Success on the result instead of catching.
            try
            {
                string requestUrl = $"{_client.BaseAddress}/additional_service";

                var orderRequest = new SendOrderRequest(order, guestOrderId);
                var json = JsonSerializer.Serialize(orderRequest, new JsonSerializerOptions()
                {
                    Encoder = JavaScriptEncoder.Create(UnicodeRanges.BasicLatin, UnicodeRanges.Cyrillic)
                });
                PluginContext.Log.Info($"===> POST REQUEST, URL: {requestUrl}");
                PluginContext.Log.Info("===========BODY================");
                PluginContext.Log.Info(json);
                PluginContext.Log.Info("===============================");


                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, requestUrl))
                {
                    request.Content = new StringContent(json);
                    // StringContent defaults to text/plain, so the content type is replaced with
                    // application/json.
                    request.Content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("application/json");

                    var httpResponse = await _client.SendAsync(request);
                    // The body is read before the status check so that error responses are logged
                    // and included in the exception text.
                    var responseContent = await httpResponse.Content.ReadAsStringAsync();

                    PluginContext.Log.Info($"<=== RESPONSE FROM SOURCE: STATUS CODE {httpResponse.StatusCode} REASON: {httpResponse.ReasonPhrase}");

                    PluginContext.Log.Info("=== JSON RESPONSE === ");
                    PluginContext.Log.Info(responseContent);
                    PluginContext.Log.Info("=== END OF RESPONSE ====");

                    // A non-2xx status becomes ApiResponseException, which
                    // HandleApiRequestException maps to the message about connection and
                    // configuration data.
                    if (!httpResponse.IsSuccessStatusCode)
                    {
                        throw new ApiResponseException($"Не удалось получить успешный ответ от сервера Jalrevex!\nStatus code:{httpResponse.StatusCode} Content:{responseContent}");
                    }
                    // Default serializer options are used, so the JsonPropertyName attributes on
                    // SendOrderResponse decide which fields are matched.
                    return JsonSerializer.Deserialize<SendOrderResponse>(responseContent);
                }
            }
            catch (Exception ex)
            {
                // After the user is notified, any failure is reported as Success 0 with ErrorCode
                // "500" and the exception message, whatever the actual HTTP status was.
                HandleApiRequestException(ex);
                return new SendOrderResponse()
                {
                    Success = 0,
                    ErrorCode = "500",
                    ErrorText = ex.Message
                };
            }
        }


        /// <summary>
        /// Получение списка клиентов по подразделению
        /// </summary>
        /// <returns></returns>
        /// <exception cref="ApiResponseException"></exception>
        public async Task<List<PersonResponse>> GetPersonsAsync()
        {
            // Failures here are reported to the user and then rethrown, so callers of
            // GetPersonsAsync must handle exceptions themselves.
            try
            {
                var requestUrl = ConstructUriWithQueryParameters();

                PluginContext.Log.Info($"===> GET REQUEST, URL: {requestUrl}");
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, requestUrl))
                {
                    var httpResponse =await _client.SendAsync(request);
                    var responseContent = await httpResponse.Content.ReadAsStringAsync();

                    PluginContext.Log.Info($"<=== RESPONSE FROM SOURCE: STATUS CODE {httpResponse.StatusCode} REASON: {httpResponse.ReasonPhrase}");

                    PluginContext.Log.Info("=== JSON RESPONSE === ");
                    PluginContext.Log.Info(responseContent);
                    PluginContext.Log.Info("=== END OF RESPONSE ====");

                    if (!httpResponse.IsSuccessStatusCode)
                    {
                        throw new ApiResponseException($"Не удалось получить успешный ответ от сервера Jalrevex!\nStatus code:{httpResponse.StatusCode} Content:{responseContent}");
                    }
                    return JsonSerializer.Deserialize<List<PersonResponse>>(responseContent);
                }
            }
            catch (Exception ex)
            {
                HandleApiRequestException(ex);
                throw;
            }
        }

        /// <summary>
        /// Picks the log text and the front error message by exception type. WebException and
        /// HttpRequestException mean the network failed, ApiResponseException means the server
        /// rejected the request, and any other type gets a generic message.
        /// </summary>
        private void HandleApiRequestException(Exception ex)
        {
            if (ex is WebException || ex is HttpRequestException)
            {
                PluginLogger.Error(nameof(ApiClient), "Got web exception in HandleApiRequestException", ex);
                PluginContext.Operations.AddErrorMessage("Ошибка при отправке запроса. Проверьте интернет соединение!", nameof(ApiClient), null);
            }
            else if (ex is ApiResponseException)
            {
                PluginLogger.Error(nameof(ApiClient), "Got api response exception in HandleApiRequestException", ex);
                PluginContext.Operations.AddErrorMessage("Ошибка при отправке запроса. Проверьте интернет соединение и  правильность введенных данных в конфигурационном файле плагина!", nameof(ApiClient), null);
            }
            else
            {
                PluginLogger.Error(nameof(ApiClient), $"Got {ex.GetType().Name} in HandleApiRequestException", ex);
                PluginContext.Operations.AddErrorMessage("Неизвестная ошибка при отправке запроса, подробности в файле лога плагина!", nameof(ApiClient), null);
            }
        }

        public void Dispose()
        {
            // The client is disposed before the handler it wraps.
            _client?.Dispose();
            _clientHandler?.Dispose();
        }
    }

    /// <summary>
    /// Marks a response whose HTTP status was not successful, so it can be told apart from
    /// transport errors.
    /// </summary>
    public class ApiResponseException : Exception
    {
        public ApiResponseException(string message) : base(message)
        {
        }
    }
}
