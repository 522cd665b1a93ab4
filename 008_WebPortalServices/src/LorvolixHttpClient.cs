/*
 * Sends JSON POST requests to LORVOLIX endpoints through an injected HttpClient, passing each
 * endpoint path as given. MakeContent builds every request body and attaches a token that
 * ApiService generates for the current ClientId. PostInternal then posts the body and turns
 * failures into exceptions. ListContainers and GetLabelsForSample read the reply into a
 * caller-chosen type, while the other public methods await the post and return nothing. ClientId
 * comes from the user's claims at construction and can be reassigned before later calls.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using WebPortal.Types;

namespace WebPortal.Services
{
    public class LorvolixHttpClient
    {
        private readonly ApiService _api;
        private readonly HttpClient _http;

        public string ClientId { get; set; }

        /// <summary>
        /// A string payload is sent unchanged as already-formed JSON, any other non-null object is
        /// serialized with Json.NET, and null yields an empty body; for example new { sampleId =
        /// "S1" } becomes {"sampleId":"S1"}.
        /// </summary>
        private async Task<StringContent> MakeContent(object payload_)
        {
            string json = string.Empty;

            if (payload_ is string json_)
                json = json_;
            else if (payload_ != null)
            {
                var payload = (object)payload_;
                json = JsonConvert.SerializeObject(payload);
            }

            var content = new StringContent(json, Encoding.UTF8, "application/json");

            var headers = content.Headers;
            // The token is requested on each call, so it matches the ClientId at send time; it is
            // added to this content's headers, not to the client's default headers.
            var token = await _api.GenerateLorvolixAuthToken(ClientId);

            // This is our custom header that allow requests from the api to LORVOLIX service api.
            headers.Add("X-LORVOLIX-TOKEN", token);

            return content;
        }

        /// <summary>
        /// Returns the response only for a success status, leaving its disposal to the caller.
        /// </summary>
        private async Task<HttpResponseMessage> PostInternal(string endpoint_, object payload_)
        {
            try
            {
                var content = await MakeContent(payload_);

                var response = await _http.PostAsync(endpoint_, content);

                if (!response.IsSuccessStatusCode)
                {
                    // Disposed here because the caller never receives this response.
                    response.Dispose();
                    throw new Exception($"Error calling LORVOLIX: {endpoint_}");
                }

                return response;
            }
            catch (HttpRequestException httpEx) when (httpEx.InnerException is SocketException socket)
            {
                // Only a refused connection gets a fixed message; other socket errors keep their
                // own text, and exceptions without a socket cause propagate unchanged.
                string message = socket.SocketErrorCode == SocketError.ConnectionRefused ?
                    "Unable to communicate with LORVOLIX" : socket.Message;

                throw new ApiProblemDetailsException(new ApiProblemDetails
                {
                    Status = (int)HttpStatusCode.InternalServerError,
                    Title = "Network Error",
                    Detail = message
                });
            }
        }

        public LorvolixHttpClient(ApiService api_, HttpClient http_, ClaimsPrincipal user_)
        {
            _api = api_;
            _http = http_;

            // With a null user the ClientId stays null and is still passed to token generation.
            ClientId = ClientId ?? user_?.GetClientId();
        }

        public async Task NotifyAboutNewPatient(object payload_)
            => await PostInternal("patients/create", payload_);

        public async Task NotifyAboutModifyPatient(object payload_)
            => await PostInternal("patients/update", payload_);

        public async Task CancelOrder(object payload_)
            => await PostInternal("patients/order/cancel", payload_);

        public async Task UpdateContainers<T>(object payload_)
            => await PostInternal("sample/containers/update", payload_);

        public async Task NotifyAboutNewInsuranceCompany(object payload_)
            => await PostInternal("insurance/create", payload_);

        public async Task SendAPQuery(string sampleId_, System.Threading.CancellationToken token_)
            => await PostInternal("sample/apquery", new { sampleId = sampleId_ });

        /// <summary>
        /// The response body is streamed straight into T with a default JsonSerializer rather than
        /// read into a string first.
        /// </summary>
        public async Task<T> ListContainers<T>(object payload_)
        {
            var responseMessage = await PostInternal("sample/containers/list", payload_);

            using StreamReader reader = new StreamReader(await responseMessage.Content.ReadAsStreamAsync());

            using JsonReader json_reader = new JsonTextReader(reader);

            return new JsonSerializer().Deserialize<T>(json_reader);
        }

        public async Task<T> GetLabelsForSample<T>(object payload_)
        {
            var responseMessage = await PostInternal("sample/labels/list", payload_);

            using StreamReader reader = new StreamReader(await responseMessage.Content.ReadAsStreamAsync());

            using JsonReader json_reader = new JsonTextReader(reader);

            return new JsonSerializer().Deserialize<T>(json_reader);
        }
    }
}
