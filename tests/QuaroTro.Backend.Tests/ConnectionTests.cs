/*
 * Tests connecting, identifying and disconnecting a mount over TCP and serial, using a simulator,
 * a scripted peer and a serial bridge to a TCP port. The backend's connection state is shared
 * across tests, so a test that finds a live connection from another test can fail on its first
 * status check. Connect replies are checked for the identification answers and the mount type, and
 * later routes confirm the connection type and when the backend drops a link.
 */
using System.IO.Ports;
using Xunit;

namespace QuaroTro.Backend.Tests
{
    public class ConnectionTests
    {
        /// <summary>
        /// An OnStep connect must report the product name, the firmware version and mount type "E";
        /// each of the three connect-style tests reuses these checks.
        /// </summary>
        private static void AssertMountIdentified(System.Collections.Generic.Dictionary<string, object> result)
        {
            Api.Succeeds(result);
            Assert.Equal("On-Step", result["gvpResponse"]);
            Assert.Equal("4.24s", result["gvnResponse"]);
            Assert.Equal("E", result["mountType"]);
        }

        [Fact]
        public void ConnectOverTcpThenDisconnect()
        {
            // The test needs the backend to start disconnected.
            Assert.Equal(false, Api.Get("api/connection/status")["isConnected"]);
            using (var mount = new ConnectedMount())
            {
                AssertMountIdentified(mount.ConnectResult);
                var status = Api.Get("api/connection/status");
                Assert.Equal(true, status["isConnected"]);
                Assert.Equal("network", status["connectionType"]);

                // After an explicit disconnect the type goes back to "none", not to the last used
                // transport.
                Api.Succeeds(Api.Post("api/connection/disconnect"));
                status = Api.Get("api/connection/status");
                Assert.Equal(false, status["isConnected"]);
                Assert.Equal("none", status["connectionType"]);
            }
        }

        [Fact]
        public void ConnectOverSerialBridge()
        {
            using (var mount = new ConnectedMount(connect: false))
            using (var bridge = new SerialBridge(mount.Simulator.Port))
            {
                // The bridge exposes the simulator's TCP port as a serial port, so the same
                // identification answers must come back over serial.
                AssertMountIdentified(Api.Post("api/connection/connect", new { type = "serial", port = bridge.Port }));
                Assert.Equal("serial", Api.Get("api/connection/status")["connectionType"]);
                // The simulator still answers directly while the backend holds the serial link.
                Assert.Equal("On-Step", mount.Command(":GVP#"));
            }
        }

        [Fact]
        public void PeerThatIsNotOnStepIsRefused()
        {
            using (var peer = new FakePeer("LX200"))
            {
                // The scripted peer answers "LX200" to the identification query, which the backend
                // rejects; the error text quotes the reply it got.
                var result = Api.Post("api/connection/connect", new { type = "network", ip = "127.0.0.1", port = peer.Port });
                Api.FailsWith("设备验证失败：未识别为 OnStep 设备 (返回: LX200)", result);
                Assert.Equal(false, Api.Get("api/connection/status")["isConnected"]);
            }
        }

        [Fact]
        public void TcpRepliesInPartsOrLateStayWithTheirCommands()
        {
            // The first reply comes in two writes; the one to :GR# comes after the 2 s wait.
            using (var peer = new FakePeer("On-|Step", "4.24s", "nNpHE", "|||||||||12:00:00", "+45*00:00"))
            {
                // The peer answers the connect-time queries in order, including a product name
                // split across two writes, so the backend must join the pieces before the check
                // passes.
                AssertMountIdentified(Api.Post("api/connection/connect", new { type = "network", ip = "127.0.0.1", port = peer.Port }));
                // The reply to :GR# is late, so the command ends with an empty response instead of
                // waiting.
                Assert.Equal("", Api.Post("api/device/debugcommand", new { command = ":GR#" })["response"]);
                // The sleep gives the late reply time to arrive, so the next command proves that
                // the stray text is not handed to :GD# as its answer.
                System.Threading.Thread.Sleep(1500);
                Assert.Equal("+45*00:00", Api.Post("api/device/debugcommand", new { command = ":GD#" })["response"]);
                Api.Post("api/connection/disconnect");
            }
        }

        [Fact]
        public void SerialMountThatFallsSilentIsDisconnectedAfterThreeTimeouts()
        {
            // The peer scripts only the three connect-time replies, so every later command goes
            // unanswered.
            using (var peer = new FakePeer("On-Step", "4.24s", "nNpHE"))
            using (var bridge = new SerialBridge(peer.Port))
            {
                Api.Succeeds(Api.Post("api/connection/connect", new { type = "serial", port = bridge.Port }));
                // The first two timeouts leave the link up; only the third one makes the backend
                // disconnect.
                for (int i = 0; i < 3; i++)
                {
                    Assert.Equal(true, Api.Get("api/connection/status")["isConnected"]);
                    Assert.Equal(false, Api.Post("api/device/debugcommand", new { command = ":GVP#" })["success"]);
                }
                Assert.Equal(false, Api.Get("api/connection/status")["isConnected"]);
            }
        }

        [Fact]
        public void ConnectRequestErrors()
        {
            // Each request is missing or misstates one required part: the serial port, the IP
            // address, the connection type, or a port that cannot be opened.
            Api.FailsWith("请指定串口号", Api.Post("api/connection/connect", new { type = "serial" }));
            Api.FailsWith("请指定 IP 地址", Api.Post("api/connection/connect", new { type = "network" }));
            Api.FailsWith("未知的连接类型", Api.Post("api/connection/connect", new { type = "bluetooth" }));
            Api.FailsWith("串口连接失败", Api.Post("api/connection/connect", new { type = "serial", port = "/dev/no-such-port" }));
        }

        [Fact]
        public void PortsListsSerialPortNames()
        {
            // The list must match the system's serial port names in the same order.
            Assert.Equal(SerialPort.GetPortNames(), Api.Get("api/connection/ports").Strings("ports"));
        }

        [Fact]
        public void UsbSerialProbesReportNothingOffWindows()
        {
            // Both port probes must come back empty and the driver report must still succeed, with
            // ch340 flagged as unsupported on this platform and cp210x not installed.
            Assert.Empty(Api.Get("api/connection/ports/usb-serial").Strings("ports"));
            Assert.Empty(Api.Get("api/connection/ports/ch340").Strings("ports"));
            var drivers = Api.Get("api/connection/drivers/usb-serial");
            Api.Succeeds(drivers);
            Assert.Equal(false, drivers.Field("ch340")["supportedPlatform"]);
            Assert.Equal(false, drivers.Field("cp210x")["installed"]);
        }
    }
}
