/*
 * Covers the shared API server: the health and not-found replies, and the Origin check on
 * requests. A POST whose Origin header is a foreign site gets 403 and changes nothing, while a
 * localhost origin is let through. Table tests pin down which raw commands CommandResponsePolicy
 * treats as silent, and how AscomService maps driver names to ProgIds.
 */
using System.Net;
using System.Net.Http;
using QuaroTro.Backend.Services;
using Xunit;

namespace QuaroTro.Backend.Tests
{
    public class ServerTests
    {
        [Fact]
        public void HealthAnswersOk()
        {
            var (status, body) = Api.Send(HttpMethod.Get, "api/health");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("OK", body["Status"]);
            Assert.Equal("QuaroTro 后端服务运行正常", body["Message"]);
        }

        [Fact]
        public void UnknownRouteIsNotFound()
        {
            var (status, body) = Api.Send(HttpMethod.Get, "api/nothing/here");
            Assert.Equal(HttpStatusCode.NotFound, status);
            // The not-found body echoes the request path with its leading slash.
            Assert.Equal("/api/nothing/here", body["path"]);
        }

        [Fact]
        public void PagesFromOtherOriginsAreRefused()
        {
            using (var mount = new ConnectedMount(connect: false))
            {
                var connect = new { type = "network", ip = "127.0.0.1", port = mount.Simulator.Port };
                // Only the Origin header differs between this call and the next, so the 403 and
                // the unchanged status show the origin alone decides.
                Assert.Equal(HttpStatusCode.Forbidden, Api.Send(HttpMethod.Post, "api/connection/connect", connect, "http://evil.example").status);
                Assert.Equal(false, Api.Get("api/connection/status")["isConnected"]);

                Assert.Equal(HttpStatusCode.OK, Api.Send(HttpMethod.Post, "api/connection/connect", connect, "http://localhost:8080").status);
                Assert.Equal(true, Api.Get("api/connection/status")["isConnected"]);
            }
        }

        /// <summary>
        /// Surrounding spaces are tolerated (" :Mn# ") and blank input is not silent. Argument
        /// shape matters: ":R3#" and ":F5#" are silent, but ":R34#" and ":F55#" are not, and
        /// ":SX93,2#" is silent while ":SX95,1#" is not.
        /// </summary>
        [Theory]
        [InlineData(":Q#", true)]
        [InlineData(" :Mn# ", true)]
        [InlineData("$QZ+", true)]
        [InlineData(":GVP#", false)]
        [InlineData(":Mgd0500#", true)]
        [InlineData(":R3#", true)]
        [InlineData(":R34#", false)]
        [InlineData(":RA2.0#", true)]
        [InlineData(":F5#", true)]
        [InlineData(":F55#", false)]
        [InlineData(":FR+10#", true)]
        [InlineData(":r12#", true)]
        [InlineData(":r#", false)]
        [InlineData(":LC1#", true)]
        [InlineData(":W12#", true)]
        [InlineData(":WX#", false)]
        [InlineData(":EC1#", true)]
        [InlineData(":SX93,2#", true)]
        [InlineData(":SX95,1#", false)]
        [InlineData("  ", false)]
        public void NoResponseCommands(string command, bool silent)
        {
            Assert.Equal(silent, CommandResponsePolicy.IsNoResponseCommand(command));
        }

        /// <summary>
        /// " OnStep " still resolves to the OnStep ProgId despite its padding; every other value
        /// here, including the empty string, resolves to the QuaroTro ProgId.
        /// </summary>
        [Theory]
        [InlineData(" OnStep ", AscomService.ProgIdOnStep)]
        [InlineData("QUAROTRO", AscomService.ProgIdQuaroTro)]
        [InlineData("other", AscomService.ProgIdQuaroTro)]
        [InlineData("", AscomService.ProgIdQuaroTro)]
        public void ResolveProgId(string driver, string progId)
        {
            Assert.Equal(progId, AscomService.ResolveProgId(driver));
        }
    }
}
