// Stand-in of the Jalrevex hotel HTTP API, which cannot be had here: an HttpListener on a loopback address that
// serves under the path of the plug-in's BaseUrl. GET persons returns the guests it was given; POST
// additional_service accepts an order whose OrderID is one of its guests' and keeps it; a request without the
// right Hotel-Token gets 401, any other path 404.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Jalrevex.Server
{
    public sealed class JalrevexServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string path;
        private readonly string hotelToken;
        private readonly List<JsonElement> received = new List<JsonElement>();

        /// <param name="baseUrl">The plug-in's BaseUrl, on 127.0.0.1 and a port the caller picks.</param>
        /// <param name="guests">Each guest's fields, named as the API names them (Lastname, ResourceName, OrderID, ...).</param>
        public JalrevexServer(string baseUrl, string hotelToken, IEnumerable<IDictionary<string, string>> guests)
        {
            path = new Uri(baseUrl).AbsolutePath.TrimEnd('/');
            this.hotelToken = hotelToken;
            Guests = guests.ToList();
            listener.Prefixes.Add(baseUrl.TrimEnd('/') + "/");
            listener.Start();
            Task.Run(Serve);
        }

        public List<IDictionary<string, string>> Guests { get; }

        /// <summary>The orders it accepted, as it received them.</summary>
        public IReadOnlyList<JsonElement> Received { get { lock (received) return received.ToArray(); } }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) when (!listener.IsListening) { return; }
                using (var response = context.Response)
                    Answer(context.Request, response);
            }
        }

        private void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (request.Headers["Hotel-Token"] != hotelToken)
            {
                Write(response, 401, new { error = "wrong Hotel-Token" });
            }
            else if (request.HttpMethod == "GET" && request.Url.AbsolutePath == path + "/persons")
            {
                Write(response, 200, Guests);
            }
            else if (request.HttpMethod == "POST" && request.Url.AbsolutePath == path + "/additional_service")
            {
                using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
                var order = JsonDocument.Parse(reader.ReadToEnd()).RootElement;
                var orderId = order.GetProperty("OrderID").GetString();
                if (!Guests.Any(guest => guest.TryGetValue("OrderID", out var id) && id == orderId))
                {
                    Write(response, 200, new { success = 0, error_code = "404", error_text = $"Заказ {orderId} не найден" });
                    return;
                }
                lock (received) received.Add(order);
                Write(response, 200, new { success = 1 });
            }
            else
            {
                Write(response, 404, new { error = "not found" });
            }
        }

        private static void Write(HttpListenerResponse response, int status, object body)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(body);
            response.StatusCode = status;
            response.ContentType = "application/json; charset=utf-8";
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose() => listener.Close();
    }
}
