// Stand-in for the UniFi Network controller, used by the tests and the host example.
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnifiNetwork
{
    /// <summary>
    /// UnifiController serves the login API (UniFi OS under /proxy/network, or classic), its event
    /// socket and the integration API from one live JSON state.
    /// </summary>
    public sealed class UnifiController : IDisposable
    {
        private const string OsPrefix = "/proxy/network";
        private const string ApiPrefix = "/proxy/network/integration/v1";
        private static readonly Reply NotFound = new Reply(404, null);
        private static readonly Reply Upgrade = new Reply(101, null);

        private readonly HashSet<string> sessions = new HashSet<string>();
        private readonly List<WebSocket> sockets = new List<WebSocket>();
        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
        private WebApplication app;
        private X509Certificate2 certificate;
        private int failures;
        private DateTime lastFailure;
        private bool disposed;

        /// <summary>The bound address, e.g. https://127.0.0.1:41234.</summary>
        public string Url { get; private set; }

        public int Port { get; private set; }

        /// <summary>The whole live state; lock it to read or change it.</summary>
        public JObject State { get; private set; }

        /// <summary>Every request as "METHOD /path?query" plus " " + body when there is one.</summary>
        public List<string> Log { get; } = new List<string>();

        private UnifiController()
        {
        }

        public static UnifiController Start(string url, string stateFile)
        {
            UnifiController controller = new UnifiController();
            // The state is read from the file once, and every change stays in memory. Nothing
            // writes it back, unlike the real controller, which keeps its changes.
            controller.State = JObject.Parse(File.ReadAllText(stateFile));
            controller.certificate = makeCertificate();

            WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(o => o.ConfigureHttpsDefaults(h => h.ServerCertificate = controller.certificate));
            builder.WebHost.UseUrls(url);

            WebApplication app = controller.app = builder.Build();
            app.UseWebSockets();
            app.Run(controller.handle);
            app.StartAsync().GetAwaiter().GetResult();

            controller.Url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
            controller.Port = new Uri(controller.Url).Port;
            return controller;
        }

        /// <summary>Sends {"meta":{"rc":"ok","message":messageClass},"data":data} to every open event socket.</summary>
        public void Push(string messageClass, JArray data)
        {
            JObject message = new JObject { ["meta"] = new JObject { ["rc"] = "ok", ["message"] = messageClass }, ["data"] = data ?? new JArray() };
            byte[] bytes = Encoding.UTF8.GetBytes(message.ToString(Formatting.None));

            eachSocket(ws => ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, timeout()));
        }

        /// <summary>Forgets every login session, so the next login-mode call gets 401.</summary>
        public void ExpireSessions()
        {
            lock (sessions)
            {
                sessions.Clear();
            }
        }

        /// <summary>Closes every open event socket and waits (up to 2 s) for the peers to answer.</summary>
        public void CloseSockets()
        {
            eachSocket(ws => ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "closing", timeout()));

            SpinWait.SpinUntil(() => { lock (sockets) { return sockets.Count == 0; } }, 2000);
            lock (sockets)
            {
                sockets.ForEach(ws => ws.Abort());
                sockets.Clear();
            }
        }

        public void WaitForShutdown()
        {
            app.WaitForShutdown();
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            CloseSockets();
            app.StopAsync().GetAwaiter().GetResult();
            app.DisposeAsync().AsTask().GetAwaiter().GetResult();
            certificate.Dispose();
        }

        private static X509Certificate2 makeCertificate()
        {
            using (RSA rsa = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest("CN=UniFi Network stand-in", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
                names.AddIpAddress(IPAddress.Loopback);
                names.AddDnsName("localhost");
                request.CertificateExtensions.Add(names.Build());

                // The PFX round trip gives Kestrel on Linux a certificate whose private key it can use.
                using (X509Certificate2 made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1)))
                {
                    return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
                }
            }
        }

        private static CancellationToken timeout()
        {
            return new CancellationTokenSource(TimeSpan.FromSeconds(5)).Token;
        }

        /// <summary>Runs one send on every open socket, one send at a time.</summary>
        private void eachSocket(Func<WebSocket, Task> send)
        {
            List<WebSocket> open;
            lock (sockets)
            {
                open = sockets.ToList();
            }

            sendLock.Wait();
            try
            {
                foreach (WebSocket ws in open.Where(ws => ws.State == WebSocketState.Open))
                {
                    try
                    {
                        send(ws).GetAwaiter().GetResult();
                    }
                    catch (Exception)
                    {
                        // Its read loop drops a failed socket.
                    }
                }
            }
            finally
            {
                sendLock.Release();
            }
        }

        private async Task handle(HttpContext ctx)
        {
            HttpRequest request = ctx.Request;
            string path = request.Path.Value ?? "/";
            // An upgrade request's body is the socket itself, so it is never read here.
            string text = ctx.WebSockets.IsWebSocketRequest ? string.Empty : await new StreamReader(request.Body).ReadToEndAsync();
            JObject body = parse(text);

            lock (Log)
            {
                Log.Add(request.Method + " " + path + request.QueryString.Value
                    + (text.Length > 0 ? " " + (body?.ToString(Formatting.None) ?? text) : string.Empty));
            }

            List<(string, JArray)> pushes = new List<(string, JArray)>();
            Reply reply;
            string json;
            lock (State)
            {
                reply = route(ctx, request.Method, path, body, pushes);
                json = reply.Body?.ToString(Formatting.None);
            }

            pushes.ForEach(push => Push(push.Item1, push.Item2));

            if (reply == Upgrade)
            {
                await serveSocket(ctx);
                return;
            }

            ctx.Response.StatusCode = reply.Status;
            if (json != null)
            {
                ctx.Response.ContentType = "application/json";
                await ctx.Response.WriteAsync(json);
            }
        }

        private async Task serveSocket(HttpContext ctx)
        {
            WebSocket ws = await ctx.WebSockets.AcceptWebSocketAsync();
            lock (sockets)
            {
                sockets.Add(ws);
            }

            byte[] buffer = new byte[4096];
            try
            {
                // Incoming messages are ignored; the loop only notices the close.
                while ((await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ctx.RequestAborted)).MessageType != WebSocketMessageType.Close)
                {
                }
                if (ws.State == WebSocketState.CloseReceived)
                {
                    // The peer closed first: finish its handshake.
                    await sendLock.WaitAsync();
                    try
                    {
                        await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, timeout());
                    }
                    finally
                    {
                        sendLock.Release();
                    }
                }
            }
            catch (Exception)
            {
                // An aborted peer simply ends the socket.
            }
            finally
            {
                lock (sockets)
                {
                    sockets.Remove(ws);
                }
                ws.Dispose();
            }
        }

        /// <summary>Answers one request; runs under lock (State).</summary>
        private Reply route(HttpContext ctx, string method, string path, JObject body, List<(string, JArray)> pushes)
        {
            bool os = (bool?)State["unifiOS"] ?? true;

            if (path == "/api/auth/login" || path == "/api/login")
            {
                return method == "POST" && os == (path == "/api/auth/login") ? login(ctx, body, os) : NotFound;
            }

            if (path.StartsWith(ApiPrefix + "/"))
            {
                return integration(ctx, method, path.Substring(ApiPrefix.Length).Trim('/').Split('/'), body);
            }

            string prefix = os ? OsPrefix : string.Empty;
            if (!path.StartsWith(prefix + "/api/") && !path.StartsWith(prefix + "/wss/"))
            {
                return NotFound;
            }

            if (!hasSession(ctx))
            {
                return error(401, "api.err.LoginRequired");
            }

            string[] p = path.Substring(prefix.Length).Trim('/').Split('/');
            if (method == "GET" && p is ["api", "self", "sites"])
            {
                return ok(new JArray(list("sites").Select(s => new JObject { ["_id"] = s["id"], ["name"] = s["name"], ["desc"] = s["desc"], ["internalReference"] = s["name"] })));
            }

            if (p is not [_, "s", var site, ..])
            {
                return NotFound;
            }

            if (!list("sites").Any(s => (string)s["name"] == site))
            {
                return error(400, "api.err.NoSiteContext");
            }

            switch (method, string.Join("/", p.Skip(3)), p[0])
            {
            case ("GET", "stat/device", "api"):
                return ok(new JArray(list("devices")));
            case ("GET", "stat/sta", "api"):
                return ok(new JArray(list("clients")));
            case ("POST", "cmd/devmgr", "api"):
                return deviceCommand(body, pushes);
            case ("POST", "cmd/stamgr", "api"):
                return stationCommand(body, pushes);
            case ("GET", "events", "wss"):
                return ctx.WebSockets.IsWebSocketRequest ? Upgrade : error(400, "api.err.InvalidPayload");
            }

            return method == "PUT" && p is ["api", "s", _, "rest", "device", var id] ? updateDevice(id, body, pushes) : NotFound;
        }

        private Reply login(HttpContext ctx, JObject body, bool os)
        {
            if (failures >= 5 && DateTime.UtcNow - lastFailure < TimeSpan.FromSeconds(60))
            {
                return new Reply(429, null);
            }

            if ((string)body?["username"] != (string)State["username"] || (string)body?["password"] != (string)State["password"])
            {
                failures++;
                lastFailure = DateTime.UtcNow;
                return error(os ? 401 : 400, "api.err.Invalid");
            }

            failures = 0;
            if ((bool?)State["twoFactor"] == true)
            {
                return error(499, "api.err.Ubic2faTokenRequired");
            }

            string token = RandomNumberGenerator.GetHexString(32, true);
            lock (sessions)
            {
                sessions.Add(token);
            }
            ctx.Response.Headers.Append("Set-Cookie", (os ? "TOKEN=" : "unifises=") + token + "; Path=/; Secure; HttpOnly");
            ctx.Response.Headers["X-CSRF-Token"] = RandomNumberGenerator.GetHexString(32, true);
            return ok(new JArray());
        }

        private bool hasSession(HttpContext ctx)
        {
            lock (sessions)
            {
                return new[] { "TOKEN", "unifises" }.Any(n => ctx.Request.Cookies.TryGetValue(n, out string v) && sessions.Contains(v));
            }
        }

        /// <summary>cmd/devmgr: restart, set-locate, unset-locate, power-cycle.</summary>
        private Reply deviceCommand(JObject body, List<(string, JArray)> pushes)
        {
            JObject device = byMac("devices", body?["mac"]);
            if (device == null)
            {
                return error(400, "api.err.UnknownDevice");
            }

            switch ((string)body["cmd"])
            {
            // A restart here only records the reboot type and bumps a counter. The device entry
            // stays online, whereas the real controller restarts the device.
            case "restart":
                device["last_reboot_type"] = (string)body["reboot_type"] ?? "soft";
                count(device, "restarts");
                break;
            // Locate only flips a flag in the state. The real controller makes the device flash
            // its LED.
            case "set-locate":
            case "unset-locate":
                device["locating"] = (string)body["cmd"] == "set-locate";
                break;
            // A power cycle only bumps the port's counter and leaves its PoE fields as they are.
            // The real controller briefly cuts power on that port.
            case "power-cycle":
                JObject port = entry(device, "port_table", "port_idx", (int?)body["port_idx"] ?? 0);
                if (port == null)
                {
                    return error(400, "api.err.InvalidPayload");
                }
                count(port, "power_cycles");
                break;
            default:
                return error(400, "api.err.InvalidPayload");
            }

            pushes.Add(("device:sync", new JArray(device)));
            return ok(new JArray());
        }

        /// <summary>cmd/stamgr: block-sta, unblock-sta, kick-sta.</summary>
        private Reply stationCommand(JObject body, List<(string, JArray)> pushes)
        {
            string cmd = (string)body?["cmd"];
            JObject client = byMac("clients", body?["mac"]);
            if (client == null)
            {
                return error(400, "api.err.UnknownStation");
            }

            string mac = (string)client["mac"];
            string key = "EVT_WU_Disconnected", text = "disconnected";
            if (cmd == "block-sta" || cmd == "unblock-sta")
            {
                text = cmd == "block-sta" ? "blocked" : "unblocked";
                client["blocked"] = cmd == "block-sta";
                key = ((bool?)client["is_wired"] == true ? "EVT_LC_" : "EVT_WC_") + (cmd == "block-sta" ? "Blocked" : "Unblocked");
            }
            else if (cmd == "kick-sta")
            {
                // Kicking only counts and pushes a disconnect event. The client stays in the
                // clients table, while the real controller drops its connection.
                count(client, "kicks");
            }
            else
            {
                return error(400, "api.err.InvalidPayload");
            }

            pushes.Add(("events", new JArray(new JObject { ["key"] = key, ["user"] = mac, ["msg"] = "User[" + mac + "] " + text })));
            return ok(new JArray());
        }

        /// <summary>rest/device/{id}: stores port and outlet overrides and applies them to the live tables.</summary>
        private Reply updateDevice(string id, JObject body, List<(string, JArray)> pushes)
        {
            JObject device = list("devices").FirstOrDefault(d => (string)d["_id"] == id || (string)d["device_id"] == id);
            if (device == null)
            {
                return error(400, "api.err.UnknownDevice");
            }

            if (body?["port_overrides"] is JArray ports)
            {
                device["port_overrides"] = ports;
                foreach (JObject o in ports.OfType<JObject>())
                {
                    JObject port = entry(device, "port_table", "port_idx", (int?)o["port_idx"] ?? 0);
                    string mode = (string)o["poe_mode"];
                    if (port != null && mode != null)
                    {
                        // A port powers its device again only when one is attached (pd).
                        bool powered = mode != "off" && (bool?)port["pd"] == true;
                        port["poe_mode"] = mode;
                        port["poe_good"] = powered;
                        // The drawn power is a fixed figure here, not a measured value as the real
                        // controller reports.
                        port["poe_power"] = powered ? "3.52" : "0.00";
                    }
                }
            }

            if (body?["outlet_overrides"] is JArray outlets)
            {
                device["outlet_overrides"] = outlets;
                foreach (JObject o in outlets.OfType<JObject>())
                {
                    JObject outlet = entry(device, "outlet_table", "index", (int?)o["index"] ?? 0);
                    if (outlet != null && (bool?)o["relay_state"] is bool relay)
                    {
                        outlet["poe_enable"] = relay;
                        outlet["relay_state"] = relay;
                    }
                }
            }

            pushes.Add(("device:sync", new JArray(device)));
            return ok(new JArray(device));
        }

        /// <summary>The integration API (p is the path after /v1, split on '/'); needs X-API-KEY.</summary>
        private Reply integration(HttpContext ctx, string method, string[] p, JObject body)
        {
            if (ctx.Request.Headers["X-API-KEY"].ToString() != (string)State["apiKey"])
            {
                return apiError(401, "UNAUTHORIZED", "Missing or invalid API key");
            }

            int offset = int.TryParse(ctx.Request.Query["offset"], out int n) ? n : 0;
            if (method == "GET" && p is ["info"])
            {
                return new Reply(200, new JObject { ["applicationVersion"] = State["applicationVersion"] });
            }
            if (method == "GET" && p is ["sites"])
            {
                return page(list("sites").Select(s => new JObject { ["id"] = s["id"], ["internalReference"] = s["name"], ["name"] = s["desc"] }), offset);
            }
            if (p is not ["sites", var siteId, ..])
            {
                return NotFound;
            }
            if (!list("sites").Any(s => (string)s["id"] == siteId))
            {
                return apiError(404, "NOT_FOUND", "Site not found");
            }
            if (method == "GET" && p is [_, _, "devices"])
            {
                return page(list("devices").Select(summary), offset);
            }
            if (method == "GET" && p is [_, _, "clients"])
            {
                return page(list("clients").Select(clientSummary), offset);
            }
            if (p is not [_, _, "devices", var deviceId, ..])
            {
                return NotFound;
            }

            JObject device = list("devices").FirstOrDefault(d => (string)d["_id"] == deviceId);
            if (device == null)
            {
                return apiError(404, "NOT_FOUND", "Device not found");
            }

            if (method == "GET" && p.Length == 4)
            {
                return new Reply(200, details(device));
            }

            // A device action restarts the device; a port action power-cycles the port.
            JObject target = p is [_, _, _, _, "actions"] ? device
                : p is [_, _, _, _, "interfaces", "ports", var idx, "actions"] ? entry(device, "port_table", "port_idx", int.TryParse(idx, out int i) ? i : 0)
                : null;
            if (method != "POST" || target == null)
            {
                return NotFound;
            }
            if ((string)body?["action"] != (target == device ? "RESTART" : "POWER_CYCLE"))
            {
                return apiError(400, "BAD_REQUEST", "Unknown action");
            }
            // As with the classic commands, these actions only bump counters. Nothing restarts or
            // loses power.
            count(target, target == device ? "restarts" : "power_cycles");
            if (target == device)
            {
                device["last_reboot_type"] = "api";
            }
            return new Reply(200, new JObject());
        }

        private Reply page(IEnumerable<JObject> items, int offset)
        {
            List<JObject> all = items.ToList();
            int limit = (int?)State["pageSize"] ?? 25;
            JArray data = new JArray(all.Skip(offset).Take(limit));
            return new Reply(200, new JObject
            {
                ["offset"] = offset, ["limit"] = limit, ["count"] = data.Count, ["totalCount"] = all.Count, ["data"] = data
            });
        }

        private static JObject summary(JObject d)
        {
            return new JObject
            {
                ["id"] = d["_id"], ["deviceId"] = d["_id"], ["macAddress"] = d["mac"], ["name"] = d["name"], ["model"] = d["model"],
                ["ipAddress"] = d["ip"], ["firmwareVersion"] = d["version"], ["state"] = (int?)d["state"] == 1 ? "READY" : "OFFLINE",
                ["firmwareUpdatable"] = (bool?)d["upgradable"] ?? false
            };
        }

        private static JObject details(JObject d)
        {
            JArray ports = new JArray();
            foreach (JObject p in (d["port_table"] as JArray ?? new JArray()).OfType<JObject>())
            {
                JObject port = new JObject
                {
                    ["idx"] = p["port_idx"], ["state"] = (bool?)p["up"] == true ? "forwarding" : "disabled",
                    ["lldp_table"] = new JObject { ["poe_good"] = (bool?)p["poe_good"] ?? false }
                };
                if ((bool?)p["port_poe"] == true)
                {
                    port["poe"] = new JObject
                    {
                        ["enabled"] = (string)p["poe_mode"] != "off", ["standard"] = "802.3at",
                        ["state"] = (bool?)p["poe_good"] == true ? "UP" : "DOWN"
                    };
                }
                ports.Add(port);
            }

            JObject result = summary(d);
            result["interfaces"] = new JObject { ["ports"] = ports };
            return result;
        }

        private JObject clientSummary(JObject c)
        {
            JObject uplink = byMac("devices", c["sw_mac"]);
            return new JObject
            {
                ["id"] = c["mac"], ["macAddress"] = c["mac"], ["name"] = c["name"] ?? c["hostname"], ["ipAddress"] = c["ip"],
                ["type"] = (bool?)c["is_wired"] == true ? "wired" : "wireless",
                ["access"] = new JObject { ["type"] = (bool?)c["is_guest"] == true ? "guest" : "default" },
                ["uplinkDeviceId"] = (string)uplink?["_id"] ?? string.Empty
            };
        }

        private IEnumerable<JObject> list(string name)
        {
            return (State[name] as JArray ?? new JArray()).OfType<JObject>();
        }

        private JObject byMac(string table, JToken mac)
        {
            return list(table).FirstOrDefault(e => mac != null && string.Equals((string)e["mac"], (string)mac, StringComparison.OrdinalIgnoreCase));
        }

        private static JObject entry(JObject parent, string table, string key, int value)
        {
            return (parent[table] as JArray ?? new JArray()).OfType<JObject>().FirstOrDefault(e => (int?)e[key] == value);
        }

        private static void count(JObject o, string key)
        {
            o[key] = ((int?)o[key] ?? 0) + 1;
        }

        private static JObject parse(string text)
        {
            try
            {
                return text.TrimStart().StartsWith("{") ? JObject.Parse(text) : null;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static Reply ok(JArray data)
        {
            return new Reply(200, new JObject { ["meta"] = new JObject { ["rc"] = "ok" }, ["data"] = data });
        }

        private static Reply error(int status, string msg)
        {
            return new Reply(status, new JObject { ["meta"] = new JObject { ["rc"] = "error", ["msg"] = msg }, ["data"] = new JArray() });
        }

        private static Reply apiError(int status, string name, string message)
        {
            return new Reply(status, new JObject { ["statusCode"] = status, ["statusName"] = name, ["message"] = message });
        }

        /// <summary>A status and an optional JSON body; Upgrade means "accept the event socket".</summary>
        private sealed record Reply(int Status, JToken Body);
    }
}
