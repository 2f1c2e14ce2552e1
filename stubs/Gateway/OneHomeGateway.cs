// Stand-in for the 1HOME gateway, not the real device: a small HTTP server on 127.0.0.1 that speaks the part of the 1HOME third-party API the VELLERA driver uses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Gateway
{
    /// <summary>
    /// Serves /info, /info/check, /info/webhook, /devices and changes/register under /api/third-party/crestron/v1,
    /// applies WriteAttribute/SendCommand actions to the devices' state the way the devices would, and posts the
    /// resulting attribute/event messages to the registered callback as {"messages":[...]}.
    /// </summary>
    public class OneHomeGateway
    {
        public const string ApiPath = "/api/third-party/crestron/v1";

        public const string ConsoleUsage =
            "set <deviceId> <clusterId> <attributeId> <json value> | event <deviceId> <clusterId> <eventId> <json value> | " +
            "add-device <id> <type> <name> <roomId> | remove-device <id> | add-room <id> <name> | remove-room <id> | " +
            "functionality-change <deviceId> | token <token> | devices   (ids: decimal or 0x hex)";

        private const int WindowCovering = 0x0102;
        private const int MotionDelayMs = 500;

        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        private readonly object _sync = new object();
        private readonly JArray _rooms;
        private readonly JArray _devices;
        private readonly Dictionary<string, JToken> _state = new Dictionary<string, JToken>(StringComparer.Ordinal);
        private HttpListener _listener;
        private Task _posts = Task.CompletedTask;

        public OneHomeGateway(string dataFile, string token, int port)
        {
            JObject data = JObject.Parse(File.ReadAllText(dataFile));
            _rooms = data["rooms"] as JArray ?? new JArray();
            _devices = data["devices"] as JArray ?? new JArray();
            Token = token;
            Port = port;
        }

        /// <summary>Listening port; 0 before Start() picks a free one.</summary>
        public int Port { get; private set; }

        /// <summary>Bearer token the gateway accepts; can be changed while running.</summary>
        public string Token { get; set; }

        /// <summary>Callback URL from the last POST changes/register, or null.</summary>
        public string CallbackUrl { get; private set; }

        public Action<string> Log { get; set; } = line => Console.WriteLine(line);

        public void Start()
        {
            if (Port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }

            _listener = new HttpListener();
            _listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            _listener.Start();
            Task.Run(() => ListenAsync(_listener));
            Log("[GATEWAY] Listening on http://127.0.0.1:" + Port + ApiPath);
        }

        public void Stop()
        {
            HttpListener listener = _listener;
            _listener = null;
            if (listener == null) return;
            try { listener.Stop(); listener.Close(); } catch { }
            Log("[GATEWAY] Stopped.");
        }

        private async Task ListenAsync(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch { break; }
                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            int status = 200;
            JToken reply;
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                string path = context.Request.Url.AbsolutePath.TrimEnd('/');
                string method = context.Request.HttpMethod;

                if (context.Request.Headers["Authorization"] != "Bearer " + Token)
                {
                    status = 401;
                    reply = Error("Invalid token.");
                }
                else
                {
                    reply = Route(method, path, context.Request.QueryString["deviceId"], body, ref status);
                }
                Log("[GATEWAY][HTTP] " + method + " " + context.Request.Url.PathAndQuery + " -> " + status);
            }
            catch (Exception ex)
            {
                status = 400;
                reply = Error(ex.Message);
            }

            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch { }
        }

        private JToken Route(string method, string path, string deviceId, string body, ref int status)
        {
            lock (_sync)
            {
                switch (method + " " + path)
                {
                    case "GET " + ApiPath + "/info":
                        return new JObject { ["name"] = "1HOME stand-in", ["firmware"] = "stand-in", ["status"] = "ok", ["devices"] = _devices.Count };
                    case "GET " + ApiPath + "/info/check":
                        return new JObject { ["status"] = "ok" };
                    case "GET " + ApiPath + "/info/webhook":
                        return new JObject
                        {
                            ["status"] = CallbackUrl == null ? "INACTIVE" : "ACTIVE",
                            ["callbackUrl"] = CallbackUrl,
                            ["devices"] = new JArray(_devices.Where(d => deviceId == null || (string)d["id"] == deviceId)
                                .Select(d => new JObject { ["id"] = d["id"], ["live"] = d["online"] }))
                        };
                    case "GET " + ApiPath + "/devices":
                        return new JObject { ["rooms"] = _rooms.DeepClone(), ["devices"] = _devices.DeepClone() };
                    case "POST " + ApiPath + "/changes/register":
                        CallbackUrl = (string)JObject.Parse(body)["callbackUrl"];
                        Log("[GATEWAY][REGISTER] Callback=[" + CallbackUrl + "]");
                        return new JObject { ["status"] = "ok" };
                    case "POST " + ApiPath + "/devices":
                        foreach (JToken item in JArray.Parse(body))
                        {
                            JObject device = Find((string)item["deviceId"]);
                            if (device == null)
                            {
                                status = 404;
                                return Error("Unknown device " + item["deviceId"]);
                            }
                            foreach (JToken action in item["actions"] ?? new JArray())
                                Apply(device, action);
                        }
                        return new JObject { ["status"] = "ok" };
                }
            }

            status = 404;
            return Error("Not found.");
        }

        // What the device does with one action of POST /devices, and the feedback it reports.
        private void Apply(JObject device, JToken action)
        {
            string id = (string)device["id"];
            string type = ((string)device["type"]?["name"] ?? string.Empty).ToLowerInvariant();
            int cluster = (int)action["clusterId"];

            if ((string)action["type"] == "WriteAttribute")
            {
                int attribute = (int)action["attributeId"];
                JToken value = action["value"];

                if (cluster == WindowCovering && (attribute == 0x3F00 || attribute == 0x3F02))
                {
                    MoveShade(id, attribute == 0x3F00, (double)value);
                    return;
                }

                var feedback = new List<JObject> { Feedback(id, cluster, attribute, value) };
                if (cluster == 0x0008 && attribute == 0x3F00)
                    feedback.Add(Feedback(id, 0x0006, 0x3F00, (double)value > 0));
                if (cluster == 0x0300 && attribute == 0x3F00 && type == "lightcolor")
                    feedback.Add(Feedback(id, 0x0300, 0x3F05, "ct"));
                Post(feedback);
                return;
            }

            int command = (int)action["commandId"];
            JArray parameters = action["params"] as JArray ?? new JArray();

            if (cluster == 0x0006 && command == 0x3F01)
            {
                // Triggers: the push button reports a switch event, pulse and scene triggers report on/off.
                Post(new List<JObject>
                {
                    type == "pushbutton"
                        ? Message("event", Payload(id, 0x003B, "eventId", 0x3F00, new JObject { ["value"] = true }))
                        : Feedback(id, 0x0006, 0x3F00, true)
                });
            }
            else if (cluster == 0x0300 && command == 0x3F00 && parameters.Count >= 2)
            {
                var feedback = new List<JObject>
                {
                    Feedback(id, 0x0300, 0x3F01, (int)Math.Round((double)parameters[0])),
                    Feedback(id, 0x0300, 0x3F02, (int)Math.Round((double)parameters[1])),
                    Feedback(id, 0x0300, 0x3F05, "hs")
                };
                if (parameters.Count > 2)
                {
                    int level = (int)Math.Round((double)parameters[2]);
                    feedback.Add(Feedback(id, 0x0008, 0x3F00, level));
                    feedback.Add(Feedback(id, 0x0006, 0x3F00, level > 0));
                }
                Post(feedback);
            }
            else if (cluster == WindowCovering && command == 0x3F00) MoveShade(id, true, 0);
            else if (cluster == WindowCovering && command == 0x3F01) MoveShade(id, true, 100);
            else if (cluster == WindowCovering && command == 0x3F02)
            {
                Post(new List<JObject>
                {
                    Feedback(id, WindowCovering, 0x3F00, State(id, WindowCovering, 0x3F01)),
                    Feedback(id, WindowCovering, 0x3F04, Motion("not_moving", "not_moving"))
                });
            }
            else
            {
                Log("[GATEWAY][COMMAND][IGNORED] Device=[" + id + "], Cluster=[" + cluster + "], Command=[" + command + "]");
            }
        }

        // Lift 0 = open, 100 = closed (as the driver's UI reads it). Reports the target and the motion now, the reached position and "not_moving" a moment later.
        private void MoveShade(string id, bool lift, double target)
        {
            double current = (double)State(id, WindowCovering, lift ? 0x3F01 : 0x3F03);
            string motion = target < current ? "opening" : target > current ? "closing" : "not_moving";

            Post(new List<JObject>
            {
                Feedback(id, WindowCovering, lift ? 0x3F00 : 0x3F02, target),
                Feedback(id, WindowCovering, 0x3F04, lift ? Motion(motion, "not_moving") : Motion("not_moving", motion))
            });
            Post(new List<JObject>
            {
                Feedback(id, WindowCovering, lift ? 0x3F01 : 0x3F03, target),
                Feedback(id, WindowCovering, 0x3F04, Motion("not_moving", "not_moving"))
            }, MotionDelayMs);
        }

        private static JObject Motion(string lift, string tilt)
        {
            return new JObject { ["global"] = lift != "not_moving" ? lift : tilt, ["lift"] = lift, ["tilt"] = tilt };
        }

        public void ApplyConsoleLine(string line)
        {
            string[] t = (line ?? string.Empty).Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (t.Length == 0) return;

            try
            {
                lock (_sync)
                {
                    switch (t[0].ToLowerInvariant())
                    {
                        case "set":
                            {
                                int cluster = ParseId(t[2]), attribute = ParseId(t[3]);
                                JToken value = JToken.Parse(Rest(line, 4));
                                JObject device = Find(t[1]);
                                if (device != null && cluster == 0xFC00)
                                {
                                    if (attribute == 0xF001) device["name"] = value.DeepClone();
                                    if (attribute == 0xF002) device["roomId"] = value.DeepClone();
                                    if (attribute == 0xF003) device["online"] = value.DeepClone();
                                }
                                Post(new List<JObject> { Feedback(t[1], cluster, attribute, value) });
                                break;
                            }
                        case "event":
                            Post(new List<JObject>
                            {
                                Message("event", Payload(t[1], ParseId(t[2]), "eventId", ParseId(t[3]), new JObject { ["value"] = JToken.Parse(Rest(line, 4)) }))
                            });
                            break;
                        case "add-device":
                            {
                                int roomId = int.Parse(t[t.Length - 1], CultureInfo.InvariantCulture);
                                var device = new JObject
                                {
                                    ["id"] = t[1], ["type"] = new JObject { ["name"] = t[2] }, ["name"] = string.Join(" ", t.Skip(3).Take(t.Length - 4)),
                                    ["roomId"] = roomId, ["online"] = true, ["backendType"] = "KNX", ["bridgeToMatter"] = false, ["unableToLoad"] = false
                                };
                                _devices.Add(device);
                                JObject payload = (JObject)device.DeepClone();
                                payload.Remove("id");
                                payload.AddFirst(new JProperty("deviceId", t[1]));
                                JToken room = _rooms.FirstOrDefault(r => (int)r["id"] == roomId);
                                if (room != null) payload["room"] = new JObject { ["name"] = room["name"] };
                                Post(new List<JObject> { Message("device-add", payload) });
                                break;
                            }
                        case "remove-device":
                            Find(t[1])?.Remove();
                            Post(new List<JObject> { Message("device-remove", new JObject { ["deviceId"] = t[1] }) });
                            break;
                        case "add-room":
                            _rooms.Add(new JObject { ["id"] = int.Parse(t[1], CultureInfo.InvariantCulture), ["name"] = Rest(line, 2) });
                            Post(new List<JObject> { Message("room-add", new JObject { ["roomId"] = int.Parse(t[1], CultureInfo.InvariantCulture), ["name"] = Rest(line, 2) }) });
                            break;
                        case "remove-room":
                            {
                                int roomId = int.Parse(t[1], CultureInfo.InvariantCulture);
                                foreach (JToken gone in _rooms.Where(r => (int)r["id"] == roomId).Concat(_devices.Where(d => (int)d["roomId"] == roomId)).ToList())
                                    gone.Remove();
                                Post(new List<JObject> { Message("room-remove", new JObject { ["roomId"] = roomId }) });
                                break;
                            }
                        case "functionality-change":
                            Post(new List<JObject> { Message("device-functionality-change", new JObject { ["deviceId"] = t[1] }) });
                            break;
                        case "token":
                            Token = t[1];
                            Log("[GATEWAY] Token changed.");
                            break;
                        case "devices":
                            foreach (JToken d in _devices)
                                Log(d["id"] + "  " + d["type"]?["name"] + "  \"" + d["name"] + "\"  room " + d["roomId"] + (d["online"]?.Value<bool>() == false ? "  offline" : string.Empty));
                            break;
                        default:
                            Log("Usage: " + ConsoleUsage);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log("[GATEWAY][CONSOLE][ERROR] " + ex.Message + Environment.NewLine + "Usage: " + ConsoleUsage);
            }
        }

        private JObject Find(string deviceId)
        {
            return _devices.OfType<JObject>().FirstOrDefault(d => (string)d["id"] == deviceId);
        }

        private JToken State(string id, int cluster, int attribute)
        {
            return _state.TryGetValue(id + "/" + cluster + "/" + attribute, out JToken value) ? value : new JValue(0.0);
        }

        private JObject Feedback(string id, int cluster, int attribute, JToken value)
        {
            _state[id + "/" + cluster + "/" + attribute] = value;
            return Message("attribute", Payload(id, cluster, "attributeId", attribute, value));
        }

        private static JObject Payload(string id, int cluster, string idName, int attributeOrEvent, JToken value)
        {
            return new JObject { ["deviceId"] = id, ["endpointId"] = 1, ["clusterId"] = cluster, [idName] = attributeOrEvent, ["value"] = value.DeepClone() };
        }

        private static JObject Message(string type, JObject payload)
        {
            return new JObject { ["type"] = type, ["payload"] = payload };
        }

        private static JObject Error(string message)
        {
            return new JObject { ["error"] = message };
        }

        private static int ParseId(string text)
        {
            return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? int.Parse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
                : int.Parse(text, CultureInfo.InvariantCulture);
        }

        // The text after the first <count> words of a console line.
        private static string Rest(string line, int count)
        {
            string[] parts = line.Trim().Split((char[])null, count + 1, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length <= count) throw new FormatException("Missing value.");
            return parts[count].Trim();
        }

        // Posts {"messages":[...]} to the registered callback; posts go out one after another, in order.
        private void Post(List<JObject> messages, int delayMs = 0)
        {
            string url = CallbackUrl;
            if (string.IsNullOrEmpty(url))
            {
                Log("[GATEWAY][CALLBACK][SKIP] No callback registered; " + messages.Count + " message(s) dropped.");
                return;
            }

            string json = new JObject { ["messages"] = new JArray(messages) }.ToString(Formatting.None);
            lock (_sync)
            {
                _posts = _posts.ContinueWith(async _ =>
                {
                    if (delayMs > 0) await Task.Delay(delayMs);
                    try
                    {
                        using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                        using (HttpResponseMessage response = await Http.PostAsync(url, content))
                            Log("[GATEWAY][CALLBACK] " + (int)response.StatusCode + " " + json);
                    }
                    catch (Exception ex)
                    {
                        Log("[GATEWAY][CALLBACK][ERROR] " + ex.Message);
                    }
                }).Unwrap();
            }
        }
    }
}
