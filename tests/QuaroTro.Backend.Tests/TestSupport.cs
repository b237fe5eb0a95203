/*
 * Provides test helpers. Api lazily starts one WebApiServer and wraps JSON requests to it, and
 * ConnectedMount pairs a MountSimulator with connect and disconnect calls through that API.
 * SerialBridge exposes a TCP port as a pseudo-terminal path through socat, and FakePeer is a
 * scripted TCP peer. Server and device state are shared, so the assembly attribute runs tests one
 * at a time. Tests create a ConnectedMount, may wrap its Simulator.Port in a SerialBridge, make
 * API calls, and dispose in reverse order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using OnStepSimulator;
using Xunit;

// DeviceManager is one shared instance, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuaroTro.Backend.Tests
{
    /// <summary>One WebApiServer on a free loopback port, as Program starts it, shared by all tests.</summary>
    internal static class Api
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// Long timeout, because some endpoints block while device work runs.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        /// <summary>
        /// The server starts on the first request only, once per test run; the trailing slash lets
        /// relative paths be appended directly.
        /// </summary>
        private static readonly Lazy<string> BaseUrl = new Lazy<string>(() =>
        {
            string url = $"http://localhost:{FreePort()}/";
            new WebApiServer(url).Start();
            return url;
        });

        /// <summary>
        /// Binding to port 0 makes the OS pick an unused loopback port, which is read back and then
        /// released for the caller to use.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// GET requests carry no content. Other methods send JSON, or an empty JSON-typed body when
        /// body is null. The leading slash is trimmed, so "/api/x" and "api/x" give the same URL.
        /// The call blocks on .Result, and the reply is parsed as a JSON object whatever the status
        /// code.
        /// </summary>
        public static (HttpStatusCode status, Dictionary<string, object> body) Send(HttpMethod method, string path, object body = null, string origin = null)
        {
            var request = new HttpRequestMessage(method, BaseUrl.Value + path.TrimStart('/'))
            {
                Content = method == HttpMethod.Get ? null
                    : new StringContent(body == null ? string.Empty : Json.Serialize(body), Encoding.UTF8, "application/json")
            };
            // An Origin header is added only on request, so ordinary calls look like same-origin
            // tools.
            if (origin != null) request.Headers.Add("Origin", origin);
            using (var response = Client.SendAsync(request).Result)
            {
                string text = response.Content.ReadAsStringAsync().Result;
                return (response.StatusCode, Json.Deserialize<Dictionary<string, object>>(text));
            }
        }

        public static Dictionary<string, object> Get(string path) => Send(HttpMethod.Get, path).body;

        public static Dictionary<string, object> Post(string path, object body = null) => Send(HttpMethod.Post, path, body).body;

        /// <summary>
        /// Throws InvalidCastException if the named field is not a JSON object.
        /// </summary>
        public static Dictionary<string, object> Field(this Dictionary<string, object> result, string name) =>
            (Dictionary<string, object>)result[name];

        /// <summary>
        /// JavaScriptSerializer turns JSON arrays inside an object dictionary into ArrayList, so
        /// each element is cast to string.
        /// </summary>
        public static string[] Strings(this Dictionary<string, object> result, string name) =>
            ((System.Collections.ArrayList)result[name]).Cast<string>().ToArray();

        /// <summary>
        /// The whole result is serialized into the failure message, so a failed call shows its
        /// error.
        /// </summary>
        public static void Succeeds(Dictionary<string, object> result) =>
            Assert.True((bool)result["success"], Json.Serialize(result));

        public static void FailsWith(string error, Dictionary<string, object> result)
        {
            Assert.False((bool)result["success"]);
            Assert.Equal(error, result["error"]);
        }
    }

    /// <summary>A fresh stand-in mount, connected over TCP through POST /api/connection/connect.</summary>
    internal sealed class ConnectedMount : IDisposable
    {
        public MountSimulator Simulator { get; } = new MountSimulator(0);
        public Dictionary<string, object> ConnectResult { get; }

        /// <summary>
        /// With connect false, ConnectResult stays null and the test does its own connecting.
        /// </summary>
        public ConnectedMount(bool connect = true)
        {
            if (!connect) return;
            ConnectResult = Api.Post("api/connection/connect", new { type = "network", ip = "127.0.0.1", port = Simulator.Port });
            Api.Succeeds(ConnectResult);
        }

        /// <summary>
        /// Sends one raw command through the debug endpoint and returns the "response" field as a
        /// string.
        /// </summary>
        public string Command(string command) => (string)Api.Post("api/device/debugcommand", new { command })["response"];

        public void Dispose()
        {
            // Disconnect is posted even when this instance never connected, before the simulator
            // closes.
            Api.Post("api/connection/disconnect");
            Simulator.Dispose();
        }
    }

    /// <summary>A pseudo-terminal bridged by socat to a TCP port (needs the pty-modem-lines preload).</summary>
    internal sealed class SerialBridge : IDisposable
    {
        private readonly Process _socat;
        public string Port { get; }

        public SerialBridge(int tcpPort)
        {
            // The link is a temp-directory path named after the TCP port, so each simulator port
            // gets its own device path.
            Port = Path.Combine(Path.GetTempPath(), "ttyOnStep-test-" + tcpPort);
            // socat creates a raw, non-echoing pty, links it at Port, and forwards its bytes to
            // the TCP port.
            _socat = Process.Start(new ProcessStartInfo("socat", $"pty,link={Port},raw,echo=0 tcp:127.0.0.1:{tcpPort}") { UseShellExecute = false });
            // Waits up to 50 × 100 ms, about 5 s, for socat to create the link.
            for (int i = 0; i < 50 && !File.Exists(Port); i++) Thread.Sleep(100);
            Assert.True(File.Exists(Port), "socat did not create " + Port);
        }

        public void Dispose()
        {
            // Kill only if socat is still running, then wait so the process has exited before the
            // test continues.
            if (!_socat.HasExited) _socat.Kill();
            _socat.WaitForExit();
        }
    }

    /// <summary>A TCP peer that answers each command with the next of its replies, then stays silent; it pauses 300 ms at each '|' in a reply.</summary>
    internal sealed class FakePeer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS choose; Port is readable once Start has run.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public FakePeer(params string[] replies)
        {
            _listener.Start();
            // The background thread serves a single accepted client, reading byte by byte until
            // the stream ends.
            new Thread(() =>
            {
                try
                {
                    using (var client = _listener.AcceptTcpClient())
                    {
                        var stream = client.GetStream();
                        int answered = 0, b;
                        while ((b = stream.ReadByte()) >= 0)
                        {
                            // Every byte but '#' is ignored, and '#' marks the end of a command.
                            // Once all replies are used, later commands get nothing. With replies
                            // "A|B", the first '#' gets "A", then a 300 ms pause, then "B#".
                            if (b != '#' || answered == replies.Length) continue;
                            // Appending '#' puts the terminator after the last part, so a pause
                            // never comes before it.
                            string[] parts = (replies[answered++] + "#").Split('|');
                            for (int i = 0; i < parts.Length; i++)
                            {
                                if (i > 0) Thread.Sleep(300);
                                // For ASCII text the string length equals the byte count, so the
                                // whole part is written.
                                stream.Write(Encoding.ASCII.GetBytes(parts[i]), 0, parts[i].Length);
                            }
                        }
                    }
                }
                catch (Exception ex) when (ex is SocketException || ex is IOException)
                {
                    // listener stopped or peer closed
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Stopping the listener makes a pending AcceptTcpClient throw SocketException, which the
        /// thread catches and then ends.
        /// </summary>
        public void Dispose() => _listener.Stop();
    }
}
