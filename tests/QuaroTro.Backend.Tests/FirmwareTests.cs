/*
 * Runs firmware flashing and erasing end to end through the HTTP API, against a simulated mount
 * reached through a socat pseudo-terminal. Each test starts an operation with a POST, then polls
 * the progress endpoint through WaitUntilDone until the status is no longer "running". It then
 * checks the operation name, status, exit code and captured output lines. The flash test also
 * compares the written image file byte for byte with the random input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace QuaroTro.Backend.Tests
{
    public class FirmwareTests
    {
        /// <summary>
        /// Polls up to 300 times with 100 ms sleeps, about 30 s in all, and returns the first
        /// progress snapshot whose status is not "running"; if none arrives, it throws.
        /// </summary>
        private static Dictionary<string, object> WaitUntilDone()
        {
            for (int i = 0; i < 300; i++)
            {
                var progress = Api.Get("api/firmware/progress");
                if ((string)progress["status"] != "running") return progress;
                Thread.Sleep(100);
            }
            throw new TimeoutException("esptool did not finish");
        }

        [Fact]
        public void FlashThenErase()
        {
            string file = Path.GetTempFileName();
            // Makes 300 KiB of pseudo-random bytes; the fixed seed 7 gives the same content on
            // every run.
            var content = new byte[300 * 1024];
            new Random(7).NextBytes(content);
            File.WriteAllBytes(file, content);
            using (var mount = new ConnectedMount())
            using (var bridge = new SerialBridge(mount.Simulator.Port))
            {
                // With a port of /tmp/ttyOnStep-test-5000, this gives _tmp_ttyOnStep-test-5000.bin
                // under esptool-flash in the temp directory.
                string image = Path.Combine(Path.GetTempPath(), "esptool-flash", bridge.Port.Replace('/', '_') + ".bin");

                Api.Succeeds(Api.Post("api/firmware/flash", new { port = bridge.Port, filePath = file }));
                // The device connection is expected to be dropped as soon as the flash starts.
                Assert.Equal(false, Api.Get("api/connection/status")["isConnected"]);
                var progress = WaitUntilDone();
                Assert.Equal("flash", progress["operation"]);
                Assert.Equal("completed", progress["status"]);
                Assert.Equal(100, progress["progress"]);
                Assert.Contains(Api.Get("api/firmware/output").Strings("lines"), line => line.StartsWith("Writing at 0x00004000... ("));
                Assert.Equal(content, File.ReadAllBytes(image));

                Api.Succeeds(Api.Post("api/firmware/erase", new { port = bridge.Port }));
                progress = WaitUntilDone();
                Assert.Equal("erase", progress["operation"]);
                Assert.Equal("completed", progress["status"]);
                // A completed erase must remove the image that the flash left for this port.
                Assert.False(File.Exists(image));
            }
            File.Delete(file);
        }

        [Fact]
        public void FlashErrors()
        {
            // A missing file and a missing port are rejected at once, with these exact errors. An
            // unreachable port is accepted and only fails later in the background, leaving one
            // output line that names the port.
            Api.FailsWith("固件文件不存在: /no/such/firmware.bin", Api.Post("api/firmware/flash", new { port = "/dev/null", filePath = "/no/such/firmware.bin" }));
            Api.FailsWith("请指定串口号", Api.Post("api/firmware/flash", new { filePath = "/etc/hostname" }));

            Api.Succeeds(Api.Post("api/firmware/erase", new { port = "/dev/no-such-port" }));
            var progress = WaitUntilDone();
            Assert.Equal("failed", progress["status"]);
            Assert.NotEqual(0, progress["exitCode"]);
            Assert.Contains("/dev/no-such-port", Api.Get("api/firmware/output").Strings("lines").Single());
        }
    }
}
