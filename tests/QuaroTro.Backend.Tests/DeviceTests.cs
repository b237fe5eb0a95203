/*
 * Tests the system and device routes: time zone, mount information and status, site location, date
 * and time, and limit and configuration settings. Where it can, each test checks a write by
 * reading it back through a separate route, or by comparing it with the reply the mount gives to
 * the raw command.
 */
using System;
using Xunit;

namespace QuaroTro.Backend.Tests
{
    public class DeviceTests
    {
        [Fact]
        public void SystemTimeZoneIsThePcZone()
        {
            var result = Api.Get("api/system/timezone");
            // The backend must report the PC's own zone, with the offset truncated to whole
            // minutes at the current moment, for example +5:30 gives 330.
            Assert.Equal(TimeZoneInfo.Local.Id, result["timeZoneId"]);
            Assert.Equal((int)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes, result["utcOffsetMinutes"]);
        }

        [Fact]
        public void InfoStatusAndConnectionPageComeFromTheMount()
        {
            using (var mount = new ConnectedMount())
            {
                var info = Api.Get("api/device/info");
                Assert.Equal("On-Step", info["productName"]);
                // Firmware fields must match the mount's own reply to the same command.
                Assert.Equal(mount.Command(":GVN#"), info["firmwareVersion"]);
                Assert.Equal(mount.Command(":GVT#"), info["firmwareTime"]);

                var status = Api.Get("api/device/mountstatus");
                // Against this status string, the tracking, parked, at-home and mount-type flags
                // are expected to read false, false, true and "E".
                Assert.Equal("nNpHE", status["status"]);
                Assert.Equal(false, status["tracking"]);
                Assert.Equal(false, status["parked"]);
                Assert.Equal(true, status["atHome"]);
                Assert.Equal("E", status["mountType"]);

                var page = Api.Get("api/device/connection");
                Assert.Equal(true, page["isConnected"]);
                Assert.Equal("network", page["connectionType"]);
                Assert.Equal(mount.Command(":GVN#"), page["firmwareVersion"]);
            }
        }

        [Fact]
        public void SetLocationIsReadBackBySettingsAndSearch()
        {
            using (var mount = new ConnectedMount())
            {
                // The mount reports the longitude with the opposite sign, in degrees and
                // arcminutes: -70.25 becomes "+070*15:00", because 0.25 degrees is 15 arcminutes.
                Api.Succeeds(Api.Post("api/device/setlocation", new { latitude = -33.5, longitude = -70.25 }));
                Assert.Equal("+070*15:00", mount.Command(":GgH#"));
                var settings = Api.Get("api/device/settings");
                // Both the settings route and the search route must convert the site back to the
                // same decimal degrees.
                Assert.Equal(-33.5m, settings["latitude"]);
                Assert.Equal(-70.25m, settings["longitude"]);
                var site = Api.Get("api/device/search").Field("site");
                Assert.Equal(-33.5m, site["latitude"]);
                Assert.Equal(-70.25m, site["longitude"]);

                // Latitude 91 and longitude 181 are each one degree outside the allowed range.
                Api.FailsWith("经纬度超出范围", Api.Post("api/device/setlocation", new { latitude = 91, longitude = 0 }));
                Api.FailsWith("经纬度超出范围", Api.Post("api/device/setlocation", new { latitude = 0, longitude = 181 }));
            }
        }

        [Fact]
        public void SetDateTimeIsReadBackAsTheMountClock()
        {
            using (new ConnectedMount())
            {
                // The local time is sent with a UTC offset of 330 minutes.
                Api.Succeeds(Api.Post("api/device/setdatetime", new { dateTime = "2026-03-15T21:30:00", utcOffsetMinutes = 330 }));
                var settings = Api.Get("api/device/settings");
                // The date comes back in MM/DD/YY form. StartsWith leaves room for the clock to
                // tick up to 9 seconds before the read.
                Assert.Equal("03/15/26", settings["date"]);
                Assert.StartsWith("21:30:0", (string)settings["time"]);
                // An offset of 330 minutes is 5 h 30 min, and the mount reports it with the
                // opposite sign, as "-05:30".
                Assert.Equal("-05:30", settings["utcOffset"]);

                Api.FailsWith("日期时间格式无效", Api.Post("api/device/setdatetime", new { dateTime = "yesterday", utcOffsetMinutes = 0 }));
                // 1200 minutes is 20 hours, and the mount rejects the resulting "-20:00"; the
                // error quotes the rejected value.
                Api.FailsWith("设备拒绝时区: -20:00", Api.Post("api/device/setdatetime", new { dateTime = "2026-03-15T21:30:00", utcOffsetMinutes = 1200 }));
            }
        }

        [Fact]
        public void ConfigSetsAreReadBackByTheConfigPage()
        {
            using (new ConnectedMount())
            {
                Api.Succeeds(Api.Post("api/device/setlimits", new { horizonLimit = -5, overheadLimit = 80, meridianLimitEast = 30, meridianLimitWest = -20 }));
                Api.Succeeds(Api.Post("api/device/setautoflip", new { enabled = true }));
                Api.Succeeds(Api.Post("api/device/setadvancedconfig", new { preferredPierSide = "w", backlashRa = 120, backlashDec = 45 }));

                var config = Api.Get("api/device/config");
                Assert.Equal(-5, config["horizonLimit"]);
                Assert.Equal(80, config["overheadLimit"]);
                Assert.Equal(30, config["meridianLimitEast"]);
                Assert.Equal(-20, config["meridianLimitWest"]);
                Assert.Equal(true, config["autoFlip"]);
                // The pier side is sent as "w" and must be stored in upper case.
                Assert.Equal("W", config["preferredPierSide"]);
                Assert.Equal(120, config["backlashRa"]);
                Assert.Equal(45, config["backlashDec"]);

                // Rejections by the mount quote the value sent, after the pier side has been
                // upper-cased; requests with no recognised field fail before anything reaches the
                // mount.
                Api.FailsWith("设备拒绝地平线限位: 50", Api.Post("api/device/setlimits", new { horizonLimit = 50 }));
                Api.FailsWith("设备拒绝优先侧: X", Api.Post("api/device/setadvancedconfig", new { preferredPierSide = "x" }));
                Api.FailsWith("未提供任何限位值", Api.Post("api/device/setlimits", new { other = 1 }));
                Api.FailsWith("未提供任何配置值", Api.Post("api/device/setadvancedconfig", new { other = 1 }));
                Api.FailsWith("请提供 enabled", Api.Post("api/device/setautoflip", new { other = 1 }));
            }
        }

        [Fact]
        public void ConfigAndDebugCommands()
        {
            using (new ConnectedMount())
            {
                // :Sh+05# sets the horizon limit, and :Gh# then reads it back as "+05*".
                var config = Api.Post("api/device/sendconfigcommand", new { command = ":Sh+05#", timeoutMs = 3000 });
                Api.Succeeds(config);
                Assert.Equal("+05*", Api.Post("api/device/debugcommand", new { command = ":Gh#" })["response"]);
                // The mount refuses a horizon limit of +50, which is reported as success false
                // rather than as an error message.
                Assert.Equal(false, Api.Post("api/device/sendconfigcommand", new { command = ":Sh+50#" })["success"]);

                Api.FailsWith("请提供指令", Api.Post("api/device/sendconfigcommand", new { timeoutMs = 10 }));
                Api.FailsWith("请提供指令", Api.Post("api/device/debugcommand", new { }));
                // A post with no body fails differently from a body that has no command.
                Api.FailsWith("请求数据为空", Api.Post("api/device/debugcommand"));
            }
        }

        [Fact]
        public void MountRoutesNeedAMount()
        {
            // Each device route must refuse to run without a mount, both for reads and for writes
            // with an empty body.
            foreach (var route in new[] { "info", "position", "telescopetelemetry", "control", "settings", "gotorate", "mountstatus",
                                          "search", "alignmentoverview", "polaralignmentdeviation", "config" })
            {
                Api.FailsWith("设备未连接", Api.Get("api/device/" + route));
            }
            foreach (var route in new[] { "setlocation", "setdatetime", "setlimits", "setautoflip", "setadvancedconfig", "sendconfigcommand", "debugcommand" })
            {
                Api.FailsWith("设备未连接", Api.Post("api/device/" + route, new { }));
            }
            // The connection page is the only device route that still answers when disconnected.
            Assert.Equal(false, Api.Get("api/device/connection")["isConnected"]);
        }
    }
}
