/*
 * Exercises the backend's ASCOM routes: platform detection and initialization, driver lookup by
 * ProgID in the Windows registry, and connecting through a driver to the simulated mount over TCP
 * and serial. Each test reads back results through the backend's HTTP API rather than through the
 * driver.
 */
using Microsoft.Win32;
using Xunit;

namespace QuaroTro.Backend.Tests
{
    public class AscomTests
    {
        [Fact]
        public void PlatformIsAvailableWithTheStandInVersion()
        {
            var result = Api.Get("api/connection/ascom/available");
            Assert.Equal(true, result["available"]);
            Assert.Equal("6.6.0", result["version"]);
            Api.Succeeds(Api.Post("api/connection/ascom/initialize"));
        }

        [Theory]
        [InlineData("onstep", "ASCOM.OnStep.Telescope")]
        [InlineData("quarotro", "ASCOM.QUAROTRO.Telescope")]
        public void DriverIsAvailableOnceItsProgIdIsRegistered(string driver, string progId)
        {
            // The ProgID key must be absent before the test starts, or this first assertion fails.
            Assert.Equal(false, Api.Get("api/connection/ascom/driver/" + driver)["available"]);
            // The key is created empty under HKEY_CLASSES_ROOT; the lookup only needs the key to
            // exist, and the finally block deletes it even when an assertion fails.
            Registry.ClassesRoot.CreateSubKey(progId).Dispose();
            try
            {
                var result = Api.Get("api/connection/ascom/driver/" + driver);
                Assert.Equal(true, result["available"]);
                Assert.Equal(progId, result["progId"]);
            }
            finally
            {
                Registry.ClassesRoot.DeleteSubKeyTree(progId);
            }
        }

        [Fact]
        public void ConnectThroughTheDriverOverTcpAndSerial()
        {
            using (var mount = new ConnectedMount(connect: false))
            using (var bridge = new SerialBridge(mount.Simulator.Port))
            {
                // The short driver name "onstep" comes back resolved to its full ProgID in the
                // reply.
                var result = Api.Post("api/connection/connect", new { type = "ascom", connectionType = "network", ip = "127.0.0.1", networkPort = mount.Simulator.Port, ascomDriver = "onstep" });
                Api.Succeeds(result);
                Assert.Equal("ASCOM.OnStep.Telescope", result["ascomProgId"]);
                Assert.Equal("ascom", Api.Get("api/connection/status")["connectionType"]);
                Assert.Equal("On-Step", Api.Get("api/device/info")["productName"]);

                // A second connect over the serial bridge names no driver and still has to
                // succeed, so the mount status reads through.
                Api.Succeeds(Api.Post("api/connection/connect", new { type = "ascom", connectionType = "serial", port = bridge.Port }));
                Assert.Equal("nNpHE", Api.Get("api/device/mountstatus")["status"]);
            }
        }
    }
}
