/*
 * Wraps the gateway's third-party HTTP API for the driver. Every request goes through
 * GetGatewayResultAsync, which calls _AsyncInfoHandler.GetInfoAsync and turns any exception into a
 * GatewayHttpResult with Success false, so the public methods check that flag rather than catch.
 * GetGeneralInfo first copies the current token from Diagnostics into the handler. The device list
 * and heartbeat methods parse the JSON body into plain objects and return null when the request
 * failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace VELLERA
{
    /// <summary>
    /// Result of a 1HOME GET used by the webhook monitor (/info, /info/check).
    /// </summary>
    public sealed class GatewayHttpResult
    {
        /// <summary>
        /// Set to true only when GetInfoAsync returned without throwing, in which case StatusCode
        /// is OK.
        /// </summary>
        public bool Success { get; set; }
        /// <summary>
        /// Stays at its default of 0 when the failure was not an IxteToApiException.
        /// </summary>
        public HttpStatusCode StatusCode { get; set; }
        public string ReasonPhrase { get; set; }
        public Exception Exception { get; set; }
        public string Body { get; set; }
    }

    /// <summary>
    /// One device of the 1HOME /devices list, as seen by rediscovery.
    /// </summary>
    public sealed class GatewayDevice
    {
        public string id { get; set; }
        public string name { get; set; }
        public string type { get; set; }
        public int roomId { get; set; }
        public bool online { get; set; }
        public string backendType { get; set; }
    }

    public sealed class GatewayDeviceList
    {
        public List<GatewayDevice> devices { get; set; } = new List<GatewayDevice>();
    }

    public partial class DeviceTransport
    {
        /// <summary>
        /// Every route is built by appending to this base, e.g. "/info" becomes
        /// "/api/third-party/crestron/v1/info".
        /// </summary>
        private const string GatewayApiPath = "/api/third-party/crestron/v1";

        public string WebhookPath => GatewayApiPath + "/info/webhook";

        public Task<GatewayHttpResult> GetGatewayInfoAsync() => GetGatewayResultAsync(GatewayApiPath + "/info");

        public Task<GatewayHttpResult> GetHealthAsync() => GetGatewayResultAsync(GatewayApiPath + "/info/check");

        /// <summary>
        /// GET /info with the token currently held in Diagnostics (used right after a token change).
        /// </summary>
        public async Task<GatewayHttpResult> GetGeneralInfo()
        {
            try
            {
                // The token is looked up for this driver's id, and a blank token leaves the
                // handler's current token unchanged.
                string token = Diagnostics.GetConnectionToken(_Platform.GetDriverId());
                if (!string.IsNullOrWhiteSpace(token))
                    _AsyncInfoHandler.UpdateAuthenticationToken(token);
            }
            catch (Exception ex)
            {
                // If the token lookup throws, no request is sent and the result has Success false
                // and StatusCode 0.
                return new GatewayHttpResult { Exception = ex, ReasonPhrase = ex.Message };
            }

            return await GetGatewayResultAsync(GatewayApiPath + "/info").ConfigureAwait(false);
        }

        public async Task<GatewayDeviceList> GetGeneralArrivedAllAsync()
        {
            GatewayHttpResult result = await GetGatewayResultAsync(GatewayApiPath + "/devices").ConfigureAwait(false);
            // A failed GET gives null rather than an empty list, so callers can tell a failure
            // apart from zero devices.
            if (!result.Success)
                return null;

            var list = new GatewayDeviceList();
            // A missing or non-array "devices" field gives an empty list.
            foreach (JToken device in JObject.Parse(result.Body)["devices"] as JArray ?? new JArray())
            {
                // The type comes from the nested "type.name", trimmed and lower-cased (" Light "
                // becomes "light"), and missing fields fall back to "Unknown", 0 or false.
                list.devices.Add(new GatewayDevice
                {
                    id = device["id"]?.ToString(),
                    name = device["name"]?.ToString() ?? "Unknown",
                    type = device["type"]?["name"]?.ToString()?.Trim().ToLowerInvariant(),
                    roomId = device["roomId"]?.ToObject<int>() ?? 0,
                    online = device["online"]?.ToObject<bool>() ?? false,
                    backendType = device["backendType"]?.ToString() ?? "Unknown"
                });
            }

            LogDebug("[DISCOVERY][ARRIVED] " + _Platform.GetDriverId() + " Devices=[" + list.devices.Count + "]");
            return list;
        }

        /// <summary>
        /// GET {WebhookPath}?deviceId=.. ; "devices" is returned as List&lt;Dictionary&lt;string, object&gt;&gt;. Null on failure.
        /// </summary>
        public async Task<Dictionary<string, object>> GetGeneralHeartbeatAsync(string deviceId)
        {
            // The id is URL-escaped, and a null id sends an empty "deviceId=" value.
            GatewayHttpResult result = await GetGatewayResultAsync(
                WebhookPath + "?deviceId=" + Uri.EscapeDataString(deviceId ?? string.Empty)).ConfigureAwait(false);

            if (!result.Success)
            {
                // Only 401 and 403 are reported to the authentication fault handler, with this
                // method's name passed as the source. Other failures just return null.
                if (result.StatusCode == HttpStatusCode.Unauthorized || result.StatusCode == HttpStatusCode.Forbidden)
                    _authenticationFaultHandler?.Invoke(result.StatusCode, "GetGeneralHeartbeatAsync");

                return null;
            }

            JObject json = JObject.Parse(result.Body);
            // Converting to a dictionary leaves nested arrays as JToken values, so "devices" is
            // replaced below with plain dictionaries.
            Dictionary<string, object> heartbeat = json.ToObject<Dictionary<string, object>>();

            if (json["devices"] is JArray devices)
            {
                // Array elements that are not JSON objects are dropped.
                heartbeat["devices"] = devices.OfType<JObject>()
                    .Select(d => d.ToObject<Dictionary<string, object>>())
                    .ToList();
            }

            return heartbeat;
        }

        private async Task<GatewayHttpResult> GetGatewayResultAsync(string path)
        {
            try
            {
                string body = await _AsyncInfoHandler.GetInfoAsync(path).ConfigureAwait(false);
                return new GatewayHttpResult { Success = true, StatusCode = HttpStatusCode.OK, ReasonPhrase = "OK", Body = body };
            }
            catch (IxteToApiException ex)
            {
                // ReasonPhrase is the enum name of the status, e.g. "NotFound".
                return new GatewayHttpResult { StatusCode = ex.StatusCode, ReasonPhrase = ex.StatusCode.ToString(), Exception = ex };
            }
            catch (Exception ex)
            {
                return new GatewayHttpResult { ReasonPhrase = ex.Message, Exception = ex };
            }
        }
    }
}
