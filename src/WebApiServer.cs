/*
 * Serves a JSON HTTP API on one HttpListener prefix by dispatching each request to four
 * controllers that the server creates once and reuses. Start launches an accept loop on a pool
 * task, and each accepted request is processed on its own task, so requests can run at the same
 * time against the shared controllers. ProcessRequest rejects non-loopback Origin headers, answers
 * CORS preflights, matches the lowercased path together with the exact HTTP method, and writes the
 * controller result through SendJsonResponse. Bodies are parsed into string-keyed dictionaries
 * that the controllers read. Exceptions become a 500 response carrying the message and stack
 * trace.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.IO;
using System.Threading.Tasks;

namespace QuaroTro.Backend
{
    /// <summary>
    /// Simple Web API Server using HttpListener
    /// </summary>
    public class WebApiServer
    {
        /// <summary>
        /// A single listener serves the one prefix given to the constructor.
        /// </summary>
        private readonly HttpListener _listener;
        private readonly string _baseUrl;
        private readonly Controllers.DeviceController _deviceController;
        private readonly Controllers.ConnectionController _connectionController;
        private readonly Controllers.ControlController _controlController;
        private readonly Controllers.FirmwareController _firmwareController;
        /// <summary>
        /// Cleared by Stop before the listener closes. The accept loop reads it to decide whether
        /// to keep looping and whether to log accept errors.
        /// </summary>
        private bool _isRunning;

        /// <summary>
        /// The controllers are built once here and shared by all requests for the life of the
        /// server.
        /// </summary>
        public WebApiServer(string baseUrl)
        {
            _baseUrl = baseUrl;
            _listener = new HttpListener();
            _listener.Prefixes.Add(baseUrl);
            _deviceController = new Controllers.DeviceController();
            _connectionController = new Controllers.ConnectionController();
            _controlController = new Controllers.ControlController();
            _firmwareController = new Controllers.FirmwareController();
        }

        public void Start()
        {
            // The listener must start before the accept loop runs, or GetContextAsync would fail
            // immediately.
            _listener.Start();
            _isRunning = true;
            
            // Handle requests asynchronously
            Task.Run(() => HandleRequests());
        }

        public void Stop()
        {
            // The flag is cleared first, so the exception from the pending GetContextAsync when
            // the listener stops is treated as shutdown and not logged.
            _isRunning = false;
            _listener.Stop();
            _listener.Close();
        }

        /// <summary>
        /// Accepts connections one at a time and hands each one off, so a slow request does not
        /// block the next accept.
        /// </summary>
        private async void HandleRequests()
        {
            while (_isRunning)
            {
                try
                {
                    // After the await, the context is passed to a fresh task for ProcessRequest
                    // and the loop returns to accepting at once.
                    var context = await _listener.GetContextAsync();
                    
                    // Process request in background
                    Task.Run(() => ProcessRequest(context));
                }
                catch (Exception ex)
                {
                    // Accept errors are logged only while the server should be running.
                    if (_isRunning)
                    {
                        Console.WriteLine($"✗ 请求处理错误: {ex.Message}");
                    }
                }
            }
        }

        private void ProcessRequest(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;

            try
            {
                // 仅本机页面可跨域调用；其他来源的网页一律拒绝
                var origin = request.Headers["Origin"];
                // A request with no Origin header passes this check. An Origin that is not an
                // absolute URI, or whose host is not loopback, gets a 403 JSON response.
                if (origin != null && !(Uri.TryCreate(origin, UriKind.Absolute, out var originUri) && originUri.IsLoopback))
                {
                    // The status code is set before SendJsonResponse writes the body, because the
                    // headers go out with the first write.
                    response.StatusCode = 403;
                    SendJsonResponse(response, new { error = "不允许的请求来源", origin = origin });
                    return;
                }

                // Set CORS headers
                response.Headers.Add("Access-Control-Allow-Origin", origin ?? "*");
                // These headers are added before the OPTIONS check, so preflight replies carry
                // them too. The allowed origin echoes the request's Origin, or is "*" when there
                // is none.
                response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, PUT, DELETE, OPTIONS");
                response.Headers.Add("Access-Control-Allow-Headers", "Content-Type");

                // Handle OPTIONS requests
                if (request.HttpMethod == "OPTIONS")
                {
                    // A preflight gets 200 with no body and is not routed, and a preflight from a
                    // rejected origin has already received 403 above.
                    response.StatusCode = 200;
                    response.Close();
                    return;
                }

                // The path is lowercased, so routes match case-insensitively. AbsolutePath
                // excludes the query string, so query parameters never affect routing.
                var path = request.Url.AbsolutePath.ToLower();
                var method = request.HttpMethod;

                Console.WriteLine($"→ {method} {path}");

                // Route the request
                object result = null;
                
                // Each branch needs both the path and the exact uppercase method to match. A known
                // path with the wrong method falls through to the 404 branch.
                if (path == "/api/health" && method == "GET")
                {
                    result = new { Status = "OK", Timestamp = DateTime.Now, Message = "QuaroTro 后端服务运行正常" };
                }
                else if (path == "/api/system/timezone" && method == "GET")
                {
                    result = _deviceController.GetSystemTimeZone();
                }
                // Connection endpoints
                else if (path == "/api/connection/ports" && method == "GET")
                {
                    result = _connectionController.GetSerialPorts();
                }
                else if (path == "/api/connection/ports/usb-serial" && method == "GET")
                {
                    result = _connectionController.GetSupportedUsbSerialPorts();
                }
                else if (path == "/api/connection/ports/ch340" && method == "GET")
                {
                    result = _connectionController.GetCH340SerialPorts();
                }
                else if (path == "/api/connection/drivers/usb-serial" && method == "GET")
                {
                    result = _connectionController.GetUsbSerialDrivers();
                }
                else if (path == "/api/connection/connect" && method == "POST")
                {
                    // The body is read only for routes whose controller takes input. A missing or
                    // empty body reaches the controller as null.
                    var requestData = GetRequestBody(request);
                    result = _connectionController.Connect(requestData);
                }
                else if (path == "/api/connection/disconnect" && method == "POST")
                {
                    result = _connectionController.Disconnect();
                }
                else if (path == "/api/connection/status" && method == "GET")
                {
                    result = _connectionController.GetStatus();
                }
                else if (path == "/api/connection/ascom/available" && method == "GET")
                {
                    result = _connectionController.CheckAscomAvailable();
                }
                else if (path == "/api/connection/ascom/driver/onstep" && method == "GET")
                {
                    result = _connectionController.CheckOnStepAscomDriver();
                }
                else if (path == "/api/connection/ascom/driver/quarotro" && method == "GET")
                {
                    result = _connectionController.CheckQuaroTroAscomDriver();
                }
                else if (path == "/api/connection/ascom/initialize" && method == "POST")
                {
                    result = _connectionController.InitializeAscom();
                }
                // Device endpoints
                else if (path == "/api/device/info" && method == "GET")
                {
                    result = _deviceController.GetDeviceInfo();
                }
                else if (path == "/api/device/position" && method == "GET")
                {
                    result = _deviceController.GetPosition();
                }
                else if (path == "/api/device/connection" && method == "GET")
                {
                    result = _deviceController.GetConnectionPageData();
                }
                else if (path == "/api/device/telescopetelemetry" && method == "GET")
                {
                    result = _deviceController.GetTelescopeTelemetry();
                }
                else if (path == "/api/device/control" && method == "GET")
                {
                    result = _deviceController.GetControlPageData();
                }
                else if (path == "/api/device/settings" && method == "GET")
                {
                    result = _deviceController.GetSettingsPageData();
                }
                else if (path == "/api/device/gotorate" && method == "GET")
                {
                    result = _deviceController.GetGotoRateData();
                }
                else if (path == "/api/device/mountstatus" && method == "GET")
                {
                    result = _deviceController.GetMountStatus();
                }
                else if (path == "/api/device/search" && method == "GET")
                {
                    result = _deviceController.GetSearchPageData();
                }
                else if (path == "/api/device/alignmentoverview" && method == "GET")
                {
                    result = _deviceController.GetAlignmentOverview();
                }
                else if (path == "/api/device/polaralignmentdeviation" && method == "GET")
                {
                    result = _deviceController.GetPolarAlignmentDeviation();
                }
                else if (path == "/api/device/config" && method == "GET")
                {
                    result = _deviceController.GetConfigPageData();
                }
                else if (path == "/api/device/setlocation" && method == "POST")
                {
                    var requestData = GetRequestBody(request);
                    result = _deviceController.SetLocation(requestData);
                }
                else if (path == "/api/device/setdatetime" && method == "POST")
                {
                    var requestData = GetRequestBody(request);
                    result = _deviceController.SetDateTime(requestData);
                }
                else if (path == "/api/device/setlimits" && method == "POST")
                {
                    var requestData = GetRequestBody(request);
                    result = _deviceController.SetLimits(requestData);
                }
                else if (path == "/api/device/setautoflip" && method == "POST")
                {
                    var requestData = GetRequestBody(request);
                    result = _deviceController.SetAutoFlip(requestData);
                }
                else if (path == "/api/device/setadvancedconfig" && method == "POST")
                {
                    var requestData = GetRequestBody(request);
                    result = _deviceController.SetAdvancedConfig(requestData);
                }
                else if (path == "/api/device/sendconfigcommand" && method == "POST")
                {
                    var requestData = GetRequestBody(request);
                    result = _deviceController.SendConfigCommand(requestData);
                }
                else if (path == "/api/device/debugcommand" && method == "POST")
                {
                    var requestData = GetRequestBody(request);
                    result = _deviceController.DebugCommand(requestData);
                }
                // Control endpoints
                else if (path == "/api/control/move" && method == "POST")
                {
                    var requestData = GetRequestBody(request);
                    result = _controlController.Move(requestData);
                }
                else if (path == "/api/control/stop" && method == "POST")
                {
                    result = _controlController.Stop();
                }
                else if (path == "/api/control/goto" && method == "POST")
                {
                    var requestData = GetRequestBody(request);
                    result = _controlController.GoTo(requestData);
                }
                else if (path == "/api/control/sync" && method == "POST")
                {
                    var requestData = GetRequestBody(request);
                    result = _controlController.Sync(requestData);
                }
                else if (path == "/api/control/park" && method == "POST")
                {
                    result = _controlController.Park();
                }
                else if (path == "/api/control/unpark" && method == "POST")
                {
                    result = _controlController.Unpark();
                }
                else if (path == "/api/control/home" && method == "POST")
                {
                    result = _controlController.Home();
                }
                else if (path == "/api/control/sethome" && method == "POST")
                {
                    result = _controlController.SetHome();
                }
                else if (path == "/api/control/setpark" && method == "POST")
                {
                    result = _controlController.SetPark();
                }
                else if (path == "/api/control/setgotorate" && method == "POST")
                {
                    var requestData = GetRequestBody(request);
                    result = _controlController.SetGotoRate(requestData);
                }
                else if (path == "/api/control/enteralignment3star" && method == "POST")
                {
                    result = _controlController.EnterAlignment3Star();
                }
                else if (path == "/api/control/addalignmentstar" && method == "POST")
                {
                    result = _controlController.AddAlignmentStar();
                }
                else if (path == "/api/control/polaraligncomplete" && method == "POST")
                {
                    result = _controlController.PolarAlignComplete();
                }
                else if (path == "/api/control/enabletracking" && method == "POST")
                {
                    result = _controlController.EnableTracking();
                }
                else if (path == "/api/control/disabletracking" && method == "POST")
                {
                    result = _controlController.DisableTracking();
                }
                else if (path == "/api/control/setmanualrate" && method == "POST")
                {
                    var requestData = GetRequestBody(request);
                    result = _controlController.SetManualRate(requestData);
                }
                else if (path == "/api/control/setguiderate" && method == "POST")
                {
                    var requestData = GetRequestBody(request);
                    result = _controlController.SetGuideRate(requestData);
                }
                else if (path == "/api/control/settrackingrate" && method == "POST")
                {
                    var requestData = GetRequestBody(request);
                    result = _controlController.SetTrackingRate(requestData);
                }
                // Firmware endpoints
                else if (path == "/api/firmware/flash" && method == "POST")
                {
                    var requestData = GetRequestBody(request);
                    result = _firmwareController.FlashFirmware(requestData);
                }
                else if (path == "/api/firmware/erase" && method == "POST")
                {
                    var requestData = GetRequestBody(request);
                    result = _firmwareController.EraseFirmware(requestData);
                }
                else if (path == "/api/firmware/progress" && method == "GET")
                {
                    result = _firmwareController.GetProgress();
                }
                else if (path == "/api/firmware/output" && method == "GET")
                {
                    result = _firmwareController.GetCommandOutput();
                }
                else
                {
                    // Set before SendJsonResponse for the same reason as the 403 case, since the
                    // status line is fixed once the body is written.
                    response.StatusCode = 404;
                    result = new { error = "API endpoint not found", path = path };
                }

                // Every routed result, including error envelopes returned by controllers, is sent
                // with the default status of 200, and only unmatched routes change it.
                SendJsonResponse(response, result);
                Console.WriteLine($"← {response.StatusCode} {path}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"✗ 处理请求失败: {ex.Message}");
                try
                {
                    // Setting StatusCode throws if headers were already sent. The inner catch then
                    // aborts the connection instead of writing a second response.
                    response.StatusCode = 500;
                    SendJsonResponse(response, new { error = ex.Message, stackTrace = ex.StackTrace });
                }
                catch
                {
                    // 响应头已发出或客户端已断开
                    response.Abort();
                }
            }
        }

        /// <summary>
        /// Malformed JSON, or JSON that does not deserialize to an object map, throws here. The
        /// exception propagates to ProcessRequest's catch and becomes a 500.
        /// </summary>
        private Dictionary<string, object> GetRequestBody(HttpListenerRequest request)
        {
            // A request without an entity body returns null before the input stream is touched.
            if (!request.HasEntityBody)
                return null;

            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                var body = reader.ReadToEnd();
                if (string.IsNullOrEmpty(body))
                    return null;

                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                // JavaScriptSerializer maps JSON numbers to CLR numeric types, which is why the
                // controllers read them with Convert.ToInt32 rather than casting.
                return serializer.Deserialize<Dictionary<string, object>>(body);
            }
        }

        private void SendJsonResponse(HttpListenerResponse response, object data)
        {
            // The content type is set before the first write to OutputStream, because writing
            // commits the headers.
            response.ContentType = "application/json";
            
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            var json = serializer.Serialize(data);
            var buffer = Encoding.UTF8.GetBytes(json);
            
            // The exact byte length is declared up front, so the client knows where the body ends.
            response.ContentLength64 = buffer.Length;
            response.OutputStream.Write(buffer, 0, buffer.Length);
            // Closing the output stream completes the response, which is why callers do not close
            // the response again after this.
            response.OutputStream.Close();
        }
    }
}
