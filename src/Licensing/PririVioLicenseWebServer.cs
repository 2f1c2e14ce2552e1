/*
 * Serves the license page over HttpListener on every host name at the given port. Start opens the
 * listener and a background thread that accepts requests and queues each one on the thread pool;
 * Handle routes POST /save, /validate and /clear to the client and renders the page from a fresh
 * snapshot plus the operation's result. Dispose sets the flag and closes the listener, which ends
 * the accept loop.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace PririVio.Licensing
{
    /// <summary>
    /// The installer's license page on the licensing web port: shows the client's state and
    /// saves, validates or clears the license key through plain HTML forms.
    /// </summary>
    public sealed class PririVioLicenseWebServer : IDisposable
    {
        private readonly PririVioLicenseClient _client;
        private readonly int _port;
        private readonly Action<string> _log;
        private HttpListener _listener;
        private Thread _thread;
        /// <summary>
        /// Volatile because the accept thread reads it while Dispose sets it from another thread.
        /// </summary>
        private volatile bool _disposed;

        /// <summary>
        /// The client is required; log may be null, in which case SafeLog does nothing.
        /// </summary>
        public PririVioLicenseWebServer(PririVioLicenseClient client, int port, Action<string> log)
        {
            if (client == null) throw new ArgumentNullException("client");
            _client = client;
            _port = port;
            _log = log;
        }

        /// <summary>
        /// Falls back to the loopback address when no local IPv4 address is found, and appends the
        /// port either way.
        /// </summary>
        public string Url
        {
            get
            {
                string address = PririVioLicenseClient.GetLocalIPv4Address();
                return "http://" + (string.IsNullOrWhiteSpace(address) ? "127.0.0.1" : address) + ":" + _port.ToString() + "/";
            }
        }

        public void Start()
        {
            // Throws after Dispose; the flag is never cleared, so a disposed server cannot be
            // started again.
            if (_disposed) throw new ObjectDisposedException("PririVioLicenseWebServer");
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://*:" + _port.ToString() + "/");
            // Stops a client that disconnects mid-response from raising errors on write.
            listener.IgnoreWriteExceptions = true;
            listener.Start();
            _listener = listener;
            // Marked as background so the thread does not keep the process alive.
            _thread = new Thread(delegate () { Listen(listener); }) { IsBackground = true, Name = "PririVio license web " + _port.ToString() };
            _thread.Start();
        }

        /// <summary>
        /// GetContext blocks until a request arrives; failures are skipped unless the server is
        /// disposed, in which case the loop returns. Each request runs on the thread pool, so a
        /// slow license call does not hold up the next accept.
        /// </summary>
        private void Listen(HttpListener listener)
        {
            while (!_disposed)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch { if (_disposed) return; continue; }
                ThreadPool.QueueUserWorkItem(delegate { Handle(context); });
            }
        }

        /// <summary>
        /// Only a POST to one of the three action paths runs an operation; any other method on /
        /// shows the page, and everything else, a POST to / included, gets 404. A missing
        /// licenseKey field saves an empty string. Exceptions become a 500 with the encoded
        /// message, and the response is closed on every path.
        /// </summary>
        private void Handle(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                string path = context.Request.Url.AbsolutePath;
                bool post = string.Equals(context.Request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase);
                PririVioLicenseClient.OperationResult result = null;
                string key;
                if (post && path == "/save") result = _client.SaveAndValidate(ReadForm(context.Request).TryGetValue("licenseKey", out key) ? key : string.Empty);
                else if (post && path == "/validate") result = _client.ValidateNow();
                else if (post && path == "/clear") result = _client.ClearLocalLicense();
                else if (post || path != "/")
                {
                    Write(response, 404, "Not found.");
                    return;
                }
                // The path without its leading slash names the action in the log, such as "save".
                if (result != null) SafeLog("PririVio licensing page " + path.Substring(1) + ": " + result.Message);
                Write(response, 200, BuildPage(_client.GetSnapshot(), result));
            }
            catch (Exception ex)
            {
                try { Write(response, 500, Encode(ex.Message)); } catch { }
            }
            finally
            {
                try { response.Close(); } catch { }
            }
        }

        /// <summary>
        /// Parses a URL-encoded form body. Pairs without '=' or with an empty name are skipped, and
        /// a repeated name keeps its last value; decoding turns '+' into a space, so
        /// licenseKey=AB+12 reads as "AB 12".
        /// </summary>
        private static Dictionary<string, string> ReadForm(HttpListenerRequest request)
        {
            Dictionary<string, string> form = new Dictionary<string, string>(StringComparer.Ordinal);
            string body;
            // Disposing the reader also closes the request stream.
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            foreach (string pair in body.Split('&'))
            {
                int equals = pair.IndexOf('=');
                if (equals <= 0) continue;
                form[WebUtility.UrlDecode(pair.Substring(0, equals))] = WebUtility.UrlDecode(pair.Substring(equals + 1));
            }
            return form;
        }

        /// <summary>
        /// The length is set before the body is written; no-store keeps browsers from caching a
        /// page that shows license state.
        /// </summary>
        private static void Write(HttpListenerResponse response, int statusCode, string html)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(html);
            response.StatusCode = statusCode;
            response.ContentType = "text/html; charset=utf-8";
            response.Headers["Cache-Control"] = "no-store";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Every value passes through Encode before it reaches the markup, and the key appears only
        /// in its masked form.
        /// </summary>
        private static string BuildPage(PririVioLicenseClient.Snapshot s, PririVioLicenseClient.OperationResult result)
        {
            StringBuilder html = new StringBuilder();
            html.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>").Append(Encode(s.PackageName)).Append(" license</title></head><body>");
            html.Append("<h1>").Append(Encode(s.PackageName)).Append(" license (").Append(Encode(s.PackageCode)).Append(")</h1>");
            if (result != null)
                html.Append("<p id=\"result\" class=\"").Append(result.Success ? "ok" : "fail").Append("\">").Append(Encode(result.Message)).Append("</p>");
            html.Append("<table>");
            Row(html, "Status", s.Status);
            Row(html, "Connectivity", s.ConnectivityStatus);
            Row(html, "Message", s.Message);
            Row(html, "Runtime licensed", s.RuntimeLicensed ? "Yes" : "No");
            Row(html, "License key", s.KeyConfigured ? s.MaskedLicenseKey : "Not set");
            Row(html, "Commissioning trial", s.CommissioningTrialActive
                ? "Active, " + s.CommissioningTrialRemainingMinutes.ToString(CultureInfo.InvariantCulture) + " minutes left"
                : (s.CommissioningTrialConsumed ? "Used" : "Not active"));
            Row(html, "Trial expires", FormatUtc(s.CommissioningTrialExpiresUtc));
            Row(html, "Entitlement / activation", s.EntitlementStatus + " / " + s.ActivationStatus);
            Row(html, "Lease", s.LeaseExpiresUtc.HasValue ? "Until " + FormatUtc(s.LeaseExpiresUtc) + ", " + s.LeaseRemainingMinutes.ToString(CultureInfo.InvariantCulture) + " minutes left" : "None");
            Row(html, "Grace", s.GraceExpiresUtc.HasValue ? "Until " + FormatUtc(s.GraceExpiresUtc) + ", " + s.GraceRemainingMinutes.ToString(CultureInfo.InvariantCulture) + " minutes left" : "None");
            Row(html, "Revoked", s.Revoked ? "Yes" : "No");
            Row(html, "Last check", FormatUtc(s.LastCheckUtc));
            Row(html, "Last success", FormatUtc(s.LastSuccessUtc));
            Row(html, "Clock", s.ClockAuthority);
            Row(html, "Processor", s.ProcessorModel + ", serial " + s.ProcessorSerial + ", MAC " + s.ProcessorMac);
            Row(html, "Fingerprint", s.ProcessorFingerprint);
            Row(html, "Driver version", s.DriverVersion);
            Row(html, "Licensing service", s.EndpointUrl);
            Row(html, "Account", s.AccountUrl);
            html.Append("</table>");
            html.Append("<form method=\"post\" action=\"/save\"><label>License key <input type=\"text\" name=\"licenseKey\" autocomplete=\"off\"></label> <button type=\"submit\">Save and validate</button></form>");
            html.Append("<form method=\"post\" action=\"/validate\"><button type=\"submit\">Validate now</button></form>");
            html.Append("<form method=\"post\" action=\"/clear\"><button type=\"submit\">Clear local license</button></form>");
            html.Append("</body></html>");
            return html.ToString();
        }

        private static void Row(StringBuilder html, string name, string value)
        {
            html.Append("<tr><th>").Append(Encode(name)).Append("</th><td>").Append(Encode(value)).Append("</td></tr>");
        }

        /// <summary>
        /// Null gives "-". The value is formatted as given, without conversion, before " UTC" is
        /// appended.
        /// </summary>
        private static string FormatUtc(DateTime? value)
        {
            return value.HasValue ? value.Value.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC" : "-";
        }

        private static string Encode(string value)
        {
            return WebUtility.HtmlEncode(value ?? string.Empty);
        }

        /// <summary>
        /// Swallows exceptions from the log callback so that logging cannot fail a request.
        /// </summary>
        private void SafeLog(string message)
        {
            if (_log == null) return;
            try { _log(message ?? string.Empty); } catch { }
        }

        /// <summary>
        /// Repeat calls return at once. Closing the listener makes the blocked GetContext throw,
        /// and the loop then sees the flag and returns; the thread is not joined.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try { if (_listener != null) _listener.Close(); } catch { }
            _listener = null;
        }
    }
}
